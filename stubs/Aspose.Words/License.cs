// Small working replacement for Aspose.Words (a paid product that can't be had here): only the members BrineRia.SharePointExtensions.Wiki calls.
using System;
using System.IO;

namespace Aspose.Words
{
    /// <summary>
    /// The licence of the library. This replacement has no licence to grant: SetLicense always refuses,
    /// as the real one does with a licence that is not valid, and the caller goes on unlicensed.
    /// </summary>
    public class License
    {
        public void SetLicense(Stream stream)
        {
            throw new InvalidOperationException("The licence is not valid: this replacement of Aspose.Words accepts no licence.");
        }
    }
}
