/*
 * Checks how the value elements of a provisioning definition compute their results. Each test
 * lists its cases as flat triples of key, value markup and expected text. Actions turns every
 * triple into a WebProperty action, and ProvisioningTests.Provision runs the definition and
 * returns the host's dump. Check or Property then read each key's stored value back out of that
 * dump. Some cases sit inside a child web or list so that context-dependent values are read there,
 * and the last test shows that a value which throws fails only its own action.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using System;
    using System.Globalization;
    using System.Text;
    using System.Text.RegularExpressions;
    using Xunit;

    /// <summary>
    /// The values of strings, formats, numbers, dates, culture, random, URLs, conditions and evaluation: each feeds a WebProperty
    /// action of a definition run by the provisioning feature, and the test reads its result from the host's dump.
    /// </summary>
    public class ValueTests
    {
        /// <summary>
        /// A WebProperty action for each case (key, value elements, expected result): the Value element holds the value.
        /// </summary>
        private static string Actions(params string[] cases)
        {
            StringBuilder actions = new StringBuilder();
            // Steps by three so each triple gives its key and value markup; the expected result at
            // i + 2 is never read here, which is why the random test can pass null in that slot.
            for (int i = 0; i < cases.Length; i += 3)
            {
                actions.Append(SiteValueTests.Property(cases[i], cases[i + 1]));
            }
            return actions.ToString();
        }

        /// <summary>
        /// Each case's web property in the dump holds its expected result.
        /// </summary>
        private static void Check(string output, params string[] cases)
        {
            for (int i = 0; i < cases.Length; i += 3)
            {
                // Both sides carry the key prefix so a failing assertion names its case, e.g.
                // "lower = hello" against "lower = HeLLo".
                Assert.Equal(cases[i] + " = " + cases[i + 2], cases[i] + " = " + Property(output, cases[i]));
            }
        }

        /// <summary>
        /// The value of the web property with the key in the dump.
        /// </summary>
        internal static string Property(string output, string key)
        {
            // Regex.Escape makes dotted keys such as de.culture match literally rather than
            // letting the dot match any character. The group takes the rest of the line, so an
            // empty stored value gives an empty string. Regex.Match reads only the first
            // occurrence, so keys must differ across all webs of one run.
            Match match = Regex.Match(output, "property " + Regex.Escape(key) + " = ([^\r\n]*)");
            Assert.True(match.Success, "no property " + key);
            return match.Groups[1].Value;
        }

        [Fact]
        public void ValuesOfADefinitionGiveTheActionsTheirValues()
        {
            string[] cases =
            {
                "team", "<v:TitleCase><v:String ref=\"name\"/></v:TitleCase>", "Sales Team",
                "code", "<v:Format Format=\"{0}-{1:000}\"><v:UpperCase><v:String ref=\"name\"/></v:UpperCase><v:Integer Value=\"7\"/></v:Format>", "SALES TEAM-007",
                "home", "<v:WebUrl><v:String Value=\"SitePages/Home.aspx\"/></v:WebUrl>", "http://localhost/SitePages/Home.aspx",
            };
            // GlobalValues defines the string "sales team" under refid name, which the cases read
            // through ref="name": TitleCase turns it into "Sales Team", and the Format case pads
            // the integer 7 to 007 after the upper-cased name.
            Check(ProvisioningTests.Provision("<GlobalValues><v:String refid=\"name\" Value=\"sales team\"/></GlobalValues><Actions>"
                + Actions(cases) + "</Actions>", false), cases);
        }

        [Fact]
        public void FormatsEncodingsAndListsWorkOnTheirNestedValues()
        {
            // The attribute is XML-decoded once, so the value is markup whose text still holds the
            // entity &amp;. HtmlEncode escapes that markup again. HtmlAsText drops the tags and
            // decodes the entity, giving "Hello bold & world", and its Length of 8 cuts this to
            // "Hello bo".
            const string Html = "<v:String Value=\"&lt;p&gt;Hello &lt;b&gt;bold&lt;/b&gt; &amp;amp; world&lt;/p&gt;\"/>";
            // Names a web property no case sets and serves as an empty item. Concat keeps its slot
            // ("a, , c") unless IgnoreEmpty drops it ("a, c"). In the "first" case the action
            // passes over it and over the String whose c:False condition fails, so "third" is
            // stored.
            const string Missing = "<v:WebProperty PropertyName=\"none\"/>";
            // tr-TR upper-cases the dotted i to U+0130. Select and Index count from zero, and an
            // index past the end gives way to the next value, "beyond". With no Separator, Split
            // breaks on ';' and ',' only, so "a|b;c,d" gives a|b, c, d and index 2 is "d".
            // Template fills <**name**> from attributes or child elements, and the unknown "none"
            // becomes empty.
            string[] cases =
            {
                "lower", "<v:LowerCase><v:String Value=\"HeLLo\"/></v:LowerCase>", "hello",
                "turkish", "<v:UpperCase Culture=\"tr-TR\"><v:String Value=\"istanbul\"/></v:UpperCase>", "\u0130STANBUL",
                "html", "<v:HtmlEncode>" + Html + "</v:HtmlEncode>", "&lt;p&gt;Hello &lt;b&gt;bold&lt;/b&gt; &amp;amp; world&lt;/p&gt;",
                "url", "<v:UrlEncode><v:String Value=\"a b&amp;c/d\"/></v:UrlEncode>", "a%20b%26c%2Fd",
                "text", "<v:HtmlAsText>" + Html + "</v:HtmlAsText>", "Hello bold & world",
                "short", "<v:HtmlAsText Length=\"8\">" + Html + "</v:HtmlAsText>", "Hello bo",
                "replace", "<v:Replace Search=\"o\" Replace=\"0\"><v:String Value=\"foo boo\"/></v:Replace>", "f00 b00",
                "match", "<v:Match Pattern=\"(\\w+)@(\\w+)\" Replace=\"$2 at $1\"><v:String Value=\"ann@contoso\"/></v:Match>", "contoso at ann",
                "nomatch", "<v:Match Pattern=\"ANN\" Replace=\"x\"><v:String Value=\"ann\"/></v:Match>", "ann",
                "ignorecase", "<v:Match Pattern=\"ANN\" Replace=\"x\" IgnoreCase=\"true\"><v:String Value=\"ann\"/></v:Match>", "x",
                "concat", "<v:Concat Separator=\", \"><v:String Value=\"a\"/>" + Missing + "<v:String Value=\"c\"/></v:Concat>", "a, , c",
                "concatfull", "<v:Concat Separator=\", \" IgnoreEmpty=\"true\"><v:String Value=\"a\"/>" + Missing + "<v:String Value=\"c\"/></v:Concat>", "a, c",
                "select", "<v:Select><Index><v:Integer Value=\"1\"/></Index><v:String Value=\"zero\"/><v:String Value=\"one\"/></v:Select>", "one",
                "selectout", "<v:First><v:Select Index=\"4\"><v:String Value=\"zero\"/></v:Select><v:String Value=\"beyond\"/></v:First>", "beyond",
                "split", "<v:Index Index=\"1\"><v:Split Separator=\"|\"><v:String Value=\"a|b;c,d\"/></v:Split></v:Index>", "b;c,d",
                "splitlist", "<v:Index Index=\"2\"><v:Split><v:String Value=\"a|b;c,d\"/></v:Split></v:Index>", "d",
                "list", "<v:Index Index=\"1\"><v:StringList Value=\"x;y,z\"/></v:Index>", "y",
                "listvalues", "<v:Index Index=\"1\"><v:StringList><v:String Value=\"p\"/><v:String Value=\"q\"/></v:StringList></v:Index>", "q",
                "indexout", "<v:Value><v:Index Index=\"5\"><v:StringList Value=\"x;y\"/></v:Index><v:String Value=\"beyond\"/></v:Value>", "beyond",
                "first", Missing + "<v:String Value=\"second\"><c:False/></v:String><v:String Value=\"third\"/>", "third",
                "template", "<v:Template who=\"Ann\"><n><v:Integer Value=\"3\"/></n><v:String Value=\"&lt;**who**&gt; has &lt;**n**&gt;&lt;**none**&gt;.\"/></v:Template>", "Ann has 3.",
                "condition", "<v:Condition><c:HasList List=\"Documents\"/></v:Condition>", "True",
                "nocondition", "<v:Condition><c:HasList List=\"Nothing\"/></v:Condition>", "False",
                "eval", "<v:Eval Pattern=\"$SetupParameter:x\"/>", "$SetupParameter:x",
            };
            Check(ProvisioningTests.Provision("<Actions>" + Actions(cases) + "</Actions>", false), cases);
        }

        [Fact]
        public void TypedValuesAndCulturesFollowTheWebsLanguage()
        {
            // CULTURE sits right after the closing quote of Format, so each replacement brings its
            // own leading space. Replaced with nothing, the Format takes the culture of the web it
            // runs in, which is why "de.number" gives "1.234,5" like the explicit de-DE case.
            const string Number = "<v:Format Format=\"{0:N1}\"CULTURE><v:Double Value=\"1234.5\"/></v:Format>";
            // The expected "year" is read from the clock when the cases are built. Format
            // "Display" gives the culture name back, and an unrecognised Format such as "other"
            // gives the two-letter name "it".
            string[] root =
            {
                "integer", "<v:Format Format=\"{0:D4}\"><v:Integer Value=\"42\"/></v:Format>", "0042",
                "date", "<v:Format Format=\"{0:yyyy-MM-dd}\"><v:Date Value=\"2024-03-05\"/></v:Format>", "2024-03-05",
                "bool", "<v:Concat><v:Bool Value=\"true\"/><v:True/><v:False/></v:Concat>", "TrueTrueFalse",
                "invariant", Number.Replace("CULTURE", " Culture=\"Invariant\""), "1,234.5",
                "german", Number.Replace("CULTURE", " Culture=\"de-DE\""), "1.234,5",
                "lcid", "<v:Culture Culture=\"de-DE\" Format=\"LCID\"/>", "1031",
                "iso3", "<v:Culture Culture=\"fr-FR\" Format=\"ISO3\"/>", "fra",
                "display", "<v:Culture Culture=\"de-CH\" Format=\"Display\"/>", "de-CH",
                "iso2", "<v:Culture Culture=\"it-IT\" Format=\"other\"/>", "it",
                "server", "<v:CurrentCulture Culture=\"Server\" Format=\"LCID\"/>", "1033",
                "year", "<v:Now Format=\"yyyy\"/>", DateTime.Now.Year.ToString(CultureInfo.InvariantCulture),
                "midnight", "<v:Today Format=\"HH:mm\" Culture=\"Invariant\"/>", "00:00",
            };
            // These run inside a child web made with Language 1031, so CurrentCulture and Format
            // without a Culture attribute follow that web: 2024-03-05 is a Tuesday and prints as
            // "Dienstag". The "de." prefix keeps the keys apart from the root's in the one dump.
            string[] german =
            {
                "de.culture", "<v:CurrentCulture Format=\"Display\"/>", "de-DE",
                "de.locale", "<v:CurrentCulture Culture=\"Locale\" Format=\"ISO2\"/>", "de",
                "de.number", Number.Replace("CULTURE", string.Empty), "1.234,5",
                "de.day", "<v:Format Format=\"{0:dddd}\"><v:Date Value=\"2024-03-05\"/></v:Format>", "Dienstag",
            };
            // The German cases are nested in an a:Web element so they run in that new web; both
            // arrays are then checked against the same dump.
            string output = ProvisioningTests.Provision("<Actions>" + Actions(root)
                + "<a:Web Url=\"de\" Title=\"De\" Template=\"STS#0\" Language=\"1031\">" + Actions(german) + "</a:Web></Actions>", false);
            Check(output, root);
            Check(output, german);
        }

        [Fact]
        public void RandomValuesStayInTheirRanges()
        {
            StringBuilder actions = new StringBuilder("<Actions>");
            // Twelve rounds of each random kind give repeated samples, so a value outside its
            // range is likely to show up; null fills the expected slot that Actions never reads.
            for (int i = 0; i < 12; i++)
            {
                actions.Append(Actions("between" + i, "<v:Random Minimum=\"5\" Maximum=\"8\"/>", null, "below" + i, "<v:Random Maximum=\"3\"/>", null,
                    "double" + i, "<v:RandomDouble Factor=\"10\"/>", null));
            }
            actions.Append(Actions("any", "<v:Random/>", null, "fraction", "<v:RandomDouble/>", null,
                "string", "<v:RandomString Length=\"12\"/>", null, "guid", "<v:Guid/>", null));
            string output = ProvisioningTests.Provision(actions.Append("</Actions>").ToString(), false);
            for (int i = 0; i < 12; i++)
            {
                // Minimum 5 with Maximum 8 is checked against 5..7, and Maximum 3 alone against
                // 0..2, so the maximum is excluded and the minimum falls to 0.
                Assert.InRange(int.Parse(Property(output, "between" + i)), 5, 7);
                Assert.InRange(int.Parse(Property(output, "below" + i)), 0, 2);
                Assert.InRange(double.Parse(Property(output, "double" + i), CultureInfo.InvariantCulture), 0, 10);
            }
            // Parsed as long so a result beyond int's range is still read and then rejected by the
            // range check.
            Assert.InRange(long.Parse(Property(output, "any")), 0, int.MaxValue);
            Assert.InRange(double.Parse(Property(output, "fraction"), CultureInfo.InvariantCulture), 0, 1);
            Assert.Equal(12, Property(output, "string").Length);
            // Guid.Parse throws on text that is not a GUID, which fails the test without an
            // assertion.
            Guid.Parse(Property(output, "guid"));
        }

        [Fact]
        public void UrlsAreBuiltOnTheSiteTheWebAndTheList()
        {
            // At the root web the site and web URLs coincide. An absolute URL given to WebUrl
            // keeps only its path and query, and AuthorityUrl keeps path and query behind this
            // host. CombineUrl joins its parts with single slashes and appends the Description
            // after a comma.
            string[] root =
            {
                "site", "<v:SiteUrl/>", "http://localhost",
                "siterel", "<v:SiteUrl><v:String Value=\"Lists/a\"/></v:SiteUrl>", "http://localhost/Lists/a",
                "webabs", "<v:WebUrl><v:String Value=\"http://other/abs/p.aspx?q=1\"/></v:WebUrl>", "/abs/p.aspx?q=1",
                "list", "<v:ListUrl Url=\"Shared Documents\"/>", "http://localhost/Shared Documents",
                "nolist", "<v:First><v:ListUrl Url=\"Nothing\"/><v:String Value=\"none\"/></v:First>", "none",
                "authority", "<v:AuthorityUrl/>", "http://localhost",
                "authoritypath", "<v:AuthorityUrl><v:String Value=\"http://x.example.com/a/b?c=d\"/></v:AuthorityUrl>", "http://localhost/a/b?c=d",
                "webapp", "<v:WebApplicationUrl/>", "http://localhost/",
                "webappname", "<v:WebApplicationUrl ApplicationName=\"sharepoint - 80\" IgnoreCase=\"true\"/>", "http://localhost/",
                "webappurl", "<v:WebApplicationUrl ApplicationUrl=\"^http://localhost\" UseRegex=\"true\"/>", "http://localhost/",
                "nowebapp", "<v:First><v:WebApplicationUrl ApplicationName=\"sharepoint - 80\"/><v:String Value=\"none\"/></v:First>", "none",
                "serverrelative", "<v:ServerRelativeUrl><v:String Value=\"http://localhost/sub/Pages/x.aspx\"/></v:ServerRelativeUrl>", "/sub/Pages/x.aspx",
                "replaceurl", "<v:ReplaceUrl Value=\"other\"><v:String Value=\"http://a/b\"/></v:ReplaceUrl>", "http://a/b",
                "combine", "<v:CombineUrl Description=\"Home\"><v:WebUrl/><v:String Value=\"/Pages/\"/><v:String Value=\"default.aspx\"/></v:CombineUrl>",
                "http://localhost/Pages/default.aspx, Home",
            };
            // Run in the child web "sub": SiteUrl still gives the root, while WebUrl and ListUrl
            // resolve against /sub, and ServerRelative drops the scheme and host.
            string[] sub =
            {
                "sub.site", "<v:SiteUrl/>", "http://localhost",
                "sub.siterel", "<v:SiteUrl ServerRelative=\"true\"><v:String Value=\"x\"/></v:SiteUrl>", "/x",
                "sub.web", "<v:WebUrl/>", "http://localhost/sub",
                "sub.webroot", "<v:WebUrl ServerRelative=\"true\"/>", "/sub",
                "sub.webrel", "<v:WebUrl ServerRelative=\"true\"><v:String Value=\"Pages/x.aspx\"/></v:WebUrl>", "/sub/Pages/x.aspx",
                "sub.listrel", "<v:ListUrl Url=\"Shared Documents\" ServerRelative=\"true\"><v:String Value=\"Forms/AllItems.aspx\"/></v:ListUrl>",
                "/sub/Shared Documents/Forms/AllItems.aspx",
                "sub.authority", "<v:AuthorityUrl><v:String Value=\"/sub/x\"/></v:AuthorityUrl>", "http://localhost/sub/x",
            };
            // Nested in ExistingList, so ListUrl without a Url resolves to Shared Documents of the
            // sub web.
            string[] list = { "sub.contextlist", "<v:ListUrl/>", "http://localhost/sub/Shared Documents" };
            string output = ProvisioningTests.Provision("<Actions>" + Actions(root) + "<a:Web Url=\"sub\" Title=\"Sub\" Template=\"STS#0\">" + Actions(sub)
                + "<a:ExistingList Url=\"Shared Documents\">" + Actions(list) + "</a:ExistingList></a:Web></Actions>", false);
            Check(output, root);
            Check(output, sub);
            Check(output, list);
        }

        [Fact]
        public void AValueThatRejectsItsInputFailsItsActionAndTheNextOnesRun()
        {
            // Each of the four values throws: Random lacks a Maximum, the culture name is unknown,
            // "(" is not a valid pattern, and {1} has no second argument to format.
            string output = ProvisioningTests.Provision("<Actions>" + Actions("random", "<v:Random Minimum=\"3\"/>", null,
                "culture", "<v:Culture Culture=\"xx-nothing\"/>", null,
                "match", "<v:Match Pattern=\"(\" Replace=\"x\"><v:String Value=\"a\"/></v:Match>", null,
                "format", "<v:Format Format=\"{1}\"><v:String Value=\"a\"/></v:Format>", null)
                + "<a:WebProperty Key=\"after\" Value=\"ran\"/></Actions>", false);
            Assert.Contains("Unhandled error in action WebProperty. Missing Maximum Value for random", output);
            // Four errors, one per failing action, and the trailing WebProperty still stores
            // "after", so a failing value stops only its own action.
            Assert.Equal(4, Regex.Matches(output, "Unhandled error in action WebProperty").Count);
            Assert.DoesNotContain("property random", output);
            Assert.DoesNotContain("property culture", output);
            Assert.Equal("ran", Property(output, "after"));
        }
    }
}
