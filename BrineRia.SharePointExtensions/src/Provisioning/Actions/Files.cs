/*
 * Provisions files in SharePoint folders and runs nested setup actions against each file.
 * `CompositeFileSetupAction` resolves the target file from the context, or finds or creates it in
 * a folder. It checks the file out when needed, runs its subactions on the file, and on changes
 * checks it in, publishes and approves it; without changes it undoes its own checkout.
 * `FileSetupAction` locates the file by name, then creates it, overwrites it or leaves it. Its
 * subclasses supply the content: a file on disk, evaluated text, or a ghosted page or page
 * template.
 */
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Reflection;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("Files")]
    public sealed class FilesSetupAction : CompositeSetupAction
    {
        public FilesSetupAction() { }

        /// <summary>
        /// Only groups children; it runs them against the current context without resolving any
        /// file.
        /// </summary>
        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            return ExecuteSubactions(ctx);
        }
    }

    /// <summary>
    /// Base for actions that resolve one file and then run child actions on it, wrapping them in
    /// check-out, check-in, publish and approve.
    /// </summary>
    public abstract class CompositeFileSetupAction : CompositeSetupAction
    {
        public CompositeFileSetupAction(string name) : base(name)
        {
        }

        public ICondition Checkin
        {
            get;
            set;
        }

        public SetupProperty CheckinComment
        {
            get;
            set;
        }

        public ICondition Publish
        {
            get;
            set;
        }

        public SetupProperty PublishComment
        {
            get;
            set;
        }

        public ICondition Approve
        {
            get;
            set;
        }

        public SetupProperty ApproveComment
        {
            get;
            set;
        }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            // Resolution order: a file already in the context, else a folder in the context, else
            // the context list's root folder, else the web's root folder. `FindItemOrCreate` is
            // called only in the non-file cases.
            var file = ctx.GetSubobject<SPFile>();

            if (file == null)
            {
                SPFolder folder = ctx.GetSubobject<SPFolder>();
                if (folder == null)
                {
                    SPList list = ctx.GetSubobject<SPList>();
                    if (list != null)
                    {
                        folder = list.RootFolder;
                    }
                    else
                    {
                        folder = ctx.Web.RootFolder;
                    }
                }

                file = FindItemOrCreate(ctx, folder);
            }

            // `FindItemOrCreate` can return null, for example when no file name is available, and
            // the action is then ignored.
            if (file == null)
            {
                return SetupActionResult.Ignored;
            }

            SetupActionResult result = null;
            // When `IsEmpty` holds, the file is still located or created, but no subactions run
            // and a null result is returned.
            if (!IsEmpty)
            {
                bool checkout = false;
                // The file is checked out before any subaction edits it. If `RequiresUndoCheckout`
                // also holds, the action returns a warning and runs no subactions.
                if (FileUtilityEx.RequiresFileCheckout(file))
                {
                    if (FileUtilityEx.RequiresUndoCheckout(file))
                    {
                        return SetupActionResult.CreateWarning("File is checked, can not change");
                    }
                    file.CheckOut();
                    checkout = true;
                }

                result = ExecuteSubactionsForObject(ctx, file);

                if (SetupActionResult.HasChanges(result))
                {
                    // Each flag is passed into the next check. The check-in check receives true
                    // when publishing is requested, otherwise whether this action did the
                    // checkout.
                    bool approved = ctx.Check(Approve, false);
                    bool published = ctx.Check(Publish, approved);
                    bool checkedIn = ctx.Check(Checkin, published ? true : checkout);

                    // Only a checkout held by the current user is checked in. With publishing
                    // enabled a minor version is made so `Publish` can promote it; otherwise
                    // `OverwriteCheckIn` is used.
                    if (checkedIn && FileUtilityEx.IsCheckedOutToCurrentUser(file))
                    {
                        string comment = ctx.Eval(CheckinComment);
                        SPCheckinType checkinType = FileUtilityEx.IsPublishEnabled(file) ? SPCheckinType.MinorCheckIn : SPCheckinType.OverwriteCheckIn;

                        file.CheckIn(comment, checkinType);
                    }
                    // Publish and approve run only where the library has those features turned on,
                    // so the same configuration also works in libraries without them.
                    if (published && FileUtilityEx.IsPublishEnabled(file))
                    {
                        string comment = ctx.Eval(PublishComment);

                        file.Publish(comment);
                    }

                    if (approved && FileUtilityEx.IsApprovalEnabled(file))
                    {
                        string comment = ctx.Eval(ApproveComment);

                        file.Approve(comment);
                    }
                }
                else
                {
                    // With no changes, the checkout made here is undone so the file is not left
                    // checked out with no edits.
                    if (checkout)
                    {
                        file.UndoCheckOut();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Called only when the context holds no file. It receives the folder chosen by the
        /// fallback order and may return null.
        /// </summary>
        protected abstract SPFile FindItemOrCreate(SetupContext ctx, SPFolder folder);
    }

    public abstract class FileSetupAction : CompositeFileSetupAction
    {
        public FileSetupAction(string name) : base(name)
        {
        }

        /// <summary>
        /// Gets or sets the file name.
        /// </summary>
        /// <value>The file name.</value>
        [SetupProperty(false)]
        public SetupProperty Name
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [overwrite content].
        /// </summary>
        /// <value><c>true</c> if [overwrite content]; otherwise, <c>false</c>.</value>
        public bool Overwrite
        {
            get;
            set;
        }

        /// <summary>
        /// The evaluated name is cleaned and joined to the folder's server-relative URL; for
        /// example "/sites/a/Docs" and "x.txt" give "/sites/a/Docs/x.txt". A lookup that throws or
        /// finds no existing file counts as not found. A missing file is created. An existing one
        /// is overwritten only when `Overwrite` is set and is otherwise kept as is. `ConfigureFile`
        /// runs on every path.
        /// </summary>
        protected override SPFile FindItemOrCreate(SetupContext ctx, SPFolder folder)
        {
            SPWeb web = ctx.Web;

            string fileUrl = GetFilename(ctx);
            if (string.IsNullOrEmpty(fileUrl))
            {
                ctx.Log.Warn("Missing Filename");
                return null;
            }

            fileUrl = UrlUtility.GetCleanFileName(fileUrl);

            string fileServerRelUrl = SPUrlUtility.CombineUrl(folder.ServerRelativeUrl, fileUrl);

            SPFile file = null;
            try
            {
                file = web.GetFile(fileServerRelUrl);
                if (!file.Exists)
                {
                    file = null;
                }
            }
            catch (Exception)
            {
            }

            if (file == null)
            {
                file = CreateFile(ctx, folder, fileUrl);
            }
            else if (Overwrite)
            {
                OverwriteFile(ctx, file);
            }

            ConfigureFile(ctx, file);

            return file;
        }

        /// <summary>
        /// Hook called after every find, create or overwrite; it does nothing by default.
        /// </summary>
        protected virtual void ConfigureFile(SetupContext ctx, SPFile file)
        {
        }

        protected abstract SPFile CreateFile(SetupContext ctx, SPFolder folder, string fileName);

        protected virtual void OverwriteFile(SetupContext ctx, SPFile file)
        {
        }

        protected virtual string GetFilename(SetupContext ctx)
        {
            return ctx.Eval(Name);
        }
    }

    public abstract class BinaryFileSetupAction : FileSetupAction
    {
        protected BinaryFileSetupAction(string name) : base(name)
        {
        }

        protected abstract Stream GetContent(SetupContext ctx, string fileName);

        /// <summary>
        /// Called only when no file exists at the target URL. The add is made with `Overwrite`
        /// false, and the content stream is disposed as soon as the add returns.
        /// </summary>
        protected override SPFile CreateFile(SetupContext ctx, SPFolder folder, string fileName)
        {
            SPFile file = null;

            SPFileCollectionAddParameters parms = new SPFileCollectionAddParameters();
            parms.RequireWebFilePermissions = false;
            parms.Overwrite = false;

            using (Stream stream = GetContent(ctx, fileName))
            {
                file = folder.Files.Add(fileName, stream, parms);
            }
            ctx.Log.Info($"Created file {fileName} in folder {folder.ServerRelativeUrl}.");

            return file;
        }

        /// <summary>
        /// The content is looked up by the existing file's own name and replaces the file's bytes;
        /// the stream is disposed afterwards.
        /// </summary>
        protected override void OverwriteFile(SetupContext ctx, SPFile file)
        {
            string fileName = file.Name;
            using (Stream stream = GetContent(ctx, fileName))
            {
                file.SaveBinary(stream);
            }
            ctx.Log.Info($"Updated file {file.ServerRelativeUrl}.");
        }
    }

    [SetupAction("File")]
    public sealed class SourceFileSetupAction : BinaryFileSetupAction
    {
        public SourceFileSetupAction()
            : base("File")
        {
        }

        public SetupProperty SourcePath
        {
            get;
            set;
        }

        /// <summary>
        /// A missing source is logged with its resolved path and then raised as `SetupException`,
        /// which stops the file from being created or overwritten.
        /// </summary>
        protected override Stream GetContent(SetupContext ctx, string fileName)
        {
            string srcPath = GetSourcePath(ctx, fileName);
            if (!File.Exists(srcPath))
            {
                ctx.Log.Error(string.Format("Template file {0} not found", srcPath));
                throw new SetupException("Template file not found");
            }

            return File.OpenRead(srcPath);
        }

        /// <summary>
        /// With `SourcePath` set there are three cases. A resolved path ending in ".*" takes the
        /// target file's extension; for example "tpl/page.*" with "home.aspx" gives
        /// "tpl/page.aspx". A directory gets the file name appended, and any other path is used as
        /// is. Without `SourcePath`, the current file of an enclosing file loop is used; otherwise
        /// the file name is combined with the path that `ResolvePath` returns for null.
        /// </summary>
        private string GetSourcePath(SetupContext ctx, string fileName)
        {
            string result;
            if (SourcePath != null)
            {
                result = ctx.ResolvePath(SourcePath);
                if (result.EndsWith(".*"))
                {
                    string srcExt = Path.GetExtension(fileName);
                    result = Path.ChangeExtension(result, srcExt);
                }
                else if (IOUtility.IsDirectory(result))
                {
                    result = Path.Combine(result, fileName);
                }
            }
            else
            {
                FileInfo contextFile = ForeachFileLoopSetupAction.GetContextFile(ctx);
                if (contextFile != null)
                {
                    result = contextFile.FullName;
                }
                else
                {
                    result = ctx.ResolvePath(null, true);
                    result = Path.Combine(result, fileName);
                }
            }
            return result;
        }

        /// <summary>
        /// An empty `Name` falls back to the enclosing file loop's current file, so each looped
        /// file is uploaded under its own name.
        /// </summary>
        protected override string GetFilename(SetupContext ctx)
        {
            string fileName = base.GetFilename(ctx);

            if (string.IsNullOrEmpty(fileName))
            {
                FileInfo contextFile = ForeachFileLoopSetupAction.GetContextFile(ctx);
                if (contextFile != null)
                {
                    fileName = contextFile.Name;
                }
            }
            return fileName;
        }
    }

    [SetupAction("TextFile")]
    public sealed class TextFileSetupAction : BinaryFileSetupAction
    {
        public TextFileSetupAction()
            : base("TextFile")
        {
        }

        [SetupProperty(true)]
        public SetupProperty Content
        {
            get;
            set;
        }

        public string Encoding
        {
            get;
            set;
        }

        /// <summary>
        /// Null content throws `SetupException`. The text is encoded with the named encoding into a
        /// memory stream, which `CreateFile` or `OverwriteFile` disposes.
        /// </summary>
        protected override Stream GetContent(SetupContext ctx, string fileName)
        {
            string content = ctx.Eval(Content);
            if (content == null)
            {
                throw new SetupException("Content not found");
            }

            Encoding enc = Utilities.CommonUtility.GetEncoding(Encoding);
            return new MemoryStream(enc.GetBytes(content));
        }
    }

    [SetupAction("GhostedFile")]
    public sealed class GhostedFileSetupAction : FileSetupAction
    {
        public GhostedFileSetupAction()
            : base("GhostedFile")
        { }

        public SetupProperty SetupPath
        {
            get;
            set;
        }

        /// <summary>
        /// `OverwriteFile` is not overridden, so `Overwrite` has no effect here. With `SetupPath`
        /// the page is added as a ghosted page from that setup location. Otherwise a `StandardPage`
        /// template is used for a web part page library and a `WikiPage` template for any other
        /// page type.
        /// </summary>
        protected override SPFile CreateFile(SetupContext ctx, SPFolder folder, string fileName)
        {
            SPFile file = null;
            if (SetupPath != null)
            {
                string setupDir = ctx.Eval(SetupPath);
                file = PageUtility.AddGhostedPage(folder, fileName, setupDir);
                ctx.Log.Info($"Created file {fileName} in folder {folder.ServerRelativeUrl} from setup {setupDir}");
            }
            else
            {
                PageUtility.PageType type = PageUtility.GetPageType(folder.DocumentLibrary);
                SPTemplateFileType templateType = (type == PageUtility.PageType.WebPart) ? SPTemplateFileType.StandardPage : SPTemplateFileType.WikiPage;
                file = folder.Files.Add(fileName, templateType);
                ctx.Log.Info($"Created file {fileName} in folder {folder.ServerRelativeUrl} from file tpe {templateType}");
            }
            return file;
        }
    }
}
