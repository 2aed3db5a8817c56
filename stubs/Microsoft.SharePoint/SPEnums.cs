// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Base types of lists (numbers as SharePoint's).
    /// </summary>
    public enum SPBaseType
    {
        UnspecifiedBaseType = -1,
        GenericList = 0,
        DocumentLibrary = 1,
        Unused = 2,
        DiscussionBoard = 3,
        Survey = 4,
        Issue = 5
    }

    public enum SPCustomizedPageStatus
    {
        None = 0,
        Uncustomized = 1,
        Customized = 2
    }

    public enum SPCheckinType
    {
        MinorCheckIn = 0,
        MajorCheckIn = 1,
        OverwriteCheckIn = 2
    }

    public enum SPFileSystemObjectType
    {
        Invalid = -1,
        File = 0,
        Folder = 1,
        Web = 2
    }

    public enum SPTemplateFileType
    {
        StandardPage = 0,
        WikiPage = 1,
        FormPage = 2
    }

    public enum SPModerationStatusType
    {
        Approved = 0,
        Denied = 1,
        Pending = 2,
        Draft = 3,
        Scheduled = 4
    }

    public enum SPRichTextMode
    {
        Compatible = 0,
        FullHtml = 1,
        HtmlAsXml = 2,
        ThemeHtml = 3
    }

    public enum SPViewScope
    {
        Default = 0,
        Recursive = 1,
        RecursiveAll = 2,
        FilesOnly = 3
    }

    /// <summary>
    /// Only None is defined in this stub, while SharePoint's SPViewFlags declares many more flag
    /// values, so code that tests other view flags has no member to name here.
    /// </summary>
    [Flags]
    public enum SPViewFlags
    {
        None = 0
    }

    public enum SPUrlFieldFormatType
    {
        Hyperlink = 0,
        Image = 1
    }

    public enum SPDateTimeFieldFormatType
    {
        DateOnly = 0,
        DateTime = 1
    }

    public enum SPChoiceFormatType
    {
        Dropdown = 0,
        RadioButtons = 1
    }

    public enum SPFileLevel
    {
        Published = 1,
        Draft = 2,
        Checkout = 255
    }

    public enum PAGETYPE
    {
        PAGE_INVALID = -1,
        PAGE_DEFAULTVIEW = 0,
        PAGE_NORMALVIEW = 1,
        PAGE_DIALOGVIEW = 2,
        PAGE_VIEW = 3,
        PAGE_DISPLAYFORM = 4,
        PAGE_DISPLAYFORMDIALOG = 5,
        PAGE_EDITFORM = 6,
        PAGE_EDITFORMDIALOG = 7,
        PAGE_NEWFORM = 8,
        PAGE_NEWFORMDIALOG = 9,
        PAGE_SOLUTIONFORM = 10,
        PAGE_MAXITEMS = 11
    }
}
