using System;
using System.ComponentModel;

namespace BrineRia.Common.Utils
{
    /// <summary>
    /// Reflection helpers.
    /// </summary>
    public static class ReflectionUtils
    {
        /// <summary>
        /// The value of property <paramref name="propertyName"/> (any case) of <paramref name="instance"/>, read through its
        /// <see cref="PropertyDescriptor"/>.
        /// </summary>
        public static object GetValueByDescriptor(object instance, string propertyName)
        {
            // The second argument makes the name match ignore case.
            PropertyDescriptor descriptor = TypeDescriptor.GetProperties(instance).Find(propertyName, true);
            if (descriptor == null)
            {
                // A missing property throws rather than returning null, so null always means the
                // property's value is null.
                throw new ArgumentException(string.Format("{0} has no property '{1}'.", instance.GetType().FullName, propertyName), "propertyName");
            }
            return descriptor.GetValue(instance);
        }
    }
}
