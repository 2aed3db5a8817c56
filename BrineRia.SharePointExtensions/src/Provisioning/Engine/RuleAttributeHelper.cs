/*
 * Binds setup parameters to an object's properties and writes them back out as text. SetProperties
 * walks the writable, browsable properties found by TypeDescriptor and hands each to SetProperty,
 * which resolves the key, converts the value and assigns it, removing matched entries from the
 * caller's dictionary. For an IDynamicProperties instance, the entries that remain are then passed
 * to SetValue. WriteProperties renders the same properties as space-separated name=value pairs,
 * and GetActionName gives a type's registered setup name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BrineRia.Common.Logging;
using System.Reflection;
using System.ComponentModel;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Conditions;

namespace BrineRia.SharePointExtensions.Provisioning.Engine {
	/// <summary>
	/// Classe per la gestione dei criteri di parametrizzazione in setup.
	/// </summary>
	internal sealed class RuleAttributeHelper {
        private static ILog s_log = LogFactory.GetLogger(typeof(RuleAttributeHelper));
        
        /// <summary>
		/// Imposta i parametri secondo le caratteristiche delle proprietà.
		/// </summary>
		/// <param name="instance">Istanza da configurare.</param>
		/// <remarks>Questa funzionalità ha i seguenti limiti:<list>
		/// <item>Imposta i parametri da configurazione solo sulla base del loro nome;</item>
        /// </list></remarks>
		public static void SetProperties(Object instance, IDictionary<string, object> propValues ) {
			Assert.NotNull(instance, "No instance to set properties");
			PropertyDescriptorCollection props = TypeDescriptor.GetProperties(instance);
            // The default property may also be fed from the entry with an empty key, so
            // SetProperty is told whether each property is the default one.
            PropertyDescriptor defProperty = TypeDescriptor.GetDefaultProperty(instance);
			bool dynamic = (instance is IDynamicProperties);
			foreach (PropertyDescriptor p in props) {
				if (!p.IsReadOnly && p.IsBrowsable) {
					// dynamic doubles as removeEntry: for a dynamic instance, an empty-key entry
					// used by the default property is removed, so SetValue never receives it.
					SetProperty(instance, p, propValues, defProperty != null && p.Name == defProperty.Name, dynamic);
				}
			}
			// Aggiunta parametri
			if (dynamic) {
				if (propValues.Count > 0) {
					IDynamicProperties dynInstance = (IDynamicProperties) instance;
					foreach (KeyValuePair<string, object> kvp in propValues) {
						dynInstance.SetValue(kvp.Key, kvp.Value);
					}
				}
			}
		}

        /// <summary>
        /// Imposta il parametro secondo le caratteristiche e gli attributi della proprietà
        /// passata.
        /// </summary>
        private static void SetProperty(object instance, PropertyDescriptor property, IDictionary<string, object> propValues, bool isDefault, bool removeEntry) {
            string propName = property.DisplayName;
            bool isRequired = false;
            // The key is the SetupPropertyAttribute name when one is given, else the display name;
            // only the first such attribute is read.
            foreach (Attribute a in property.Attributes) {
                if (a is SetupPropertyAttribute) {
                    SetupPropertyAttribute attribute = (SetupPropertyAttribute)a;
                    if (attribute.Name != null) {
                        propName = attribute.Name;
                    }
                    isRequired = attribute.IsRequired;
                    break;
                }
            }
            object value = null;
            bool containsKey = false;
            if (propValues != null) {
                containsKey = propValues.TryGetValue(propName, out value);
                if (containsKey) {
                    // A matched entry is removed whatever the instance kind, so the caller's
                    // dictionary shrinks as properties are bound.
                    propValues.Remove(propName);
                } else if (!containsKey) {
                    if (isDefault) {
                        containsKey = propValues.TryGetValue(string.Empty, out value);
                        if (removeEntry) {
                            if (containsKey) {
                                propValues.Remove(string.Empty);
                            }
                        }
                    }
                }
            }
            if (containsKey) {
                try {
                    // SetupProperty and ICondition targets are built by their own factories; other
                    // types are converted here. Example: the string "42" for an int? property is
                    // unwrapped to int, is not an int instance, and Convert.ChangeType yields 42.
                    Type t = property.PropertyType;
                    if (t == typeof(SetupProperty)) {
                        value = SetupProperty.Create(value);
                    } else if (typeof(ICondition).IsAssignableFrom(t)) {
                        value = ConditionUtility.Create(value);
                    } else {
                        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>)) {
                            t = Nullable.GetUnderlyingType(t);
                        }
                        if (!t.IsInstanceOfType(value)) {
                            if (t.IsEnum) {
                                if (value != null) {
                                    // Enum names match case-insensitively.
                                    value = Enum.Parse(t, value.ToString(), true);
                                }
                            } else if (t == typeof(Guid)) {
                                value = new Guid(value.ToString());
                            }
                        }
                        if (value is IConvertible) {
                            try {
                                // An InvalidCastException leaves the value unconverted, and
                                // SetValue tries it as is.
                                value = Convert.ChangeType(value, t);
                            } catch (InvalidCastException) {
                            }
                        }
                    }
                    property.SetValue(instance, value);
                } catch (Exception) {
                    if (s_log.IsWarnEnabled) {
                        s_log.WarnFormat("Failed to set property '{0}' in {1} = '{2}'.", propName, instance, value);
                    }
                }
            } else if (isRequired) {
                // This throw is outside the try block, so a missing required parameter stops the
                // binding instead of being logged.
                throw new SetupConfigurationException(string.Format("Missing required parameter '{1}' for '{0}'.", instance, propName));
            }
        }

		internal static void WriteProperties(TextWriter writer, object instance) {
			Assert.NotNull(instance, "No instance to write properties");
			PropertyDescriptorCollection props = TypeDescriptor.GetProperties(instance);
			foreach (PropertyDescriptor p in props) {
				if (!p.IsReadOnly && p.IsBrowsable) {
					WriteProperty(writer, instance, p);
					// A separator follows every property, even one that WriteProperty writes
					// nothing for; the running-instances condition with defaults yields Min=0 and
					// Max=0, each followed by a space.
					writer.Write(" ");
				}
			}
		}

		private static void WriteProperty(TextWriter writer, object instance, PropertyDescriptor property) {
			string propName = property.DisplayName;
			bool isRequired = false;
            foreach (Attribute a in property.Attributes) {
                if (a is SetupPropertyAttribute) {
                    SetupPropertyAttribute attribute = (SetupPropertyAttribute)a;
                    if (attribute.Name != null) {
                        propName = attribute.Name;
                    }
                    isRequired = attribute.IsRequired;
                    break;
                }
            }
			object value = property.GetValue(instance);
			if (value != null) {
				writer.Write(propName);
				writer.Write("=");
				writer.Write(value);
			} else if (isRequired) {
				writer.Write(propName);
				writer.Write("!");
			}
		}

		internal static string GetActionName(Type type) {
            // Only attributes declared directly on the type are read. The first one's Name is
            // returned, and a type without one falls back to its CLR name.
            BaseSetupAttribute[] attributes = ((BaseSetupAttribute[])Attribute.GetCustomAttributes(type, typeof(BaseSetupAttribute), false));
			if (attributes.Length > 0) {
				BaseSetupAttribute setupAttribute = attributes[0];
				return setupAttribute.Name;
			}
			return type.Name;
		}
	}
}
