// Small working replacement for Aspose.Words (a paid product that can't be had here): only the members BrineRia.SharePointExtensions.Wiki calls.
namespace Aspose.Words.Saving
{
    public abstract class SaveOptions
    {
    }

    /// <summary>
    /// Where the CSS of the styles goes: a style element in the head (Embedded), a .css file beside the
    /// HTML file (External), or style attributes on the elements (Internal).
    /// </summary>
    public enum CssStyleSheetType
    {
        Embedded = 0,
        External = 1,
        Internal = 2
    }

    public class HtmlSaveOptions : SaveOptions
    {
        public CssStyleSheetType CssStyleSheetType { get; set; }

        /// <summary>
        /// The folder the images are written to; empty: the folder of the HTML file.
        /// </summary>
        public string ImagesFolder { get; set; }

        public IImageSavingCallback ImageSavingCallback { get; set; }
    }

    public interface IImageSavingCallback
    {
        void ImageSaving(ImageSavingArgs args);
    }

    public class ImageSavingArgs
    {
        internal ImageSavingArgs(string imageFileName)
        {
            ImageFileName = imageFileName;
        }

        /// <summary>
        /// The file name (without folder) the image is saved under; the callback may change it.
        /// </summary>
        public string ImageFileName { get; set; }
    }
}
