using System;

namespace BrineRia.Common.Expressions
{
    /// <summary>
    /// An object that supplies named values of its own to <see cref="PathExpressionEvaluator"/>.
    /// </summary>
    public interface ICustomPropertyEvaluator
    {
        /// <summary>
        /// True if the object supplies a value for <paramref name="propertyName"/>.
        /// </summary>
        bool HasValue(string propertyName);

        /// <summary>
        /// The value for <paramref name="propertyName"/>.
        /// </summary>
        object GetValue(string propertyName);
    }
}
