using System;
using System.Diagnostics.CodeAnalysis;

namespace BrineRia.SharePointExtensions
{
/// <summary>
/// Utilites for format support.
/// </summary>
public sealed class FormatUtility
{
    //
    // p r i v a t e   c o n s t r u c t o r s
    //
    private FormatUtility() {
    }

#pragma warning disable 0809
    //
    // p u b l i c   m e t h o d s
    //
    [Obsolete("Use Brineria.Utils.FormatUtil")]
    public static TimeSpan ParseSpan(string spanPeriod) {
        return ParseSpan(spanPeriod,TimeSpan.Zero);
    }

    [Obsolete("Use Brineria.Utils.FormatUtil")]
    public static TimeSpan ParseSpan(string spanPeriod,TimeSpan defaultSpan) {
        TimeSpan result = defaultSpan;
        try {
            // Any parse failure, including null input, returns defaultSpan. Example: "1.02:00:00"
            // is one day and two hours.
            result = TimeSpan.Parse(spanPeriod);
        }
        catch(Exception) {
        }
        return result;
    }
#pragma warning restore 0809
}
}
