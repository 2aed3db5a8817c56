/*
 * Evaluates a wrapped IValue provider against a SetupContext and converts the result to the type a
 * caller asks for. The static Create methods turn raw definition values (an IValue, a prefixed or
 * plain string, an int or a bool) into properties, and the static null-safe GetValue helpers let
 * callers pass a property that was never set. GetValueAsStringCollection builds on the untyped
 * evaluation to return a list, either as produced or by splitting its text. ToString shows the
 * wrapped provider in braces for logging.
 */
using System;
using System.Collections.Generic;
using System.Text;

using BrineRia.SharePointExtensions.Provisioning.Actions;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Parameters;
using BrineRia.SharePointExtensions.Provisioning.Values;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

using s = System;

namespace BrineRia.SharePointExtensions.Provisioning.Engine
{
    #region SetupProperty

    // @<summary>@Represents a value provider
    public sealed class SetupProperty
    {
        // @<summary>@Gets the value provider
        private IValue value;

        internal SetupProperty(IValue value)
        {
            this.value = value;
        }


        // @<summary>@Evaluate the value
        // @<param name="context">The context to evaluate the value</param>
        public object GetValue(SetupContext context, object oldValue)
        {
            return this.value.GetValue(context, oldValue);
        }

        // @<summary>@Evaluate and convert the value
        // @<param name="context">The context to evaluate the value</param>
        public T GetValue<T>(SetupContext context)
        {
            return this.GetValue<T>(context, default(T));
        }

        // @<summary>@Evaluate and convert the value
        // @<param name="context">The context to evaluate the value</param>
        // @<param name="oldValue">Previous value</param>
        public T GetValue<T>(SetupContext context, T oldValue)
        {
            T val;

            val = default(T);

            // Conversion is tried in a fixed order: exact type, enum by name, Guid from text,
            // IConvertible through Convert.ChangeType, and finally the value's text through
            // Convert.ChangeType. If the provider returns null, no branch matches and default(T)
            // is returned, so for T=int the result is 0.
            object valObject = this.value.GetValue(context, oldValue);
            // gestione null
            if (valObject is T)
            {
                val = (T)valObject;
            }
            else if (typeof(T).IsEnum && valObject != null)
            {
                // Enum names are matched case-insensitively, so a value "warn" becomes the member
                // Warn. This branch must come before the IConvertible one, because
                // Convert.ChangeType cannot produce an enum type from a string.
                val = (T)s.Enum.Parse(typeof(T), valObject.ToString(), true);
            }
            else if (typeof(T) == typeof(Guid) && valObject != null)
            {
                // Guid needs its own branch because Convert.ChangeType does not convert strings to
                // Guid. A text that is not a valid Guid makes the Guid constructor throw a
                // FormatException to the caller.
                object x = new Guid(valObject.ToString());
                val = (T)x;
            }
            else if (valObject is IConvertible)
            {
                // For example, a string "5" with T=int goes through here and becomes 5. A text
                // that cannot be converted throws a FormatException or InvalidCastException out of
                // this method.
                val = (T)s.Convert.ChangeType(valObject, typeof(T));
            }
            else if (valObject != null)
            {
                // Reached only for a non-null value that is not IConvertible, so the conversion
                // works on its text instead.
                val = (T)s.Convert.ChangeType(valObject.ToString(), typeof(T));
            }
            return val;
        }


        // @<summary>@Evaluate the SetupProperty, null safe
        public static object GetValue(SetupProperty prop, SetupContext ctx)
        {
            if (prop == null)
            {
                return null;
            }

            return prop.GetValue(ctx, null);
        }

        // @<summary>@Evaluate the SetupProperty, null safe
        public static T GetValue<T>(SetupProperty prop, SetupContext ctx)
        {
            if (prop == null)
            {
                return default(T);
            }

            return prop.GetValue<T>(ctx);
        }

        // @<summary>@Evaluate the SetupProperty, null safe
        public static T GetValue<T>(SetupProperty prop, SetupContext ctx, T oldValue)
        {
            // A missing property yields default(T), not oldValue.
            if (prop == null)
            {
                return default(T);
            }

            return prop.GetValue<T>(ctx, oldValue);
        }

        public static IList<string> GetValueAsStringCollection(SetupProperty prop, SetupContext ctx)
        {
            return GetValueAsStringCollection(prop, ctx, true);
        }

        /// <summary>
        /// A null property or a null evaluation both return null. When split is false, the whole
        /// text is wrapped as a single-item list.
        /// </summary>
        public static IList<string> GetValueAsStringCollection(SetupProperty prop, SetupContext ctx, bool split)
        {
            if (prop == null)
            {
                return null;
            }

            object o = prop.GetValue(ctx, null);
            if (o == null)
            {
                return null;
            }

            if (o is IList<string>)
            {
                // A value that is already a list of strings is returned as the same instance, not
                // a copy.
                return (IList<string>)o;
            }

            if (split)
            {
                // The parsing of the text is left entirely to CommonUtility.SplitParameterList.
                return CommonUtility.SplitParameterList(o.ToString());
            }
            else
            {
                return new List<string>(new string[] { o.ToString() });
            }
        }

        internal static SetupProperty Create(IValue val)
        {
            if (val == null)
            {
                return null;
            }

            return new SetupProperty(val);
        }

        /// <summary>
        /// Strings are matched against four prefixes, which are stripped before the provider is
        /// built. For example, "$SetupParameter:SiteTitle" becomes ParameterValue("SiteTitle"), and
        /// any other string becomes a StringValue holding the literal text.
        /// </summary>
        internal static SetupProperty Create(object val)
        {
            if (val == null)
            {
                return null;
            }

            IValue v = null;
            if (val is IValue)
            {
                v = (IValue)val;
            }
            else if (val is string)
            {
                if (((string)val).StartsWith("$SetupResources:"))
                {
                    v = new ScriptResourceValue(((string)val).Substring("$SetupResources:".Length));
                }
                else if (((string)val).StartsWith("$SPResources:"))
                {
                    v = new SharePointResourceValue(((string)val).Substring("$SPResources:".Length));
                }
                else if (((string)val).StartsWith("$SetupContext:"))
                {
                    v = new ContextValue(((string)val).Substring("$SetupContext:".Length));
                }
                else if (((string)val).StartsWith("$SetupParameter:"))
                {
                    v = new ParameterValue(((string)val).Substring("$SetupParameter:".Length));
                }
                else
                {
                    v = new StringValue((string)val);
                }
            }
            else if (val is int)
            {
                v = new IntegerValue((int)val);
            }
            else if (val is bool)
            {
                v = new BooleanValue((bool)val);
            }

            // A value of any other type, such as a double, leaves v null. The property is still
            // created, and its ToString then shows "{*NOTSET*}".
            return new SetupProperty(v);
        }

        private static T ConvertValue<T>(object val)
        {
            T valTyped;

            valTyped = default(T);
            if (val is T)
            {
                valTyped = (T)val;
            }
            else if (typeof(bool) == typeof(T))
            {
            }
            else
            {
                if (val is IConvertible)
                {
                    valTyped = (T)s.Convert.ChangeType(val, typeof(T));
                }
                else if (val != null)
                {
                    valTyped = (T)s.Convert.ChangeType(val.ToString(), typeof(T));
                }
            }
            return valTyped;
        }
        public override string ToString()
        {
            if (this.value == null)
            {
                return "{*NOTSET*}";
            }

            StringBuilder result = new StringBuilder();
            result.Append("{");
            result.Append(this.value);
            result.Append("}");

            return result.ToString();
        }
    }

    #endregion
}
