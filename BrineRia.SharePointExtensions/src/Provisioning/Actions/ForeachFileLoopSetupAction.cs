/*
 * Runs the sub-actions once for each file that matches Pattern directly inside a resolved
 * directory; subdirectories are not searched. Each file runs in its own context built from the
 * caller's context. With ContextKey set, that context holds the file's full path as a string.
 * Without it, the context holds the FileInfo under DefaultContextKey, which GetContextFile reads
 * back.
 */
using System;
using System.IO;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using IDisposable = System.IDisposable;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {
    /// <summary>
    /// Loop the sub actions for each selected file in a directory.
    /// </summary>
    [SetupAction("LoopFile")]
    [SetupAction("ForeachFile")]
    public sealed class ForeachFileLoopSetupAction : CompositeSetupAction {
        /// <summary>
        /// The default key is the type's full name, so it stays the same from one run to the next.
        /// </summary>
        internal static readonly string DefaultContextKey = typeof(ForeachFileLoopSetupAction).FullName;

        public ForeachFileLoopSetupAction()
            : base("ForeachFile") {
        }

        public string Path { get; set; }

        public string Pattern { get; set; }

        public string ContextKey { get; set; }

        internal static FileInfo GetContextFile(SetupContext ctx) {
            // The as cast gives null when the value under the default key is missing or is not a
            // FileInfo.
            return ctx[DefaultContextKey] as FileInfo;
        }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx) {
            var path = ctx.ResolvePath(this.Path);
            var directory = new DirectoryInfo(path);
            // A missing directory gives Ignored instead of an error.
            if (!directory.Exists) return SetupActionResult.Create(SetupResultLevel.Ignored);

            SetupActionResult result = null;
            // With no Pattern, every file in the directory is visited.
            var searchPattern = this.Pattern ?? "*.*";
            foreach (var file in directory.GetFiles(searchPattern, SearchOption.TopDirectoryOnly)) {
                SetupActionResult itemRes = null;
                var newCtx = new SetupContext(ctx);
                try {
                    if (this.ContextKey != null) {
                        // Only one of the two keys is written per file, so with ContextKey set,
                        // GetContextFile finds no FileInfo set by this loop.
                        newCtx[this.ContextKey] = file.FullName;
                    } else {
                        newCtx[DefaultContextKey] = file;
                    }
                    // Execute the subactions
                    itemRes = this.ExecuteSubactions(newCtx);
                } catch (Exception ex) {
                    // If HandleException accepts the error, this file contributes a null result;
                    // otherwise the exception is rethrown.
                    if (!HandleException(newCtx, ex)) throw;
                }
                result = SetupActionResult.Combine(result, itemRes);
            }

            return result;
        }

    }
}
