using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace BrineRia.Common.Utils.Csv
{
    /// <summary>
    /// Reads rows of a CSV file.
    /// </summary>
    /// <remarks>
    /// Columns are separated by <see cref="Delimiter"/>. A column in double quotes may hold delimiters and line breaks;
    /// a double quote inside it is written twice.
    /// </remarks>
    public sealed class CsvFileReader : IDisposable
    {
        private const char Quote = '"';

        private readonly TextReader m_reader;
        private readonly EmptyLineBehavior m_emptyLineBehavior;
        private char m_delimiter = ',';

        /// <summary>
        /// Opens the file at <paramref name="path"/>; an empty line is a row without columns.
        /// </summary>
        public CsvFileReader(string path)
            : this(path, EmptyLineBehavior.NoColumns)
        {
        }

        /// <summary>
        /// Opens the file at <paramref name="path"/> (encoding detected, UTF-8 by default).
        /// </summary>
        public CsvFileReader(string path, EmptyLineBehavior emptyLineBehavior)
        {
            // true lets a byte order mark pick the encoding; without one the file is read as
            // UTF-8.
            m_reader = new StreamReader(path, Encoding.UTF8, true);
            m_emptyLineBehavior = emptyLineBehavior;
        }

        /// <summary>
        /// The column delimiter; ',' by default.
        /// </summary>
        public char Delimiter
        {
            get { return m_delimiter; }
            set { m_delimiter = value; }
        }

        /// <summary>
        /// Reads the next row; false at the end of the file.
        /// </summary>
        public bool ReadRow(out string[] columns)
        {
            columns = null;
            string line;
            do
            {
                // Under Ignore, empty lines are skipped up to a non-empty line or the end of the
                // file; under NoColumns an empty line is returned at once.
                line = m_reader.ReadLine();
                if (line == null)
                {
                    return false;
                }
            }
            while (line.Length == 0 && m_emptyLineBehavior == EmptyLineBehavior.Ignore);

            List<string> result = new List<string>();
            // An empty line gives zero columns, not one empty column.
            if (line.Length > 0)
            {
                StringBuilder column = new StringBuilder();
                int pos = 0;
                while (true)
                {
                    column.Length = 0;
                    if (pos < line.Length && line[pos] == Quote)
                    {
                        // quoted column, may continue on the next lines
                        pos++;
                        while (true)
                        {
                            // A quoted column that reaches the line end goes on with the next
                            // line, joined by '\n' whatever break the file used; at the end of the
                            // file it ends without error.
                            if (pos >= line.Length)
                            {
                                string next = m_reader.ReadLine();
                                if (next == null)
                                {
                                    break;
                                }
                                column.Append('\n');
                                line = next;
                                pos = 0;
                                continue;
                            }
                            if (line[pos] == Quote)
                            {
                                // A doubled quote is one literal quote, so "a""b" gives a"b; a
                                // single quote closes the column.
                                if (pos + 1 < line.Length && line[pos + 1] == Quote)
                                {
                                    column.Append(Quote);
                                    pos += 2;
                                    continue;
                                }
                                pos++;
                                break;
                            }
                            column.Append(line[pos++]);
                        }
                    }
                    // the column's text up to the delimiter (after the closing quote of a quoted column)
                    while (pos < line.Length && line[pos] != m_delimiter)
                    {
                        column.Append(line[pos++]);
                    }
                    // Text after the closing quote is kept: "ab"c,d gives the columns abc and d.
                    result.Add(column.ToString());
                    // A trailing delimiter adds a final empty column: "a," gives "a" and an empty
                    // column.
                    if (pos >= line.Length)
                    {
                        break;
                    }
                    pos++; // delimiter
                }
            }
            columns = result.ToArray();
            return true;
        }

        /// <summary>
        /// Reads the rest of the file into a table: the first row names the (string) columns, each further row is a data row.
        /// </summary>
        public DataTable ReadAsDatatable()
        {
            DataTable table = new DataTable();
            string[] columns;
            if (!ReadRow(out columns))
            {
                return table;
            }
            foreach (string name in columns)
            {
                // A repeated header name makes Columns.Add throw DuplicateNameException; an empty
                // name gets a generated one.
                table.Columns.Add(name, typeof(string));
            }
            while (ReadRow(out columns))
            {
                // Empty lines under NoColumns are skipped, not added as empty data rows.
                if (columns.Length == 0)
                {
                    continue;
                }
                DataRow row = table.NewRow();
                // Columns beyond the header are dropped; a short row leaves its remaining cells
                // DBNull.
                for (int i = 0; i < columns.Length && i < table.Columns.Count; i++)
                {
                    row[i] = columns[i];
                }
                table.Rows.Add(row);
            }
            return table;
        }

        /// <summary>
        /// Closes the file.
        /// </summary>
        public void Dispose()
        {
            m_reader.Dispose();
        }
    }
}
