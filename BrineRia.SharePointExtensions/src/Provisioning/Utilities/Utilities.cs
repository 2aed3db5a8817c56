using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;

using System.Xml;
using System.IO;
using System.Text.RegularExpressions;

using BrineRia.Common.Utils;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Values;

namespace BrineRia.SharePointExtensions.Provisioning.Utilities
{


    /// <summary>
    /// Common extensions.
    /// </summary>
    internal static class CommonUtility
    {
        /// <summary>
        /// The list of separators used for splitting <c>string</c> values into multiple values.
        /// </summary>
        internal static readonly char[] ListSeparators = new char[] { ',', ';' };

        /// <summary>
        /// Returns a value for a SharePoint field.
        /// </summary>
        /// <param name="ctx">The setup context</param>
        /// <param name="field">The SharePoint field</param>
        /// <param name="val">The value</param>
        /// <returns>Returns the value evaluated by SharePoint field and given value.</returns>
        internal static object GetValueForField(SetupContext ctx, SPField field, object val)
        {
            // Only date, boolean and number fields are converted; every other type is passed as
            // string, and null stays null.
            switch (field.Type)
            {
                case SPFieldType.DateTime:
                    return GetValue<DateTime>(ctx, val);

                case SPFieldType.Boolean:
                    return GetValue<bool>(ctx, val);

                case SPFieldType.Number:
                    return GetValue<double>(ctx, val);
            }

            return GetValue<string>(ctx, val);
        }


        /// <summary>
        /// Ignore type and get value of an object.
        /// </summary>
        /// <param name="ctx">The setup context</param>
        /// <param name="val">The object</param>
        /// <returns>Returns the (evaluated) value of the object or a null reference, if <c>val</c> is a null reference.</returns>
        internal static object GetValue(SetupContext ctx, object val)
        {
            if (val == null)
                return null;

            // SetupProperty is checked before IValue, so it always goes to ctx.Eval.
            if (val is SetupProperty)
            {
                return ctx.Eval((SetupProperty)val);
            }

            if (val is IValue)
            {
                return ((IValue)val).GetValue(ctx, null);
            }

            return val;
        }

        /// <summary>
        /// Evaluate a value property and return the result.
        /// </summary>
        /// <typeparam name="T">Expected type of returned value.</typeparam>
        /// <param name="val">A IValue instance</param>
        /// <param name="ctx">The current setup context.</param>
        /// <returns>Returns the final value.</returns>
        internal static T GetValue<T>(SetupContext ctx, object val)
        {
            // Null gives default(T): 0, false or DateTime.MinValue for value types.
            if (val == null)
                return default(T);

            if (val is SetupProperty)
            {
                return ctx.Eval<T>((SetupProperty)val);
            }

            if (val is IValue)
            {
                return ConvertValue<T>(((IValue)val).GetValue(ctx, null));
            }

            return ConvertValue<T>(val);
        }


        /// <summary>
        /// Convert.ChangeType uses the current culture, so "1,5" to double depends on it. A null
        /// value gives default(T), for example 0 for int.
        /// </summary>
        internal static T ConvertValue<T>(object val)
        {
            if (val is T)
                return (T)val;

            if (val is IConvertible)
            {
                return (T)Convert.ChangeType(val, typeof(T));
            }

            if (val != null)
                return (T)Convert.ChangeType(val.ToString(), typeof(T));

            return default(T);
        }

        internal static Type TryGetType(string typeName)
        {
            return TryGetType(typeName, null);
        }

        /// <summary>
        /// assemblyHint is appended directly, so it must start with the comma, as in ",
        /// MyAssembly". Any exception from the lookup gives null.
        /// </summary>
        internal static Type TryGetType(string typeName, string assemblyHint)
        {
            Type type = null;
            try
            {
                if (string.IsNullOrEmpty(assemblyHint))
                    type = Type.GetType(typeName, false);
                else
                    type = Type.GetType(typeName + assemblyHint, false);
            }
            catch (Exception)
            {
            }
            return type;
        }

        internal static bool TryParseGuid(string str, out Guid guid)
        {
            if (string.IsNullOrEmpty(str))
            {
                guid = Guid.Empty;
                return false;
            }

            return Guid.TryParse(str, out guid);
        }

