/*
 * Adds or removes pluggable document parsers, keyed by file extension, on the farm's content web
 * service. The abstract base turns the Extensions setting into a sequence of extensions and offers
 * static enable and disable routines. Each routine edits
 * SPWebService.ContentService.PluggableParsers in place and calls Update only when at least one
 * entry changed, so a repeated run leaves the farm untouched. DisableDocumentParsersSetupAction
 * connects the disable routine to the 'Disable-DocumentParsers' action.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using System.Security.Principal;
using System.Security.Cryptography;

namespace BrineRia.SharePointExtensions.Provisioning.Actions.Admin
{
    public abstract class DocumentParsersSetupAction : SetupAction
    {
        /// <summary>
        /// Used when Extensions is the keyword OFFICE: fifteen Office Open XML extensions, written
        /// without leading dots.
        /// </summary>
        private static readonly string[] OfficeDocumentParserExtensions = new[]{
			"docx", "docm", "dotx", "dotm", "pptx",  "pptm", "potm", "potx", "ppsx", "ppsm", "xlsx",  "xlsb", "xlsm", "xltx", "xltm"
		};

        protected DocumentParsersSetupAction(string name)
            : base(name)
        { }

        [System.ComponentModel.Browsable(true)]
        public string Extensions { get; set; }

        [System.ComponentModel.Browsable(true)]
        public string ProgId { get; set; }

        /// <summary>
        /// A null Extensions value gives null. The exact, case-sensitive value 'OFFICE' gives the
        /// fixed list. Any other value is split by CommonUtility.SplitParameterList.
        /// </summary>
        protected IEnumerable<string> GetExtensions(SetupContext ctx)
        {
            if (Extensions == null)
            {
                return null;
            }

            switch (Extensions)
            {
                case "OFFICE":
                    return OfficeDocumentParserExtensions;
                default:
                    return CommonUtility.SplitParameterList(Extensions);
            }
        }

        /// <summary>
        /// Removes the parser for each listed extension that has one. Extensions without a parser
        /// are skipped silently.
        /// </summary>
        protected static void DisableDocumentParsers(ILog log, IEnumerable<string> documentParserExtensions)
        {
            SPWebService service = SPWebService.ContentService;
            Dictionary<string, SPDocumentParser> parsers = service.PluggableParsers;
            bool updated = false;
            
            foreach (string extension in documentParserExtensions)
            {
                if (parsers.ContainsKey(extension))
                {
                    parsers.Remove(extension);
                    log.Info(string.Format("Removed document parser {0}.", extension));
                    updated = true;
                }
            }
            if (updated)
            {
                // The edited dictionary is persisted only through Update on the service, and
                // Update is skipped when nothing was removed.
                service.Update();
                log.Info(string.Format("Updated document parsers"));
            }
        }

        /// <summary>
        /// Adds a parser built from progId for each extension that has none. Existing entries are
        /// left as they are, even if their ProgId differs. A non-empty comClassId only triggers a
        /// warning when the new parser's ClassId differs; the parser is added anyway.
        /// </summary>
        protected static void EnableDocumentParsers(ILog log, IEnumerable<string> documentParserExtensions,
            string progId, Guid comClassId)
        {
            SPWebService service = SPWebService.ContentService;
            Dictionary<string, SPDocumentParser> parsers = service.PluggableParsers;
            bool updated = false;

            foreach (string extension in documentParserExtensions)
            {
                if (!parsers.ContainsKey(extension))
                {
                    SPDocumentParser parser = new SPDocumentParser(progId, extension);
                    if (comClassId != Guid.Empty && parser.ClassId != comClassId)
                    {
                        log.Warn(string.Format("Document parser {0} for ProgId {1} has an unexpected class id {2} (expected: {3}).",
                            extension, parser.ProgId, parser.ClassId, comClassId));
                    }
                    parsers.Add(extension, parser);
                    log.Info(string.Format("Added document parser {0} (ProgId: {1}, Class: {2}.",
                            extension, parser.ProgId, parser.ClassId));
                    updated = true;
                }
            }

            if (updated)
            {
                service.Update();
                log.Info(string.Format("Updated document parsers"));
            }
        }
    }



    [SetupAction("Disable-DocumentParsers")]
    public sealed class DisableDocumentParsersSetupAction : DocumentParsersSetupAction
    {
        public DisableDocumentParsersSetupAction() : base("Disable-DocumentParsers")
        { }

        /// <summary>
        /// Reports NoChange whether or not any parser was actually removed.
        /// </summary>
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            IEnumerable<string> extensions = GetExtensions(ctx);
            DisableDocumentParsers(ctx.Log, extensions);
            return SetupActionResult.Create(SetupResultLevel.NoChange);
        }
    }
}
