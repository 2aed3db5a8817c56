/*
 * Runs the sub-actions once per row of a data file. Rows are read into a DataTable, either from
 * XML or through CsvFileReader. Each row runs in its own context built from the caller's context,
 * which holds the DataRow under ContextKey when ContextKey is set. Results from all rows are
 * combined with SetupActionResult.Combine.
 */
using System;
using BrineRia.Common.Utils;
using BrineRia.Common.Utils.Csv;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using System.Data;
using System.IO;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {
    /// <summary>
    /// Loop the sub actions for each row defined in an XML or CSV data file.
    /// </summary>
    [SetupAction("LoopData")]
    [SetupAction("ForeachDataRow")]
    public sealed class ForeachDataRowLoopSetupAction : CompositeSetupAction {

        public ForeachDataRowLoopSetupAction()
            : base("ForeachDataRow") {
        }

        public string Path { get; set; }

        public string CsvDelimiter { get; set; }

        public string ContextKey { get; set; }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx) {
            // The path is resolved through the context. A missing file gives Ignored without an
            // error.
            var path = ctx.ResolvePath(this.Path);
            if (!File.Exists(path)) return SetupActionResult.Create(SetupResultLevel.Ignored);

            DataTable dataTable;
            var ext = System.IO.Path.GetExtension(path);
            // The extension check ignores case, so ".XML" and ".xml" are both read with
            // DataTable.ReadXml.
            if (String.Equals(ext, ".xml", StringComparison.OrdinalIgnoreCase)) {
                dataTable = new DataTable();
                dataTable.ReadXml(path);
            } else if (String.Equals(ext, ".csv", StringComparison.OrdinalIgnoreCase) || this.CsvDelimiter != null) {
                using (var reader = new CsvFileReader(path)) {
                    // Only the first character of CsvDelimiter is used. An empty string keeps the
                    // reader's default delimiter.
                    if (this.CsvDelimiter != null && this.CsvDelimiter.Length > 0)
                        reader.Delimiter = this.CsvDelimiter[0];
                    dataTable = reader.ReadAsDatatable();
                }
            } else {
                // Any other extension, when no delimiter is set, counts as a configuration error.
                throw new SetupConfigurationException(String.Format("Unknown file extension '{0}'", ext));
            }
            ctx.Log.Info(String.Format("Iterate {0} rows with {1} columns: {2}", dataTable.Rows.Count, dataTable.Columns.Count, StringUtility.FormatCollection(dataTable.Columns)));

            // Stays null when the table has no rows.
            SetupActionResult result = null;
            foreach (DataRow row in dataTable.Rows) {
                SetupActionResult itemRes = null;
                var newCtx = new SetupContext(ctx);
                try {
                    if (this.ContextKey != null) {
                        // The DataRow object itself is stored, so sub-actions can read any of its
                        // columns.
                        newCtx[this.ContextKey] = row;
                    }
                    // Execute the subactions
                    itemRes = this.ExecuteSubactions(newCtx);
                } catch (Exception ex) {
                    // If HandleException accepts the error, this row contributes a null result;
                    // otherwise the exception is rethrown and the remaining rows are skipped.
                    if (!HandleException(newCtx, ex)) throw;
                }
                result = SetupActionResult.Combine(result, itemRes);
            }

            return result;
        }

    }
}
