/*
 * Walks a property path left to right, replacing the current object with the value of each
 * segment. GetValue splits the path into dotted names, which go to GetMemberValue, and bracketed
 * keys, which Unquote strips and which go to GetIndexedValue. Both of these can fall back to
 * indexers that FindIndexer locates by reflection. Nothing is kept between calls, and a null at
 * any step ends the walk with null.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace BrineRia.Common.Expressions
{
    /// <summary>
    /// Evaluates property paths such as <c>Web.Title</c>, <c>Properties[key]</c> or <c>Items[0].Name</c> against an object.
    /// </summary>
    /// <remarks>
    /// A name is looked up, in this order, as a value of an <see cref="ICustomPropertyEvaluator"/>, a key of an
    /// <see cref="IDictionary"/>, a property (any case) and the argument of a string indexer.
    /// A missing dictionary key and a null on the way give null; an unknown name throws <see cref="ArgumentException"/>.
    /// </remarks>
    public static class PathExpressionEvaluator
    {
        private static readonly char[] s_separators = new char[] { '.', '[' };

        /// <summary>
        /// The value of <paramref name="path"/> evaluated against <paramref name="instance"/>.
        /// </summary>
        public static object GetValue(object instance, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Empty property path.", "path");
            }
            object current = instance;
            int pos = 0;
            // Trace for Items[0].Name: the name Items runs up to the bracket, then key 0 runs up
            // to the closing bracket, then the dot is skipped and Name runs to the end.
            while (pos < path.Length && current != null)
            {
                if (path[pos] == '[')
                {
                    int end = path.IndexOf(']', pos);
                    if (end < 0)
                    {
                        throw new ArgumentException(string.Format("Missing ']' in '{0}'.", path), "path");
                    }
                    // The key is trimmed before it is unquoted, so spaces inside quotes stay.
                    current = GetIndexedValue(current, Unquote(path.Substring(pos + 1, end - pos - 1).Trim()));
                    pos = end + 1;
                }
                else
                {
                    if (path[pos] == '.')
                    {
                        pos++;
                    }
                    int end = path.IndexOfAny(s_separators, pos);
                    if (end < 0)
                    {
                        end = path.Length;
                    }
                    current = GetMemberValue(current, path.Substring(pos, end - pos).Trim());
                    pos = end;
                }
            }
            return current;
        }

        private static object GetMemberValue(object instance, string name)
        {
            // The custom evaluator is asked first, so its values hide dictionary keys and
            // properties of the same name.
            ICustomPropertyEvaluator custom = instance as ICustomPropertyEvaluator;
            if (custom != null && custom.HasValue(name))
            {
                return custom.GetValue(name);
            }
            IDictionary dictionary = instance as IDictionary;
            if (dictionary != null && dictionary.Contains(name))
            {
                return dictionary[name];
            }
            // Find with ignoreCase true matches a property whatever its case.
            PropertyDescriptor descriptor = TypeDescriptor.GetProperties(instance).Find(name, true);
            if (descriptor != null)
            {
                return descriptor.GetValue(instance);
            }
            // A string indexer is tried only when the object is not a dictionary; for a
            // dictionary, an absent key gives null below instead of an exception.
            PropertyInfo indexer = dictionary == null ? FindIndexer(instance.GetType(), typeof(string)) : null;
            if (indexer != null)
            {
                return indexer.GetValue(instance, new object[] { name });
            }
            if (dictionary != null)
            {
                return null;
            }
            throw new ArgumentException(string.Format("{0} has no property '{1}'.", instance.GetType().FullName, name), "name");
        }

        private static object GetIndexedValue(object instance, string key)
        {
            IDictionary dictionary = instance as IDictionary;
            if (dictionary != null)
            {
                // A dictionary gets the key as a string, even when it looks numeric, and returns
                // whatever its indexer returns.
                return dictionary[key];
            }
            int index;
            // Parsed with the invariant culture, so "-1" also counts as a number; index is used
            // only when isNumber is true.
            bool isNumber = int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out index);
            IList list = instance as IList;
            if (list != null && isNumber)
            {
                return list[index];
            }
            // For a non-list, a string indexer wins over an int indexer, so on a type with both,
            // [0] is passed as the string "0".
            PropertyInfo indexer = FindIndexer(instance.GetType(), typeof(string));
            if (indexer != null)
            {
                return indexer.GetValue(instance, new object[] { key });
            }
            indexer = isNumber ? FindIndexer(instance.GetType(), typeof(int)) : null;
            if (indexer != null)
            {
                return indexer.GetValue(instance, new object[] { index });
            }
            // As a last resort the custom evaluator is asked without HasValue, so its GetValue
            // decides what an unknown key gives.
            ICustomPropertyEvaluator custom = instance as ICustomPropertyEvaluator;
            if (custom != null)
            {
                return custom.GetValue(key);
            }
            throw new ArgumentException(string.Format("{0} has no indexer for '{1}'.", instance.GetType().FullName, key), "key");
        }

        private static PropertyInfo FindIndexer(Type type, Type parameterType)
        {
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                ParameterInfo[] parameters = property.GetIndexParameters();
                // Only a readable indexer with exactly one parameter of exactly this type matches;
                // the first one in reflection order is returned.
                if (parameters.Length == 1 && parameters[0].ParameterType == parameterType && property.CanRead)
                {
                    return property;
                }
            }
            return null;
        }

        private static string Unquote(string key)
        {
            // Strips one matching pair of single or double quotes, so 'a b' gives a b; ends that
            // don't match are kept.
            if (key.Length >= 2 && (key[0] == '"' || key[0] == '\'') && key[key.Length - 1] == key[0])
            {
                return key.Substring(1, key.Length - 2);
            }
            return key;
        }
    }
}
