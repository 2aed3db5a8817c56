/*
 * Turns an XML setup definition into a SetupDefinition graph of actions, conditions, parameters
 * and dynamic values. Read loads the document, splices in every Include file, and then
 * LoadDefinition walks the Setup root in a fixed order. Extensions come first so their assemblies
 * are known before any rule is created; global values, conditions and actions follow, then the
 * definition's prerequisites, parameters and actions. Each rule element's local name picks a class
 * through InstantiateClass, and SetProperties maps the element's attributes and children onto it.
 * Elements with an id are registered, so a later ref attribute returns that same instance; the
 * child's namespace prefix (a, c, p, v, def) decides how it is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

using Microsoft.SharePoint;

using BrineRia.Common.Logging;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Actions;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Parameters;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using BrineRia.SharePointExtensions.Provisioning.Values;

namespace BrineRia.SharePointExtensions.Provisioning.Engine
{
    internal sealed class XmlRuleLoader : RuleLoader
    {
        private const char EntryPathSeparator = '/';

        private static ILog s_log = LogFactory.GetLogger(typeof(XmlRuleLoader));

        /// <summary>
        /// These def-prefixed paths are resolved through this.NamespaceManager, so an element
        /// matches only if it sits in the namespace bound to that prefix; a Setup root in any other
        /// namespace is reported as missing.
        /// </summary>
        private static string DefinitionElementXpath = "def:Setup";
        private static string ExtensionsRootElementXpath = "def:Extensions";
        private static string ExtensionXpath = "def:Extension";
        private static string GlobalActionsElementXpath = "def:GlobalActions";
        private static string ScanActionsElementXpath = "def:Actions";
        private static string PrerequisitesElementXpath = "def:Prerequisites";
        private static string GlobalConditionsElementXpath = "def:GlobalConditions";
        private static string GlobalParametersElementXpath = "def:Parameters";
        private static string GlobalDynamicValuesElementXpath = "def:GlobalValues";

        /// <summary>
        /// The leading "//" finds Include elements at any depth of the main document, not only
        /// directly under the root.
        /// </summary>
        private static string AllIncludesElementXpath = "//def:Include";

        #region C'tor

        public XmlRuleLoader(ILog log) : base(log)
        {
        }
        internal XmlRuleLoader(SetupEnvironment options) : base(options) 
        { 
        }

        #endregion

        /// <summary>
        /// Returns only the root's name, title and version attributes, with no include expansion
        /// and no rule loading. Each property stays unset when its attribute is absent, and a
        /// document without a def:Setup root throws SetupConfigurationException.
        /// </summary>
        protected override SetupDefinitionInfo ReadInfo(XmlReader reader, string baseUri)
        {
            SetupDefinitionInfo info = new SetupDefinitionInfo();

            XmlDocument document = new XmlDocument();
            document.Load(reader);

            XmlElement rootElement = (XmlElement)document.SelectSingleNode(DefinitionElementXpath, this.NamespaceManager);
            if (rootElement == null)
            {
                Log.Error("Root element not found.");
                throw new SetupConfigurationException("Root Element not found");
            }

            if (rootElement.HasAttribute(DictionaryKeyAttrName))
            {
                info.Name = rootElement.GetAttribute(DictionaryKeyAttrName);
            }
            if (rootElement.HasAttribute("title"))
            {
                info.Title = rootElement.GetAttribute("title");
            }
            if (rootElement.HasAttribute("version"))
            {
                info.Version = rootElement.GetAttribute("version");
            }

            return info;
        }

        /// <summary>
        /// Includes must be spliced in before LoadDefinition runs, so that included rules and ids
        /// are visible to the same single pass as inline ones.
        /// </summary>
        protected override SetupDefinition Read(XmlReader reader, string baseUri)
        {
            SetupDefinition definition;

            XmlDocument document = new XmlDocument();
            definition = null;

            // Firs load all data
            // 
            document.Load(reader);

            // First parse the includes
            //
            this.ReplaceIncludes(document, baseUri);

            // Then do the work
            //
            definition = this.LoadDefinition(document, baseUri);

            return definition;
        }

        /// <summary>
        /// Treats the whole document element as one condition; no includes are expanded here. The
        /// result is null when the root is skipped by its versions attribute or names no known
        /// condition class.
        /// </summary>
        protected override ICondition ReadCondition(XmlReader reader)
        {
            ICondition condition = null;

            XmlDocument document = new XmlDocument();
            document.Load(reader);

            condition = this.LoadCondition(document.DocumentElement);

            return condition;
        }

        /// <summary>
        /// Replaces each Include element with the root element of the file its href names. A
        /// relative href is resolved against baseUri. A missing file throws FileNotFoundException,
        /// and an empty or absent href throws ArgumentNullException.
        /// </summary>
        private void ReplaceIncludes(XmlDocument xdoc, string baseUri)
        {
            XmlNodeList includeElements = xdoc.SelectNodes(AllIncludesElementXpath, this.NamespaceManager);
            // The node list is copied with ToList before any replacement, so swapping nodes in the
            // document does not disturb the enumeration. Include elements that arrive inside an
            // imported file are not in this copy and stay as they are.
            foreach (XmlElement includeElement in includeElements.Cast<XmlElement>().ToList())
            {
                string href = includeElement.GetAttribute("href");
                if (!String.IsNullOrEmpty(href))
                {
                    href = PathUtility.ResolvePath(href, baseUri);

                    // Assert
                    if (!File.Exists(href))
                    {
                        throw new FileNotFoundException(String.Format("Missing include '{0}'", href));
                    }

                    XmlDocument includeDoc = new XmlDocument();
                    includeDoc.XmlResolver = null;
                    // With DtdProcessing.Prohibit, an include file that contains a DOCTYPE makes
                    // the load throw instead of being parsed.
                    using (XmlReader includeReader = XmlReader.Create(href, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
                    {
                        includeDoc.Load(includeReader);
                    }

                    // ImportNode with deep=true copies the whole included tree into this document;
                    // that is required before the tree can be placed where the Include element
                    // was.
                    includeElement.ParentNode.ReplaceChild(
                        includeElement.OwnerDocument.ImportNode(includeDoc.DocumentElement, true),
                        includeElement);
                }
                else
                {
                    throw new ArgumentNullException(String.Format("Missing href in include"));
                }
            }
        }

        /// <summary>
        /// The order of steps matters. Extensions set up the rule finder that every
        /// InstantiateClass call relies on, and the global sections register ids that later ref
        /// attributes look up. The registry fills as elements are parsed, so a referenced id must
        /// be defined by an element read before the reference.
        /// </summary>
        private SetupDefinition LoadDefinition(XmlDocument xdoc, string baseUri)
        {
            SetupDefinition definition = null;

            XmlElement rootElement = (XmlElement)xdoc.SelectSingleNode(DefinitionElementXpath, this.NamespaceManager);
            if (rootElement == null)
            {
                Log.Error("Root element not found.");
                throw new SetupConfigurationException("Root Element not found");
            }

            XmlNode extensionRootElement = rootElement.SelectSingleNode(ExtensionsRootElementXpath, this.NamespaceManager);
            if (extensionRootElement != null)
            {
                Log.Info("Loading extensions ...");
                this.LoadExtensions((XmlElement)extensionRootElement, baseUri);
            }

            XmlNode dynamicValuesElement = rootElement.SelectSingleNode(GlobalDynamicValuesElementXpath, this.NamespaceManager);
            if (dynamicValuesElement != null)
            {
                this.LoadGlobalDynamicValues((XmlElement)dynamicValuesElement);
            }

            XmlNode conditionsElement = rootElement.SelectSingleNode(GlobalConditionsElementXpath, this.NamespaceManager);
            if (conditionsElement != null)
            {
                this.LoadGlobalConditions((XmlElement)conditionsElement);
            }

            var globalActionsElement = (XmlElement)rootElement.SelectSingleNode(GlobalActionsElementXpath, this.NamespaceManager);
            if (globalActionsElement != null)
            {
                // A null list means the global actions are parsed only so that those with an id
                // get registered; none is added to the definition directly.
                this.LoadActions(globalActionsElement, null);
            }

            //
            // The definition element is loaded at the end, as it uses references from previous XML elements.
            //
            definition = new SetupDefinition();
            if (rootElement.HasAttribute(DictionaryKeyAttrName))
            {
                definition.Name = rootElement.GetAttribute(DictionaryKeyAttrName);
            }
            if (rootElement.HasAttribute("version"))
            {
                definition.Version = rootElement.GetAttribute("version");
            }
            if (rootElement.HasAttribute("storeExecution"))
            {
                // Boolean.Parse accepts "true" or "false" in any letter case; any other text
                // throws FormatException and aborts the load.
                definition.StoreExecutionData = Boolean.Parse(rootElement.GetAttribute("storeExecution"));
            }

            XmlNode prerequisitesElement = rootElement.SelectSingleNode(PrerequisitesElementXpath, this.NamespaceManager);
            if (prerequisitesElement != null)
            {
                definition.Prerequisites = this.LoadConditions((XmlElement)prerequisitesElement);
            }

            XmlNode actionsElement = rootElement.SelectSingleNode(ScanActionsElementXpath, this.NamespaceManager);
            // The Actions section is required and is checked before parameters are read, so a
            // definition without it fails before any parameter is instantiated.
            if (actionsElement == null)
            {
                Log.Error("Actions element not found.");
                throw new SetupConfigurationException("Actions element not found");
            }

            var globalParametersElement = (XmlElement)rootElement.SelectSingleNode(GlobalParametersElementXpath, this.NamespaceManager);
            if (globalParametersElement != null)
            {
                this.LoadParameters(globalParametersElement, definition.Parameters);

                if (globalParametersElement.HasAttribute("userInterfaceUrl"))
                {
                    string parameterUserInterfaceUrl = globalParametersElement.GetAttribute("userInterfaceUrl");
                    // A value starting with "~" is kept exactly as written, for example
                    // "~/setup/params.aspx". Any other value is resolved against baseUri like the
                    // other file paths.
                    if (!parameterUserInterfaceUrl.StartsWith("~"))
                    {
                        parameterUserInterfaceUrl = PathUtility.ResolvePath(parameterUserInterfaceUrl, baseUri);
                    }

                    definition.ParameterUserInterface = parameterUserInterfaceUrl;
                }
            }

            // Top-level actions are loaded last, so their ref attributes can reach ids registered
            // by the global sections and by the parameters above.
            this.LoadActions((XmlElement)actionsElement, definition.Actions);

            return definition;
        }
        /// <summary>
        /// lEXTENSIONS
        /// </summary>
        /// <param name="rootElement"></param>
        private void LoadExtensions(XmlElement rootElement, string baseUri)
        {

            // Nothing is registered and the rule finder is not initialised when there are no
            // Extension children.
            XmlNodeList extensionElements = rootElement.SelectNodes(ExtensionXpath, this.NamespaceManager);

            // if found any extension
            //
            if (extensionElements == null || extensionElements.Count == 0)
            {
                return;
            }

            // The folder comes from the path attribute, with "bin" passed as the fallback, and is
            // resolved relative to the definition's location.
            string path = BrineRia.Common.Utils.XmlUtility.GetAttributeValue(rootElement, "path", "bin");
            path = PathUtility.ResolvePath(path, baseUri);

            Log.Info(String.Format("Resolving extensions from path {0}", path));

            //
            // Load assembly resolver
            //
            AssemblyResolver.RegisterResolver(path);

            //
            // Now scan the specific extensions
            //
            IList<String> assemblies = new List<String>();

            foreach (XmlNode extensionElement in extensionElements)
            {
                // Extension elements with an empty or missing assembly attribute are skipped
                // rather than failing the load.
                String assemblyName = BrineRia.Common.Utils.XmlUtility.GetAttributeValue((XmlElement)extensionElement, ExtensionAssemblyAttrName);

                if (!String.IsNullOrEmpty(assemblyName))
                {
                    assemblies.Add(assemblyName);
                }
            }

            InitRuleFinder(assemblies);
        }
        /// <summary>
        /// ACTIONS
        /// </summary>
        /// <param name="actionRootElement"></param>
        /// <param name="rootList"></param>
        private void LoadActions(XmlElement actionRootElement, ICompositeAction rootList)
        {
            // Only children in the namespace bound to the a prefix count as actions; condition and
            // property children of the same element are left to other readers.
            XmlNodeList elementNodes = actionRootElement.SelectNodes("a:*", this.NamespaceManager);

            foreach (XmlElement elementNode in elementNodes)
            {
                var action = this.LoadAction(elementNode);
                // A ref'd action is the same registered instance, so referencing it in two places
                // adds one object to two lists.
                if (action != null && rootList != null)
                {
                    rootList.Add(action);
                }
            }
        }
        /// <summary>
        /// Returns null when the versions attribute excludes the element or when no class matches
        /// its name; in both cases the element's children are skipped too. When the element has a
        /// ref, only the ref is read, and its other attributes and children are ignored.
        /// </summary>
        private ISetupAction LoadAction(XmlElement actionElement)
        {
            if (this.IgnoreLoad(actionElement))
            {
                return null;
            }

            if (actionElement.HasAttribute(RefAttrName))
            {
                return this.FindAction(actionElement.GetAttribute(RefAttrName));
            }

            ISetupAction action = this.ParseAction(actionElement);
            if (action == null)
            {
                return action;
            }

            // Properties and the id registration are done before the children are loaded, so a
            // nested action can already ref its parent's id.
            if (action is ICompositeAction)
            {
                // Load child actions
                this.LoadActions(actionElement, (ICompositeAction)action);
            }

            if (action is IGuardedAction)
            {
                // The guard is built from the c-prefixed children of the same element that
                // supplied the nested actions.
                ICondition guard = this.LoadConditions(actionElement);
                if (guard != null)
                {
                    ((IGuardedAction)action).SetCondition(guard);
                }
            }

            return action;
        }
        private ISetupAction ParseAction(XmlElement actionElement)
        {
            ISetupAction action = null;

            String actionName = actionElement.LocalName;

            //
            // Instantiate
            //
            action = (ISetupAction)InstantiateClass(RuleType.Action, actionName);

            //
            // Set properties
            //
            if (action != null)
            {
                SetProperties(action, actionElement);

                // Registration happens only after SetProperties succeeds, so an element whose
                // properties fail to map never becomes reachable by ref.
                if (actionElement.HasAttribute(IdAttrName))
                {
                    RegisterAction(actionElement.GetAttribute(IdAttrName), action);
                }
            }
            
            return action;
        }
        /// <summary>
        /// CONDITIONS
        /// </summary>
        /// <param name="guardElement"></param>
        private void LoadGlobalConditions(XmlElement guardElement)
        {
            // Results are discarded: global conditions exist only to be registered by id and
            // reused through ref.
            XmlNodeList guardElements = guardElement.SelectNodes("c:*", this.NamespaceManager);
            foreach (XmlNode childElement in guardElements)
            {
                this.LoadCondition((XmlElement)childElement);
            }
        }
        /// <summary>
        /// Collapses the c-prefixed children into one condition. No children, or all of them
        /// skipped, gives null; exactly one surviving child is returned itself; two or more are
        /// wrapped in a ConditionSequence in document order. For example, with three children where
        /// one is excluded by its versions attribute, the result is a sequence of two.
        /// </summary>
        private ICondition LoadConditions(XmlElement parentElement)
        {
            XmlNodeList childConditions = parentElement.SelectNodes("c:*", this.NamespaceManager);
            if (childConditions.Count == 0)
            {
                return null;
            }
            ConditionSequence condition = new ConditionSequence();
            foreach (XmlNode node in childConditions)
            {
                ICondition item = this.LoadCondition((XmlElement)node);
                if (item != null)
                {
                    condition.AddCondition(item);
                }
            }

            if (condition.Conditions.Count > 0)
            {
                return condition.Conditions.Count == 1 ? condition.Conditions[0] : condition;
            }
            
            return null;
        }
        /// <summary>
        /// Works like LoadAction for conditions. A null result from ParseCondition fails the
        /// INestableCondition test and is returned as null, and each nested child goes through this
        /// same method, so version filtering and ref applies at every depth.
        /// </summary>
        private ICondition LoadCondition(XmlElement guardElement)
        {
            if (this.IgnoreLoad(guardElement))
            {
                return null;
            }

            if (guardElement.HasAttribute(RefAttrName))
            {
                return this.FindCondition(guardElement.GetAttribute(RefAttrName));
            }
            //
            // Parse current element
            //
            ICondition guard = this.ParseCondition(guardElement);

            //
            // Check if container
            //
            if (guard is INestableCondition)
            {
                XmlNodeList nested = guardElement.SelectNodes("c:*", this.NamespaceManager);
                foreach (XmlNode nestedItem in nested)
                {
                    ICondition nestedGuard = this.LoadCondition((XmlElement)nestedItem);
                    if (nestedGuard != null)
                    {
                        ((INestableCondition)guard).AddCondition(nestedGuard);
                    }
                }
            }

            //
            // Return
            //
            return guard;
        }
        /// <summary>
        /// The Condition rule kind is looked up by local name, the same way actions are.
        /// </summary>
        private ICondition ParseCondition(XmlElement guardElement)
        {
            ICondition guard = null;

            String guardName = guardElement.LocalName;

            //
            // Instantiate
            //
            guard = (ICondition)InstantiateClass(RuleType.Condition, guardName);

            //
            // Set properties
            //
            if (guard != null)
            {
                SetProperties(guard, guardElement);

                if (guardElement.HasAttribute(IdAttrName))
                {
                    RegisterCondition( guardElement.GetAttribute( IdAttrName ), guard );
                }
            }

            return guard;
        }
        /// <summary>
        /// PARAMETERS
        /// </summary>
        /// <param name="rootElement"></param>

        private void LoadGlobalParameters(XmlElement rootElement)
        {
            XmlNodeList parameterElements = rootElement.SelectNodes("p:*", this.NamespaceManager);
            foreach (XmlNode childElement in parameterElements)
            {
                this.LoadParameter((XmlElement)childElement);
            }
        }
        private void LoadParameters(XmlElement rootElement, ICollection<ISetupParameter> sequence)
        {
            XmlNodeList parameterElements = rootElement.SelectNodes("p:*", this.NamespaceManager);

            // Items that are skipped or unresolved come back null and are left out, so the
            // collection holds only loaded parameters, in document order.
            foreach (XmlElement parameterElement in parameterElements)
            {
                var param = this.LoadParameter(parameterElement);
                if (param != null)
                {
                    sequence.Add(param);
                }
            }
        }
        /// <summary>
        /// Unlike actions and conditions, parameters have no nesting step; their only children
        /// handled here are conditions.
        /// </summary>
        private ISetupParameter LoadParameter(XmlElement parameterElement)
        {
            if (this.IgnoreLoad(parameterElement))
            {
                return null;
            }

            if (parameterElement.HasAttribute(RefAttrName))
            {
                return this.FindParameter(parameterElement.GetAttribute(RefAttrName));
            }

            return this.ParseParameter(parameterElement);
        }
        private ISetupParameter ParseParameter(XmlElement parameterElement)
        {
            ISetupParameter parameter = null;

            String parameterName = parameterElement.LocalName;

            parameter = (ISetupParameter)InstantiateClass(RuleType.Parameter, parameterName);

            if (parameter != null)
            {
                //
                // Attribute mapping
                //
                SetProperties(parameter, parameterElement);

                //
                // Condition mapping
                //
                if (parameter is IConditional)
                {
                    // Conditions are loaded after SetProperties, so the same c-prefixed children
                    // are never mapped as properties; SetProperties reads only def-prefixed
                    // children.
                    ICondition condition = this.LoadConditions(parameterElement);
                    if (condition != null)
                    {
                        ((IConditional)parameter).SetCondition(condition);
                    }
                }

                if (parameterElement.HasAttribute(IdAttrName))
                {
                    RegisterParameter(parameterElement.GetAttribute(IdAttrName), parameter);
                }
            }

            return parameter;
        }
        /************
         * VALUES
         * 
         */
        private Object LoadDynamicValuesOrText(XmlElement element)
        {
            return LoadDynamicValuesOrText(element, false);
        }
        /// <summary>
        /// The order of precedence is: v-prefixed values first, then conditions when allowed, then
        /// the element's InnerText. InnerText also includes text inside any nested elements, so an
        /// element with no value or condition children yields all its descendant text as one
        /// string.
        /// </summary>
        private Object LoadDynamicValuesOrText(XmlElement element, bool allowConditions)
        {
            IValue singleValue = this.LoadDynamicValues(element);
            if (singleValue != null)
            {
                return singleValue;
            }

            if (allowConditions)
            {
                Object condition = this.LoadConditions(element);
                if (condition != null)
                {
                    return condition;
                }
            }
                        
            return element.InnerText;
        }
        /// <summary>
        /// Values are loaded only for the side effect of id registration, in the same way as global
        /// conditions.
        /// </summary>
        private void LoadGlobalDynamicValues(XmlElement rootElement)
        {
            XmlNodeList valueElements = rootElement.SelectNodes("v:*", this.NamespaceManager);

            foreach (XmlNode valueElement in valueElements)
            {
                this.LoadDynamicValue((XmlElement)valueElement);
            }
        }

        /// <summary>
        /// Follows the same collapse rule as LoadConditions: null for no surviving children, the
        /// single value itself for one, and a ValueSequence for several.
        /// </summary>
        private IValue LoadDynamicValues(XmlElement valueElement)
        {
            XmlNodeList childValues = valueElement.SelectNodes("v:*", this.NamespaceManager);
            if (childValues.Count == 0)
            {
                return null;
            }

            var sequence = new ValueSequence();

            foreach (XmlNode valueNode in childValues)
            {
                IValue item = this.LoadDynamicValue((XmlElement)valueNode);
                if (item != null)
                {
                    ((INestableValue)sequence).AddValue(item);
                }
            }

            if (sequence.Values.Count > 0)
            {
                return sequence.Values.Count == 1 ? sequence.Values[0] : sequence;
            }
            
            return null;
        }
        /// <summary>
        /// Nested v children are added only when the parsed value is an INestableValue; for other
        /// value types they are ignored here, though ParseDynamicValue may still read c children as
        /// its condition.
        /// </summary>
        private IValue LoadDynamicValue(XmlElement valueElement)
        {
            if (this.IgnoreLoad(valueElement))
            {
                return null;
            }

            if (valueElement.HasAttribute(RefAttrName))
            {
                return this.FindDynamicValue(valueElement.GetAttribute(RefAttrName));
            }

            //
            // Parse current element
            //
            IValue dynValue = this.ParseDynamicValue(valueElement);

            //
            // Check if container
            //
            if (dynValue is INestableValue)
            {
                XmlNodeList nested = valueElement.SelectNodes("v:*", this.NamespaceManager);
                foreach (XmlNode nestedItem in nested)
                {
                    IValue nestedValue = this.LoadDynamicValue((XmlElement)nestedItem);
                    if (nestedValue != null)
                    {
                        ((INestableValue)dynValue).AddValue(nestedValue);
                    }
                }
            }

            return dynValue;
        }
        /// <summary>
        /// The value's id is registered after properties and conditions are set but before
        /// LoadDynamicValue adds its nested values.
        /// </summary>
        private IValue ParseDynamicValue(XmlElement dynValueElement)
        {
            IValue dynValue = null;

            String dynValueName = dynValueElement.LocalName;

            dynValue = (IValue)InstantiateClass(RuleType.Value, dynValueName);

            if (dynValue != null)
            {
                //
                // Attribute mapping
                //
                SetProperties(dynValue, dynValueElement);            

                //
                // Condition mapping
                //
                if (dynValue is IConditional)
                {
                    ICondition condition = this.LoadConditions(dynValueElement);
                    if (condition != null)
                    {
                        ((IConditional)dynValue).SetCondition(condition);
                    }
                }

                if (dynValueElement.HasAttribute(IdAttrName))
                {
                    RegisterDynamicValue(dynValueElement.GetAttribute(IdAttrName), dynValue);
                }
            }

            return dynValue;
        }
        private String ParseChildText(XmlElement element, string childName)
        {
            string text = String.Empty;

            var childNode = element.SelectSingleNode("def:" + childName, this.NamespaceManager);
            if (childNode != null)
            {
                var textNode = childNode.FirstChild;
                if (textNode != null)
                {
                    text = textNode.Value;
                }
            }

            return text;
        }

        private void SetProperties(object instance, XmlElement element)
        {
            SetProperties(instance, element, true);
        }

        /// <summary>
        /// Builds one case-insensitive name-to-value map from the element and hands it to
        /// RuleAttributeHelper. Because map.Add is used, a name that appears twice (for example an
        /// attribute Title and a def:title child, or two def:Property children with the same name)
        /// throws ArgumentException.
        /// </summary>
        private void SetProperties(object instance, XmlElement element, bool ignoreId)
        {
            var map = new Dictionary<String, Object>(StringComparer.OrdinalIgnoreCase);

            // Add attributes
            //
            foreach (XmlAttribute attrib in element.Attributes)
            {
                // ignore id => is handled by external logic
                //
                if (ignoreId && attrib.LocalName == IdAttrName)
                {
                    continue;
                }

                map.Add(attrib.LocalName, attrib.Value);
            }

            // Add elements
            //
            IEnumerator childElements = element.SelectNodes("def:*", this.NamespaceManager).GetEnumerator();

            while (childElements.MoveNext())
            {
                XmlElement childElement = (XmlElement)childElements.Current;

                // ignore id => is handled by external logic
                //
                if (ignoreId && childElement.LocalName == IdAttrName)
                {
                    continue;
                }

                string key = childElement.LocalName;
                // A def:Property child is keyed by its name attribute rather than by "Property",
                // so several generic properties can sit side by side.
                if (key == "Property" && childElement.HasAttribute(DictionaryKeyAttrName))
                {
                    key = childElement.GetAttribute(DictionaryKeyAttrName);
                }

                Object propertyValue = null;

                // A child with def:Item elements that carry a name attribute becomes a dictionary.
                // Each item takes its value attribute when present, otherwise its values or text;
                // a repeated item name throws on Add.
                XmlNodeList itemElements = childElement.SelectNodes("def:Item[@name]", this.NamespaceManager);
                if (itemElements != null && itemElements.Count > 0)
                {
                    // is Dictionary
                    //
                    IDictionary<String, Object> dictionary = new Dictionary<String, Object>();

                    foreach (XmlElement itemElement in itemElements)
                    {
                        String dictKey = itemElement.GetAttribute(DictionaryKeyAttrName);
                        Object dictValue = null;

                        if (itemElement.HasAttribute(DictionaryValueAttrName))
                        {
                            dictValue = itemElement.GetAttribute(DictionaryValueAttrName);
                        }
                        else
                        {
                            dictValue = this.LoadDynamicValuesOrText(itemElement);
                        }

                        dictionary.Add(dictKey, dictValue);
                    }
                
                    propertyValue = dictionary;
                }
                else
                {
                    // Passing true lets a property child hold a condition as well as a value or
                    // text.
                    propertyValue = this.LoadDynamicValuesOrText(childElement, true);
                }

                map.Add(key, propertyValue);
            }

            // If no element, add the current element.InnerText as the solo value
            //
            if (!BrineRia.Common.Utils.XmlUtility.HasChildElements(element))
            {
                string value = element.InnerText;
                if (value != null && value.Trim().Length > 0)
                {
                    map.Add(String.Empty, value);
                }
            }

            RuleAttributeHelper.SetProperties(instance, map);
        }

        /// <summary>
        /// The element is skipped when VersionUtility.IsVersion rejects its versions attribute; an
        /// absent attribute is passed as an empty string.
        /// </summary>
        private bool IgnoreLoad(XmlElement node)
        {
            return !VersionUtility.IsVersion(BrineRia.Common.Utils.XmlUtility.GetAttributeValue(node, VersionsAttrName, string.Empty));
        }
    }
}
