/*
 * Pins the results of path, URL, string, conversion, placeholder-formatting, key-value file and
 * resx helpers through table-driven cases. Several theories pass a rule name and switch on it to
 * pick the helper, so related cases share one table. The using static lines let extension methods
 * such as FixTrailingSlash and ConvertToSafeName be called on plain strings.
 */
namespace BrineRia.Common.Tests
{
    using System;
    using System.Collections;
    using System.Globalization;
    using System.IO;
    using BrineRia.Common.Expressions;
    using BrineRia.Common.Resources;
    using Xunit;
    using ConvertUtils = BrineRia.Common.Utils.ConvertUtils;
    using DataFormat = BrineRia.Common.Utils.DataFormat;
    using IOUtility = BrineRia.Common.Utils.IOUtility;
    using PathUtility = BrineRia.Common.Utils.PathUtility;
    using StringUtility = BrineRia.Common.Utils.StringUtility;
    using UrlUtility = BrineRia.Common.Utils.UrlUtility;
    using static BrineRia.Common.Utils.IOUtility;
    using static BrineRia.Common.Utils.StringUtility;
    using static BrineRia.Common.Utils.UrlUtility;

    /// <remarks>One collection with the other library tests: Mono (arm64) crashes now and then when they run in parallel.</remarks>
    [Collection("BrineRia.Common library")]
    public class UtilsTests
    {
        /// <summary>
        /// %temp% matches in any case and ends in one slash, and ~/ means the application base
        /// directory. A relative path is joined to basePath, and a rooted one ignores it.
        /// </summary>
        [Theory]
        [InlineData("%temp%/logs/a.log", null, "{temp}logs/a.log")]
        [InlineData("%TEMP%", null, "{temp}")]
        [InlineData("~/setup.xml", null, "{app}setup.xml")]
        [InlineData("defs/setup.xml", "/base", "/base/defs/setup.xml")]
        [InlineData("/abs/setup.xml", "/base", "/abs/setup.xml")]
        public void ResolvePath(string path, string basePath, string expected)
        {
            // {temp} and {app} become the real directories with exactly one '/' appended, so
            // "%TEMP%" expects the temp path plus "/". '/' is assumed as the separator.
            expected = expected.Replace("{temp}", Path.GetTempPath().TrimEnd('/') + "/")
                .Replace("{app}", AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/");
            Assert.Equal(expected, PathUtility.ResolvePath(path, basePath));
        }

        /// <summary>
        /// combine joins "a/" and "/Pages" with one slash and returns the relative part alone for
        /// an empty base. slash adds '/' only when missing, and leaf drops the query and a trailing
        /// slash. authority keeps scheme, host and port; full prefixes a server-relative path but
        /// keeps an already full one; relative strips scheme and host but keeps the query.
        /// </summary>
        [Theory]
        [InlineData("combine", "http://srv/sites/a/", "/Pages/x.aspx", "http://srv/sites/a/Pages/x.aspx")]
        [InlineData("combine", "", "rel/x", "rel/x")]
        [InlineData("slash", "http://srv/sites/a", null, "http://srv/sites/a/")]
        [InlineData("slash", "http://srv/", null, "http://srv/")]
        [InlineData("leaf", "/_catalogs/masterpage/seattle.master?v=1", null, "seattle.master")]
        [InlineData("leaf", "Lists/Tasks/", null, "Tasks")]
        [InlineData("authority", "https://srv:8443/sites/a?q=1", null, "https://srv:8443")]
        [InlineData("full", "http://srv", "/sites/a", "http://srv/sites/a")]
        [InlineData("full", "http://srv", "http://other/x", "http://other/x")]
        [InlineData("relative", "http://srv/sites/a/b.aspx?x=1", null, "/sites/a/b.aspx?x=1")]
        public void UrlRules(string rule, string url, string arg, string expected)
        {
            string actual;
            switch (rule)
            {
                case "combine": actual = UrlUtility.CombineUrl(url, arg); break;
                case "slash": actual = url.FixTrailingSlash(); break;
                case "leaf": actual = UrlUtility.GetLeafName(url); break;
                case "authority": actual = UrlUtility.GetAuthority(url); break;
                case "full": actual = UrlUtility.MakeFullUrl(url, arg); break;
                default: actual = UrlUtility.MakeServerRelativeUrl(url); break;
            }
            Assert.Equal(expected, actual);
        }

        /// <summary>
        /// The server-relative "/sites/x" counts as neither full nor relative, while "Pages/x.aspx"
        /// is relative.
        /// </summary>
        [Theory]
        [InlineData("http://srv/x", true, false)]
        [InlineData("/sites/x", false, false)]
        [InlineData("Pages/x.aspx", false, true)]
        public void UrlKinds(string url, bool full, bool relative)
        {
            Assert.Equal(full, UrlUtility.IsUrlFull(url));
            Assert.Equal(relative, UrlUtility.IsUrlRelative(url));
        }

        [Fact]
        public void CombineUrls()
        {
            // Doubled slashes at the joins collapse, so there is one slash between each of the
            // four parts.
            Assert.Equal("/_layouts/15/images/a.png", UrlUtility.CombineUrls("/_layouts/", "15", "images", "/a.png"));
        }

        /// <summary>
        /// A bare GUID passes under either flag, and a braced one passes only with allowBraces.
        /// </summary>
        [Theory]
        [InlineData("0f8fad5b-d9cb-469f-a165-70867728950e", false, true)]
        [InlineData("{0f8fad5b-d9cb-469f-a165-70867728950e}", true, true)]
        [InlineData("{0f8fad5b-d9cb-469f-a165-70867728950e}", false, false)]
        [InlineData("Shared Documents", true, false)]
        public void IsGuid(string value, bool allowBraces, bool expected)
        {
            Assert.Equal(expected, StringUtility.IsGuid(value, allowBraces));
        }

        /// <summary>
        /// Split2Parts trims around the separator and returns false when it is absent, leaving the
        /// whole value as the first part. SubstringBefore cuts at the first ",", and SubstringAfter
        /// gives "" without its marker. Limit keeps 5 characters, and ConvertToSafeName drops the
        /// leading '/' and turns '/' and ' ' into '_'.
        /// </summary>
        [Theory]
        [InlineData("split", "core , Title", "core|Title|True")]
        [InlineData("split", "Title", "Title||False")]
        [InlineData("before", "My.Asm, Version=1.0.0.0, PublicKeyToken=abc", "My.Asm")]
        [InlineData("after", "My.Asm, Version=1.0.0.0, PublicKeyToken=abc", "abc")]
        [InlineData("after", "My.Asm", "")]
        [InlineData("limit", "averylongname", "avery")]
        [InlineData("safe", "/sites/my site", "sites_my_site")]
        public void StringRules(string rule, string value, string expected)
        {
            string actual;
            switch (rule)
            {
                case "split":
                    string first, second;
                    bool found = StringUtility.Split2Parts(value, ",", out first, out second);
                    // A missing second part prints as nothing whether it is null or empty, hence
                    // "Title||False".
                    actual = first + "|" + second + "|" + found;
                    break;
                case "before": actual = StringUtility.SubstringBefore(value, ","); break;
                case "after": actual = StringUtility.SubstringAfter(value, "PublicKeyToken="); break;
                case "limit": actual = StringUtility.Limit(value, 5); break;
                default: actual = value.ConvertToSafeName(); break;
            }
            Assert.Equal(expected, actual);
        }

        [Fact]
        public void FormatCollection()
        {
            Assert.Equal("a, b", new[] { "a", "b" }.FormatCollection());
            Assert.Equal("a,b", StringUtility.FormatCollection(new[] { "a", "b" }, ",", true));
            // A null collection yields null, not an empty string.
            Assert.Null(StringUtility.FormatCollection(null, ",", true));
        }

        /// <summary>
        /// "Yes" and "off" are read as words, and the number 2 counts as true.
        /// </summary>
        [Theory]
        [InlineData("Yes", true)]
        [InlineData("off", false)]
        [InlineData(2, true)]
        public void ParseBoolean(object value, bool expected)
        {
            Assert.Equal(expected, ConvertUtils.ParseBoolean(value));
        }

        /// <summary>
        /// The fixed date, the one-entry dictionary and an indexer that answers any name let
        /// placeholder output be compared exactly. The evaluator knows only "Recipient" and returns
        /// angle brackets so that HTML encoding shows.
        /// </summary>
        public sealed class Context : ICustomPropertyEvaluator
        {
            public DateTime Now { get { return new DateTime(2024, 3, 5); } }
            public IDictionary Properties { get { return new Hashtable { { "app.name", "Demo" } }; } }
            public string this[string column] { get { return "field " + column; } }
            bool ICustomPropertyEvaluator.HasValue(string name) { return name == "Recipient"; }
            object ICustomPropertyEvaluator.GetValue(string name) { return "<Ann>"; }
        }

        /// <summary>
        /// {Recipient} is answered by the evaluator, and htmlEncode escapes its brackets. ":" adds
        /// a format string, "." reads a property, and "[...]" is a dictionary key even when the key
        /// holds a dot. A missing key prints the last argument "-", an unknown name goes to the
        /// indexer ("field Title"), and "{{x}}" prints "{x}".
        /// </summary>
        [Theory]
        [InlineData("Dear {Recipient}", false, "Dear <Ann>")]
        [InlineData("Dear {Recipient}", true, "Dear &lt;Ann&gt;")]
        [InlineData("{Now:yyyy-MM-dd} {Now.Year}", false, "2024-03-05 2024")]
        [InlineData("{Properties[app.name]}/{Properties.missing}", false, "Demo/-")]
        [InlineData("{Title} {{x}}", false, "field Title {x}")]
        public void DataFormatPlaceholders(string pattern, bool htmlEncode, string expected)
        {
            Assert.Equal(expected, DataFormat.Format(new Context(), CultureInfo.InvariantCulture, pattern, htmlEncode, "-"));
        }

        [Fact]
        public void DataFormatUnknownProperty()
        {
            // Unlike a missing dictionary key, an unknown property after a dot throws
            // ArgumentException. A null culture is accepted here.
            Assert.Throws<ArgumentException>(() => DataFormat.Format(new Context(), null, "{Now.Nope}", false));
        }

        [Fact]
        public void ReadAsDictionary()
        {
            string path = Path.GetTempFileName();
            // The comment and blank lines are skipped, spaces around key and value are trimmed,
            // and only the first "=" splits. A repeated key keeps its last value, so the result
            // has 2 entries: alpha is "2" and beta is "x=y".
            File.WriteAllText(path, "# policies\nalpha = 1\n\nbeta=x=y\nalpha=2\n");
            var map = IOUtility.ReadAsDictionary(path, "=", "#");
            Assert.Equal(2, map.Count);
            Assert.Equal("2", map["alpha"]);
            Assert.Equal("x=y", map["beta"]);
        }

        /// <summary>
        /// "de-CH" has no file of its own and falls back to setup.de.resx, while "fr-FR" falls back
        /// to the neutral file. A key missing from the de file comes from the neutral one, and a
        /// key missing everywhere gives null.
        /// </summary>
        [Theory]
        [InlineData("de-CH", "Hallo", "Only neutral")]
        [InlineData("fr-FR", "Hello", "Only neutral")]
        public void ResxFallback(string culture, string greeting, string other)
        {
            string dir = Path.Combine(Path.GetTempPath(), "resx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "setup.resx"), "<root><data name=\"Greeting\"><value>Hello</value></data><data name=\"Other\"><value>Only neutral</value></data></root>");
            File.WriteAllText(Path.Combine(dir, "setup.de.resx"), "<root><data name=\"Greeting\"><value>Hallo</value></data></root>");
            var resources = new ResxResourceManager("setup", dir);
            CultureInfo ci = new CultureInfo(culture);
            Assert.Equal(greeting, resources.GetString("Greeting", ci));
            Assert.Equal(other, resources.GetString("Other", ci));
            Assert.Null(resources.GetString("Missing", ci));
        }
    }
}
