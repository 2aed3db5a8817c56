// Small working replacement for Aspose.Words (a paid product that can't be had here): only the members BrineRia.SharePointExtensions.Wiki calls.
namespace Aspose.Words.Drawing
{
    /// <summary>
    /// An inline picture: its bytes and the file extension of its format (png, jpeg, gif, ...).
    /// </summary>
    public class Shape : Node
    {
        internal readonly byte[] ImageBytes;
        internal readonly string Extension;

        internal Shape(Document doc, byte[] imageBytes, string extension) : base(doc)
        {
            ImageBytes = imageBytes;
            Extension = extension;
        }

        public override NodeType NodeType
        {
            get { return NodeType.Shape; }
        }

        internal override Node CloneTo(Document doc, bool deep)
        {
            return new Shape(doc, ImageBytes, Extension);
        }
    }
}