        /// <summary>
        /// Update a given object with a single property name.
        /// </summary>
        /// <param name="ctx">The setup context to evaluate the contexts value</param>
        /// <param name="instance">The object's instance to be updated</param>
        /// <param name="props">The properties to update</param>
        /// <returns>Returns <c>true</c> if any property was changed otherwise <c>false</c>.</returns>
        internal static bool UpdateObjectProperties(SetupContext ctx, object instance, IDictionary<string, object> props)
        {
            // Keys are matched to properties ignoring case; unknown keys are skipped. Every entry
            // is tried, and true means at least one property changed.
            if (props == null || props.Count == 0)
                return false;

            bool changed = false;
            Type type = instance.GetType();
            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(type);

            PropertyDescriptor descr;
            foreach (KeyValuePair<string, object> prop in props)
            {
                descr = properties.Find(prop.Key, true);
                if (descr != null && UpdateObjectProperty(ctx, instance, descr, prop.Value))
                    changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Update a given object with a single property name.
        /// </summary>
        /// <param name="ctx">The setup context to evaluate the contexts value</param>
        /// <param name="instance">The object's instance to be updated</param>
        /// <param name="propName">The property to change</param>
        /// <param name="propValue">The property's value</param>
        /// <returns>Returns <c>true</c> if the property was changed otherwise <c>false</c>.</returns>
        internal static bool UpdateObjectProperty(SetupContext ctx, object instance, string propName, object propValue)
        {
            Type type = instance.GetType();
            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(type);
            PropertyDescriptor propertyDesc = properties.Find(propName, true);

            if (propertyDesc == null)
                return false;

            return UpdateObjectProperty(ctx, instance, propertyDesc, propValue);
        }

        /// <summary>
        /// Order: evaluate, unwrap Nullable&lt;T&gt;, parse enum names ignoring case or Guid text,
        /// then Convert.ChangeType for IConvertible values. The property is written only when the
        /// result differs by Equals. An exception other than the inner InvalidCastException,
        /// including one from the setter, is logged as a warning and gives false.
        /// </summary>
        private static bool UpdateObjectProperty(SetupContext ctx, object instance, PropertyDescriptor property, object propValue)
        {
            Type type = instance.GetType();
            object actualValue = GetValue<object>(ctx, propValue);

            bool changed = false;

            try
            {

                Type pType = property.PropertyType;
                if (pType.IsGenericType && pType.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    pType = Nullable.GetUnderlyingType(pType);
                }

                if (!pType.IsInstanceOfType(actualValue))
                {
                    if (pType.IsEnum)
                    {
                        if (actualValue != null)
                            actualValue = Enum.Parse(pType, actualValue.ToString(), true);
                    }

                    else if (pType == typeof(Guid))
                    {
                        // A null value for a Guid property throws here and ends in the warning
                        // below.
                        actualValue = new Guid(actualValue.ToString());
                    }
                }


                if (actualValue is IConvertible)
                {
                    try
                    {
                        // Converts with the current culture, for example "3" becomes 3 for an int
                        // property. An InvalidCastException keeps the value as parsed above.
                        actualValue = Convert.ChangeType(actualValue, pType);
                    }
                    catch (InvalidCastException)
                    {
                    }
                }


                object currValue = property.GetValue(instance);

                if (!object.Equals(currValue, actualValue))
                {
                    if (ctx.Log.IsDebugEnabled)
                    {
                        ctx.Log.Debug(string.Format("Change property '{0}' in {1} from '{3}' to '{2}'.", property.Name, instance, actualValue, currValue));
                    }

                    property.SetValue(instance, actualValue);
                    changed = true;
                }
            }
            catch (Exception)
            {
                if (ctx.Log.IsWarnEnabled)
                {
                    ctx.Log.Warn(string.Format("Failed to set property '{0}' in {1} = '{2}'.", property.Name, instance, actualValue));
                }
            }
            return changed;
        }

        /// <summary>
        /// Convert a value to a list of <c>string</c> values.
        /// </summary>
        /// <param name="val">The value to convert</param>
        /// <returns>Returns the list of strings or <c>null</c>.</returns>
        internal static IList<string> ConvertToStringList(object val)
        {
            if (val == null)
                return null;

            if (val is IList<string>)
                return (IList<string>)val;

            // A string[] is an IList<string> and is returned as is. Other values are split without
            // trimming: "a; b" gives "a" and " b". An empty string gives null.
            return SplitParameterList(val.ToString());
        }

        internal static string[] SplitParameterList(string parameter)
        {
            if (string.IsNullOrEmpty(parameter))
                return null;

            return parameter.Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries);
        }

        internal static bool StringsContains(string[] array, string match)
        {
            return StringsContains(array, match, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool StringsContains(string[] array, string match, StringComparison comparsionType)
        {
            if (array == null || array.Length <= 0)
                return false;

            for (int i = 0; i < array.Length; i++)
            {
                if (string.Equals(array[i], match, comparsionType))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Empty input matches only an empty or null pattern. A regex is not anchored, so "web"
        /// matches "myweb1"; Singleline lets "." match line breaks.
        /// </summary>
        internal static bool StringMatches(string input, string pattern, bool useRegex, bool ignoreCase)
        {
            if (string.IsNullOrEmpty(input))
                return string.IsNullOrEmpty(pattern);

            if (useRegex)
            {
                return Regex.IsMatch(input, pattern, ignoreCase ? RegexOptions.Singleline | RegexOptions.IgnoreCase : RegexOptions.Singleline);
            }

            return string.Equals(input, pattern, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        /// <summary>
        /// Split a full type name to type and assembly name.
        /// </summary>
        /// <remarks>
        /// A type is in form <c>[type],[assembly]</c>.
        /// </remarks>
        /// <param name="fullName">The full name of the type</param>
        /// <param name="assemblyName">The resulting assembly</param>
        /// <param name="typeName">The resulting type</param>
        /// <returns>Return <c>true</c> or <c>false</c>.</returns>
        internal static bool SplitTypeName(string fullName, out string assemblyName, out string typeName)
        {
            // Always returns true. Splits at the first comma: "Ns.Type, Asm, Version=1.0" gives
            // "Ns.Type" and "Asm, Version=1.0". A trailing comma leaves the assembly null.
            if (string.IsNullOrEmpty(fullName))
            {
                assemblyName = null;
                typeName = null;
                return true;
            }

            int p = fullName.IndexOf(",");
            if (p < 0)
            {
                typeName = fullName.Trim();
                assemblyName = null;
            }
            else
            {
                typeName = fullName.Substring(0, p).Trim();
                if (p < fullName.Length - 1)
                {
                    assemblyName = fullName.Substring(p + 1).Trim();
                }
                else
                {
                    assemblyName = null;
                }
            }

            return true;
        }


        /// <summary>
        /// Return a type for a given scope name.
        /// </summary>
        /// <param name="scope">The scope name as string.</param>
        /// <returns>Returns a <c>System.Type</c> instance or <c>null</c></returns>
        internal static Type GetTypeForScope(string scope)
        {
            // Known scope names are matched ignoring case. Any other text is taken as a type name
            // and gives null when no such type is found.
            if (string.IsNullOrEmpty(scope))
                return null;

            Type type = null;
            switch (scope.ToUpperInvariant())
            {
                case "SITE":
                    type = typeof(SPSite);
                    break; ;
                case "WEB":
                    type = typeof(SPWeb);
                    break; ;
                case "LIST":
                    type = typeof(SPList);
                    break; ;
                case "ITEM":
                    type = typeof(SPListItem);
                    break; ;
                case "FOLDER":
                    type = typeof(SPFolder);
                    break; ;
                case "FILE":
                    type = typeof(SPFile);
                    break; ;
                case "CONTENTTYPE":
                    type = typeof(SPContentType);
                    break; ;
                case "FIELD":
                    type = typeof(SPField);
                    break; ;
                case "WEBPART":
                    type = typeof(System.Web.UI.WebControls.WebParts.WebPart);
                    break; ;
                case "WORKFLOW":
                    type = typeof(Microsoft.SharePoint.Workflow.SPWorkflowAssociation);
                    break;
                default:
                    type = Type.GetType(scope, false);
                    break;
            }

            return type;
        }

        /// <summary>
        /// Return a feature id to its string representation with upper case.
        /// </summary>
        /// <param name="featureId">The feature id.</param>
        /// <returns>Returns the guid representation to string <c>D</c> with upper case chars.</returns>
        internal static string FormatFeatureId(Guid featureId)
        {
            return featureId.ToString("D").ToUpper(); ;
        }


        internal static Encoding GetEncoding(string encoding)
        {
            return GetEncoding(encoding, Encoding.UTF8);
        }


        internal static Encoding GetEncoding(string encoding, string defaultEncoding)
        {
            // An empty default encoding name falls back to UTF-8. An unknown name throws
            // ArgumentException from Encoding.GetEncoding.
            return GetEncoding(encoding, GetEncoding(defaultEncoding, Encoding.UTF8));
        }

        internal static Encoding GetEncoding(string encoding, Encoding defaultEncoding)
        {
            if (string.IsNullOrEmpty(encoding))
                return defaultEncoding;

            return Encoding.GetEncoding(encoding);
        }


        /// <summary>
        /// Determines whether the specified object is null or an empty string value.
        /// </summary>
        /// <param name="obj">The object to test.</param>
        /// <returns>Returns <c>true</c> if <c>val</c> is <c>null</c> or value ist <c>string.Empty</c></returns>
        internal static bool IsNullOrEmpty(object obj)
        {
            if (obj == null)
                return true;

            // Only null and "" count. Whitespace such as " " and non-string objects give false.
            return obj is string && ((string)obj).Length == 0;
        }

        internal static bool CompareStringList(IList<string> list1, IList<string> list2)
        {
            return CompareStringList(list1, list2, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Null and empty lists compare equal because both count as length 0. Order matters; case
        /// is ignored by default.
        /// </summary>
        internal static bool CompareStringList(IList<string> list1, IList<string> list2, StringComparison comparison)
        {
            int len1 = list1 != null ? list1.Count : 0;
            int len2 = list2 != null ? list2.Count : 0;

            if (len1 != len2)
                return false;

            for (int i = 0; i < len1; i++)
            {
                if (!string.Equals(list1[i], list2[i], comparison))
                    return false;
            }

            return true;
        }


        internal static bool CompareStringList(System.Collections.Specialized.StringCollection list1, IList<string> list2)
        {
            return CompareStringList(list1, list2, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool CompareStringList(System.Collections.Specialized.StringCollection list1, IList<string> list2, StringComparison comparison)
        {
            int len1 = list1 != null ? list1.Count : 0;
            int len2 = list2 != null ? list2.Count : 0;

            if (len1 != len2)
                return false;

            for (int i = 0; i < len1; i++)
            {
                if (!string.Equals(list1[i], list2[i], comparison))
                    return false;
            }

            return true;
        }


        internal static void LoadXmlString(XmlDocument xmldoc, string strXml)
        {
            if (xmldoc == null)
                throw new ArgumentNullException("xmldoc");

            using (StringReader sr = new StringReader(strXml))
            {
                using (XmlTextReader rd = new XmlTextReader(sr))
                {
                    // A document with a DTD throws XmlException instead of being processed.
                    rd.DtdProcessing = DtdProcessing.Prohibit;
                    xmldoc.Load(rd);
                }
            }
        }


        /// <summary>
        /// Compares the canonical form, so attribute order and quote style do not matter: &lt;a
        /// y="1" x='2'/&gt; equals &lt;a x="2" y="1"&gt;&lt;/a&gt;. Whitespace in content still
        /// counts.
        /// </summary>
        internal static bool CompareXmlNodes(XmlDocument doc1, XmlDocument doc2)
        {
            var c14n1 = new System.Security.Cryptography.Xml.XmlDsigC14NTransform();
            c14n1.LoadInput(doc1);
            var bytes1 = IOUtility.ReadAsByte((Stream)c14n1.GetOutput(typeof(Stream)));

            var c14n2 = new System.Security.Cryptography.Xml.XmlDsigC14NTransform();
            c14n2.LoadInput(doc2);
            var bytes2 = IOUtility.ReadAsByte((Stream)c14n2.GetOutput(typeof(Stream)));

            return AreByteArraysEquals(bytes1, bytes2);
        }

        /// <summary>
        /// Both arrays must be non-null.
        /// </summary>
        private static bool AreByteArraysEquals(byte[] a1, byte[] b1)
        {
            if (a1.Length != b1.Length)
                return false;

            for (int i = 0; i < a1.Length; i++)
            {
                if (a1[i] != b1[i])
                    return false;
            }
            return true;
        }


        /// <summary>
        /// The caller owns the returned reader and must dispose it.
        /// </summary>
        internal static XmlReader CreateXmlReader(string strXml)
        {
            var sr = new StringReader(strXml);
            
            return new XmlTextReader(sr)
            {
                DtdProcessing = DtdProcessing.Prohibit
            };
        }


        /// <summary>
        /// Check if current user is a farm administrator.
        /// </summary>
        /// <param name="ctx">The setup context.</param>
        /// <returns>Returns <c>true</c> if current user is a farm administrator, or executing an administration action by using option<c>Options.AllowElevated</c>.</returns>
        internal static bool AreSecurityFeaturesEnabled(SetupContext ctx)
        {
            // Farm administrators always pass. Others need an AllowElevated condition that is set
            // and passes; each refusal logs a warning.
            if (!SPFarm.Local.CurrentUserIsAdministrator())
            {
                if (ctx.Options == null || ctx.Options.AllowElevated == null)
                {
                    ctx.Log.Warn("Executing security relevant actions are not enabled. ");
                    return false;
                }

                if (!Conditions.ConditionUtility.Check(ctx.Options.AllowElevated, ctx, false))
                {
                    var msg = Conditions.ConditionUtility.GetMessage(ctx.Options.AllowElevated, ctx);
                    ctx.Log.Warn("Executing security relevant actions not allowed. " + msg);
                    return false;
                }
            }

            return true;
        }



    }
}
