/*
 * Snapshots a SharePoint file's last-modified time, checkout state, and, where the library enables
 * them, its publish and approval state. A snapshot is expected in the setup context under
 * ContextKey before GetCurrentFileStatus or the context overload of RestoreFileStatus runs;
 * otherwise both throw SetupException. GetPolicyName compares that earlier snapshot with a fresh
 * one from GetFileStatus and names the first kind of change it finds. RestoreFileStatus checks the
 * file in, publishes or approves it to match the earlier snapshot, then returns a new snapshot.
 * ToString gives the short label used when logging a restore.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using System;
using System.IO;
using System.Diagnostics.CodeAnalysis;
namespace BrineRia.SharePointExtensions.Provisioning.Utilities
{
    internal sealed class FileStatus
    {
        /// <summary>
        /// Private, so instances come only from GetFileStatus.
        /// </summary>
        private FileStatus() { }

        #region Public Properties

        public bool NotFound { get; set; }

        public bool IsError { get; set; }

        public bool IsCheckedOut { get; set; }

        /// <summary>
        /// Left null when the file is outside a document library, the library has no minor
        /// versions, or reading the status failed first.
        /// </summary>
        public bool? IsPublished { get; set; }

        /// <summary>
        /// Left null unless the library enables moderation and the item exposes moderation
        /// information.
        /// </summary>
        public bool? IsApproved { get; set; }

        /// <summary>
        /// Stays at DateTime.MinValue if reading the file threw before this was set.
        /// </summary>
        public DateTime Modified { get; set; }

        #endregion

        #region Public Static Methods

        /// <summary>
        /// The "as" cast means a missing entry and an entry of another type both raise the same
        /// SetupException.
        /// </summary>
        internal static FileStatus GetCurrentFileStatus(SetupContext ctx)
        {
            FileStatus fstate = ctx[FileStatus.ContextKey] as FileStatus;
            if (fstate == null) {
                throw new SetupException("Missing old file status");
            }

            return fstate;
        }

        internal static FileStatus RestoreFileStatus(SetupContext ctx, SPFile file, string comment)
        {
            return RestoreFileStatus(ctx, file, comment, false);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
        internal static FileStatus RestoreFileStatus(SetupContext ctx, SPFile file, string comment, bool whatif)
        {
            FileStatus oldStatus = ctx[FileStatus.ContextKey] as FileStatus;
            if (oldStatus == null) {
                throw new SetupException("Missing old file status");
            }

            // The status text in this log line comes from ToString below.
            ctx.Log.Info(string.Format("Restore file {0} from status {1}", file.ServerRelativeUrl, oldStatus));

            return RestoreFileStatus(file, oldStatus, comment, whatif);
        }


        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
        internal static FileStatus RestoreFileStatus(SPFile file, FileStatus oldStatus, string comment, bool whatif)
        {
            // if file is currently checked in, check it
            if (!oldStatus.IsCheckedOut) {
                // When the earlier snapshot was not checked out, the file is checked in: a minor
                // check-in whenever IsPublished has a value, which GetFileStatus sets only for
                // libraries with minor versions, and a major check-in otherwise.
                SPCheckinType ct = oldStatus.IsPublished.HasValue ? SPCheckinType.MinorCheckIn : SPCheckinType.MajorCheckIn;
                if (!whatif) {
                    file.CheckIn(comment, ct);
                }
            }

            // if file is currently draft, and it was published, publish it
            if (oldStatus.IsPublished.GetValueOrDefault(false) && !whatif) {
                // Reached only when the earlier snapshot was published and whatif is false.
                file.Publish(comment);
            }

            // if file is currently pending, and it was approved, approve it
            if (oldStatus.IsApproved.GetValueOrDefault(false)) {
                SPListItem item = file.Item;
                if (item != null) {
                    SPModerationInformation moderationInformation = item.ModerationInformation;
                    if (moderationInformation != null) {
                        // These assignments change only the in-memory moderation information;
                        // item.Update below is what saves them, and it is skipped when whatif is
                        // true.
                        moderationInformation.Status = SPModerationStatusType.Approved;
                        moderationInformation.Comment = comment;

                        if (!whatif) {
                            item.Update();
                        }
                    }
                }
            }

            // Restored file status
            return FileStatus.GetFileStatus(file);
        }

        /// <summary>
        /// Every exception is swallowed into IsError; a FileNotFoundException also sets NotFound.
        /// The specific catch must stay before the general one, or the compiler rejects it.
        /// </summary>
        internal static FileStatus GetFileStatus(SPFile file)
        {
            FileStatus status = new FileStatus();

            try {
                status.Modified = file.TimeLastModified;
                status.IsCheckedOut = FileUtilityEx.IsFileCheckout(file);

                SPList list = FileUtilityEx.GetDocumentLibrary(file);
                if (list != null) {
                    if (list.EnableMinorVersions) {
                        status.IsPublished = file.Level == SPFileLevel.Published;
                    }

                    if (list.EnableModeration) {
                        SPListItem item = file.Item;
                        if ((item != null) && (item.ModerationInformation != null)) {
                            status.IsApproved = file.Item.ModerationInformation.Status == SPModerationStatusType.Approved;
                        }
                    }
                }
            }
            catch (FileNotFoundException) {
                status.IsError = true;
                status.NotFound = true;
            }
            catch (Exception) {
                status.IsError = true;
            }

            return status;
        }

        internal static string GetPolicyName(SPFile file, FileStatus oldStatus)
        {
            FileStatus fstate = GetFileStatus(file);
            return GetPolicyName(oldStatus, fstate);
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: PENDING, DRAFT, CHECKEDOUT, then
        /// MODIFIED. For example, if the old snapshot was approved and published and the new one is
        /// neither, the result is PENDING. The result is null when either snapshot is null or
        /// errored, or when nothing matched.
        /// </summary>
        internal static string GetPolicyName(FileStatus oldStatus, FileStatus newStatus)
        {
            // Check error
            if ((oldStatus == null) || (newStatus == null)) {
                return null;
            }

            // Comparison only if no errors
            if (oldStatus.IsError || newStatus.IsError) {
                return null;
            }

            // PENDING
            if (oldStatus.IsApproved != null && newStatus.IsApproved != null) {
                if (oldStatus.IsApproved.Value && !newStatus.IsApproved.Value) {
                    return FileStatus.PolicyPending;
                }
            }

            // DRAFT
            if (oldStatus.IsPublished != null && newStatus.IsPublished != null) {
                if (oldStatus.IsPublished.Value && !newStatus.IsPublished.Value) {
                    return FileStatus.PolicyDraft;
                }
            }

            // CHECKEDOUT
            if (!oldStatus.IsCheckedOut && newStatus.IsCheckedOut) {
                return FileStatus.PolicyCheckedOut;
            }

            // MODIFIED
            if (newStatus.Modified > oldStatus.Modified) {
                return FileStatus.PolicyModified;
            }

            // Unapplicable
            return null;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The label is chosen in this order: Approved, Published, CHECKEDOUT, then the
        /// modification time in the current culture's general short format.
        /// </summary>
        public override string ToString()
        {
            if (IsApproved.GetValueOrDefault(false)) {
                return "Approved";
            }
            if (IsPublished.GetValueOrDefault(false)) {
                return "Published";
            }
            if (IsCheckedOut && IsCheckedOut) {
                return FileStatus.PolicyCheckedOut;
            }

            return Modified.ToString("g");
        }

        #endregion

        #region Constants

        /// <summary>
        /// The key under which a snapshot is read from the setup context.
        /// </summary>
        internal const string ContextKey = "FileStatus";

        /// <summary>
        /// The labels GetPolicyName returns for each kind of change.
        /// </summary>
        internal const string PolicyModified = "MODIFIED";
        internal const string PolicyCheckedOut = "CHECKEDOUT";
        internal const string PolicyDraft = "DRAFT";
        internal const string PolicyPending = "PENDING";

        #endregion
    }
}
