using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace BrineRia.Common.Data
{
    /// <summary>
    /// Runs SQL setup scripts against a database, through the ADO.NET provider that the appSetting
    /// <c>BrineRia.Data.Provider</c> names (an invariant name registered in system.data/DbProviderFactories;
    /// default System.Data.SqlClient, SharePoint's SQL Server).
    /// </summary>
    public static class DbSetupService
    {
        /// <summary>
        /// Multiline lets ^ and $ match at each line, so only a line holding GO alone (any case)
        /// splits; GO inside a line stays. Split drops the separator, and \s* takes a trailing \r
        /// as well.
        /// </summary>
        private static readonly Regex s_batchSeparator = new Regex(@"^\s*GO\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);

        /// <summary>
        /// Runs the script <paramref name="setupPath"/> (or every *.sql file of that folder, by name) on
        /// <paramref name="connectionString"/>. Each <c>$(name)</c> in a script is replaced by the value of
        /// <paramref name="properties"/> (may be null); batches are separated by lines with only <c>GO</c>.
        /// </summary>
        public static void SetupDatabase(string connectionString, string setupPath, IDictionary properties)
        {
            List<string> scripts = new List<string>();
            if (Directory.Exists(setupPath))
            {
                scripts.AddRange(Directory.GetFiles(setupPath, "*.sql"));
                // Sorted by name so the run order is fixed. The sort is ordinal, so "10_data.sql"
                // runs before "2_tables.sql"; pad numbers, as in "02_".
                scripts.Sort(StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                // Any path that is not a folder is read as a single script file.
                scripts.Add(setupPath);
            }

            // Only a missing key falls back to SqlClient; an empty value is passed to GetFactory
            // as it is.
            DbProviderFactory factory = DbProviderFactories.GetFactory(ConfigurationManager.AppSettings["BrineRia.Data.Provider"] ?? "System.Data.SqlClient");
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = connectionString;
                // All scripts share this one connection. No transaction is opened here, so a batch
                // that throws ends the run after the earlier batches have executed.
                connection.Open();
                foreach (string script in scripts)
                {
                    // Properties are replaced before the split, so a value that holds a GO line
                    // also splits the batch.
                    string sql = ReplaceProperties(File.ReadAllText(script, Encoding.UTF8), properties);
                    foreach (string batch in s_batchSeparator.Split(sql))
                    {
                        // Skips the empty text before a leading GO, after a trailing GO, or
                        // between two GO lines.
                        if (batch.Trim().Length == 0)
                        {
                            continue;
                        }
                        using (DbCommand command = connection.CreateCommand())
                        {
                            command.CommandText = batch;
                            // 0 means no time limit, for long setup batches.
                            command.CommandTimeout = 0;
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces each "$(key)" with the value, matching case exactly. A null value becomes an
        /// empty string, and a $(name) with no key stays as it is. With {"Db": "Sales"}, "USE
        /// $(Db)" becomes "USE Sales".
        /// </summary>
        private static string ReplaceProperties(string sql, IDictionary properties)
        {
            if (properties == null)
            {
                return sql;
            }
            foreach (DictionaryEntry entry in properties)
            {
                sql = sql.Replace("$(" + entry.Key + ")", Convert.ToString(entry.Value));
            }
            return sql;
        }
    }
}
