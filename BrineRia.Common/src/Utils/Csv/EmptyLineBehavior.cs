using System;

namespace BrineRia.Common.Utils.Csv
{
    /// <summary>
    /// What <see cref="CsvFileReader"/> does with an empty line.
    /// </summary>
    public enum EmptyLineBehavior
    {
        /// <summary>
        /// The line is a row without columns.
        /// </summary>
        NoColumns,

        /// <summary>
        /// The line is skipped.
        /// </summary>
        Ignore
    }
}
