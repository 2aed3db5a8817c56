/*
 * Supplies setup conditions based on files. FileCondition picks the file to test and passes it to
 * a subclass's CheckFile. It uses the SPFile in the setup context or, when Url is set, the file
 * that the context's web returns for that URL, and any failure to get a file yields false. The
 * three subclasses check, in turn, that the file exists, that it lives in a document library, and
 * that FileUtilityEx reports that it requires checkout. Each subclass turns an exception raised
 * during its check into false.
 */
using System;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using System.ComponentModel;
using Microsoft.SharePoint.Administration;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using System.IO;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    public abstract class FileCondition : BaseCondition
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(FileCondition));

        private string url;

        protected FileCondition(string name)
            : base(name)
        {
        }

        [Browsable(true)]
        public string Url
        {
            get { return url; }
            set { url = value; }
        }

        /// <summary>
        /// An SPException or FileNotFoundException from GetFile leaves file null, so the condition
        /// returns false instead of stopping the setup.
        /// </summary>
        public override bool Check(SetupContext ctx)
        {
            bool check = false;

            SPFile file = null;

            if (string.IsNullOrEmpty(this.url))
            {
                file = ctx.GetSubobject<SPFile>();
            }
            else
            {
                try
                {
                    file = ctx.Web.GetFile(this.url);
                }
                catch (SPException)
                {
                }
                catch (FileNotFoundException)
                {
                }
            }

            if (file != null)
            {
                check = this.CheckFile(ctx, file);
            }

            return check;
        }

        protected abstract bool CheckFile(SetupContext ctx, SPFile file);
    }

    [SetupCondition("FileExists")]
    public sealed class FileExistsCondition : FileCondition
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(FileExistsCondition));

        public FileExistsCondition()
            : base("FileExists")
        {
        }
        
        /// <summary>
        /// SPWeb.GetFile can return an object for a URL that has no file behind it, so presence is
        /// decided by Exists and not by getting a non-null file.
        /// </summary>
        protected override bool CheckFile(SetupContext ctx, SPFile file)
        {
            bool check = false;

            try
            {
                if (file != null)
                {
                    check = file.Exists;
                }
            }
            catch (Exception)
            {
            }

            return check;
        }
    }

    [SetupCondition("FileInLibrary")]
    public sealed class FileInLibraryCondition : FileCondition
    {
        public FileInLibraryCondition()
            : base("FileInLibrary")
        {
        }
        
        /// <summary>
        /// True only when the file belongs to a document library. Any exception while reading the
        /// property counts as false.
        /// </summary>
        protected override bool CheckFile(SetupContext ctx, SPFile file)
        {
            bool match = false;

            try
            {
                if (file != null)
                {
                    match = file.InDocumentLibrary;
                }
            }
            catch (Exception)
            {
            }

            return match;
        }
    }

    [SetupCondition("RequiresCheckout")]
    public sealed class RequiresCheckoutCondition : FileCondition
    {
        public RequiresCheckoutCondition()
            : base("RequiresCheckout")
        {
        }

        /// <summary>
        /// The checkout rule is decided entirely by FileUtilityEx.RequiresFileCheckout, and an
        /// exception from it gives false.
        /// </summary>
        protected override bool CheckFile(SetupContext ctx, SPFile file)
        {
            bool match = false;

            try
            {
                if (file != null)
                {
                    match = FileUtilityEx.RequiresFileCheckout(file);
                }
            }
            catch (Exception)
            {
            }

            return match;
        }
    }
}
