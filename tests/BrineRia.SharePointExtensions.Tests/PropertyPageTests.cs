namespace BrineRia.SharePointExtensions.Tests
{
    using Xunit;

    /// <summary>
    /// Jobs W8-W13: the property, script, gallery and new-site pages and the trimmed controls, through the host.
    /// </summary>
    public class PropertyPageTests
    {
        private const string Layouts = "http://localhost/_layouts/15/BrineRia/";

        [Fact]
        public void WebPropertyPageSavesThePropertiesEncryptedWhereMappedAndLoadsThemBack()
        {
            string output = PageTests.Host(new string[0],
                "post", Layouts + "WebPropertyPage.aspx", "TxtDepartment=Sales", "TxtServiceKey=k3y", "Save=Save",
                "get", Layouts + "WebPropertyPage.aspx", "dump");
            Assert.Contains("HTTP 302", output);
            Assert.Contains("property department = Sales", output);
            Assert.Contains("property brineria.servicekey = farm:", output);
            Assert.DoesNotContain("servicekey = k3y", output);
            Assert.Contains("value=\"k3y\" name=\"TxtServiceKey\"", output);
        }
    }
}
