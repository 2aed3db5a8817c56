using System.Web.UI;

// The images of the dialog pages (QueryBuilderPage, FieldValueDialogPage), served through WebResource.axd.
[assembly: WebResource("BrineRia.SharePointExtensions.Pages.Images.QueryBuilder.png", "image/png")]
[assembly: WebResource("BrineRia.SharePointExtensions.Pages.Images.edit32.png", "image/png")]
[assembly: WebResource("BrineRia.SharePointExtensions.Pages.Images.ArrowLeft.png", "image/png")]
[assembly: WebResource("BrineRia.SharePointExtensions.Pages.Images.ArrowRight.png", "image/png")]
[assembly: WebResource("BrineRia.SharePointExtensions.Pages.Images.ArrowUp.png", "image/png")]
[assembly: WebResource("BrineRia.SharePointExtensions.Pages.Images.ArrowDown.png", "image/png")]
[assembly: WebResource("BrineRia.SharePointExtensions.Pages.Images.Remove.png", "image/png")]
[assembly: WebResource("BrineRia.SharePointExtensions.Pages.Images.Add.png", "image/png")]
[assembly: WebResource("BrineRia.SharePointExtensions.Pages.Images.NewBranch.png", "image/png")]
[assembly: WebResource("BrineRia.SharePointExtensions.Pages.Images.NewElement.png", "image/png")]
