/*
 * Checks the CSV reader and the command-line parser against small inputs. Each CSV case writes its
 * text to a temporary file, opens a reader on that path and reads rows, columns or a table back.
 * Each argument case registers options on a fresh parser, parses the split command line and reads
 * the option values.
 */
namespace BrineRia.Common.Tests
{
    using System;
    using System.Data;
    using System.IO;
    using BrineRia.Common.Utils.Args;
    using BrineRia.Common.Utils.Csv;
    using Xunit;

    /// <remarks>One collection with the other library tests: Mono (arm64) crashes now and then when they run in parallel.</remarks>
    [Collection("BrineRia.Common library")]
    public class CsvArgsTests
    {
        /// <summary>
        /// Gives each case its own file to open.
        /// </summary>
        private static string WriteFile(string content)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// The expected value is the columns joined with '|'. A trailing ';' adds an empty last
        /// column, a doubled quote inside quotes stands for one quote, and a quoted field may hold
        /// the delimiter or a line break.
        /// </summary>
        [Theory]
        [InlineData("a;b;c", "a|b|c")]
        [InlineData("a;\"x;y\";", "a|x;y|")]
        [InlineData("\"say \"\"hi\"\"\";2", "say \"hi\"|2")]
        [InlineData("\"line1\nline2\";z", "line1\nline2|z")]
        public void CsvRow(string content, string expected)
        {
            using (CsvFileReader reader = new CsvFileReader(WriteFile(content)))
            {
                reader.Delimiter = ';';
                string[] columns;
                Assert.True(reader.ReadRow(out columns));
                Assert.Equal(expected, string.Join("|", columns));
                // This proves that the input, embedded newline included, made exactly one row.
                Assert.False(reader.ReadRow(out columns));
            }
        }

        /// <summary>
        /// In "k,v\n\nx,1\n", Ignore skips the blank line and gives 2 rows, while NoColumns counts
        /// it for 3. Neither mode makes a row of the final newline.
        /// </summary>
        [Theory]
        [InlineData(EmptyLineBehavior.Ignore, 2)]
        [InlineData(EmptyLineBehavior.NoColumns, 3)]
        public void CsvEmptyLines(EmptyLineBehavior behavior, int rows)
        {
            using (CsvFileReader reader = new CsvFileReader(WriteFile("k,v\n\nx,1\n"), behavior))
            {
                string[] columns;
                int count = 0;
                while (reader.ReadRow(out columns))
                {
                    count++;
                }
                Assert.Equal(rows, count);
            }
        }

        [Fact]
        public void CsvAsDataTable()
        {
            // No delimiter is set, so a comma splits columns. The header row supplies the column
            // names, and the quoted "/news,all" keeps its comma.
            using (CsvFileReader reader = new CsvFileReader(WriteFile("Title,Url\nHome,/default.aspx\nNews,\"/news,all\"\n")))
            {
                DataTable table = reader.ReadAsDatatable();
                Assert.Equal(new[] { "Title", "Url" }, new[] { table.Columns[0].ColumnName, table.Columns[1].ColumnName });
                Assert.Equal(2, table.Rows.Count);
                Assert.Equal("/news,all", table.Rows[1]["Url"]);
            }
        }

        /// <summary>
        /// "-u value" and "--url=value" both set the string option, a flag that is present reads
        /// true, and repeated -d/--data values are kept in order. An empty line leaves url null,
        /// the flag false and the array empty; it must be empty rather than null, since string.Join
        /// would throw on null.
        /// </summary>
        [Theory]
        [InlineData("-u http://srv -w", "http://srv", true, "")]
        [InlineData("--url=http://srv/x -d a=1 --data b=2", "http://srv/x", false, "a=1,b=2")]
        [InlineData("", null, false, "")]
        public void ArgsParse(string commandLine, string url, bool whatIf, string data)
        {
            CmdLineParser parser = new CmdLineParser();
            StringOption urlOption = parser.AddStringOption("u", "url");
            BooleanOption whatIfOption = parser.AddBooleanOption("w", "whatif");
            StringArrayOption dataOption = parser.AddOption(new StringArrayOption("d", "data"));
            parser.Parse(commandLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(url, urlOption.Value);
            Assert.Equal(whatIf, whatIfOption.Value);
            Assert.Equal(data, string.Join(",", dataOption.Value));
        }

        /// <summary>
        /// Each of these throws ArgumentException: an unknown option, an option missing its value,
        /// and a bare word.
        /// </summary>
        [Theory]
        [InlineData("-x 1")]
        [InlineData("-u")]
        [InlineData("stray")]
        public void ArgsErrors(string commandLine)
        {
            CmdLineParser parser = new CmdLineParser();
            parser.AddStringOption("u", "url");
            Assert.Throws<ArgumentException>(() => parser.Parse(commandLine.Split(' ')));
        }
    }
}
