/*
 * Activates the publishing site and web features and then checks that the publishing library
 * actions, which are skipped on a plain site, now find their libraries. The libraries are found
 * through ids that the features keep in the web's properties, and each one gets a distinct list
 * property so the dump shows which URL each action resolved to.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using Xunit;

    /// <summary>
    /// The publishing libraries, found by the ids that the publishing features keep in the web's properties.
    /// </summary>
    public class ProvisioningSweepTests
    {
        [Fact]
        public void PublishingLibrariesAreFoundOnceThePublishingFeaturesAreActivated()
        {
            // The site feature is named by its id and the web feature by its name. The
            // IsPublishingSite condition then passes, which the publishing = yes property proves
            // before the libraries are looked up.
            string output = ProvisioningTests.Provision("<Actions>"
                + "<a:SiteFeatures><a:Feature Id=\"f6924d36-2fa8-4f0b-b16d-06b7250180fa\"/></a:SiteFeatures>"
                + "<a:WebFeatures><a:Feature Name=\"PublishingWeb\"/></a:WebFeatures>"
                + "<a:WebProperty Key=\"publishing\" Value=\"yes\"><c:IsPublishingSite/></a:WebProperty>"
                + "<a:PublishingPagesLibrary><a:ListProperty Key=\"k\" Value=\"pages\"/></a:PublishingPagesLibrary>"
                + "<a:PublishingImagesLibrary><a:ListProperty Key=\"k\" Value=\"images\"/></a:PublishingImagesLibrary>"
                + "<a:PublishingDocumentsLibrary><a:ListProperty Key=\"k\" Value=\"documents\"/></a:PublishingDocumentsLibrary>"
                + "<a:PublishingSiteImagesLibrary><a:ListProperty Key=\"k\" Value=\"site images\"/></a:PublishingSiteImagesLibrary>"
                + "<a:PublishingSiteDocumentsLibrary><a:ListProperty Key=\"k\" Value=\"site documents\"/></a:PublishingSiteDocumentsLibrary>"
                + "<a:StyleLibrary><a:ListProperty Key=\"k\" Value=\"styles\"/></a:StyleLibrary>"
                + "</Actions>", false);
            Assert.Contains("property publishing = yes", output);
            Assert.Contains("url /Pages\n      property k = pages", output);
            Assert.Contains("url /PublishingImages\n      property k = images", output);
            Assert.Contains("url /Documents\n      property k = documents", output);
            Assert.Contains("url /SiteCollectionImages\n      property k = site images", output);
            Assert.Contains("url /SiteCollectionDocuments\n      property k = site documents", output);
            Assert.Contains("url /Style Library\n      property k = styles", output);
        }
    }
}
