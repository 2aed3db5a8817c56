/*
 * Turns an XML query template into the final query text using named parameters. Callers add
 * parameters and then call BuildQuery. On one document it first renames elements that carry an
 * operator attribute, then expands elements with a multiplechoice attribute into And/Or trees of
 * Eq or Contains predicates, then prunes empty or single-child And/Or groups and an empty Where.
 * The result is the root's inner XML when the root is Query and its outer XML otherwise; any
 * failure is logged and yields null.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions
{
	/// <summary>
	/// Provides methods for creating dynamic query strings
	/// </summary>
	internal sealed class QueryBuilder
	{
		// ========================================================================
        // QueryBuilder methods
		// ========================================================================

		static private ILog s_log;

		static QueryBuilder()
		{
			s_log = LogFactory.GetLogger(typeof(QueryBuilder));
		}

		/// <summary>
		/// Separator between the choices in a multiple-choice value, also wrapped around a choice
		/// for the Contains test.
		/// </summary>
		const string c_multiplechoiceDelimiter = ";#";

        /// <summary>
        /// Created on the first AddQueryParameter call; lookups treat null as having no parameters.
        /// </summary>
        IDictionary queryParameters;
		
		public QueryBuilder()
		{
		}

		public void AddQueryParameter(string key, object value)
		{
            // A null value is ignored, so an earlier value for the same key survives; a non-null
            // value overwrites it, and a null key makes Hashtable throw.
            if (queryParameters == null)
            {
                queryParameters = new Hashtable();
            }
            if (value != null)
            {
                queryParameters[key] = value;
            }
		}

		/// <summary>
		/// Builds the query.
		/// </summary>
		/// <param name="query">The query.</param>
		/// <returns></returns>
		public string BuildQuery(string query)
		{
			if (query == null || query.Length == 0)
			{
				return null;
			}
			
			XmlDocument queryDoc = new XmlDocument();
			// Without a resolver, DTDs and external entities in the template are not fetched.
			queryDoc.XmlResolver = null;
			try
			{
				queryDoc.LoadXml(query);
			}
			catch (Exception ex)
			{
                if (s_log.IsErrorEnabled)
				{
					s_log.Error(string.Format(
						"[BuildQuery] Failed to load XML Doc '{0}'. Exception: {1}",
						query, ex.Message),
						ex);
				}
				return null;
			}

			return BuildQuery(queryDoc);
		}

		/// <summary>
		/// Builds the query.
		/// </summary>
		/// <param name="queryDoc">The query doc.</param>
		/// <returns></returns>
		public string BuildQuery(XmlDocument queryDoc)
		{
			string query = null;
			try
			{
                // Order matters here: operators are resolved before multiple-choice expansion, and
                // pruning runs last so it sees the groups those steps leave behind.
                this.ReplaceOperatorRecursive(queryDoc, queryDoc.DocumentElement);
                ProcessMultiplechoices(queryDoc);

				// Remove emty tags
                XmlNode where = queryDoc.SelectSingleNode("Where | */Where");
                if (where != null)
                {
                    this.BuildQueryPop(where);
                }

                // Get the inner XML
				if (queryDoc.DocumentElement == null ||
					queryDoc.DocumentElement.ChildNodes.Count == 0)
				{
					if (s_log.IsDebugEnabled)
					{
						s_log.Debug(string.Format(
							"No root node in query {0}.",
							query));
					}
				}
				else if (queryDoc.DocumentElement.LocalName == "Query")
				{
					// A Query root holding a Where element returns just the Where markup; any
					// other root is returned whole, and a root without children leaves the result
					// null.
					query = queryDoc.DocumentElement.InnerXml;

                    if (s_log.IsDebugEnabled)
					{
						s_log.Debug(string.Format("Return inner query: {0}",
							query));
					}
				}
				else
				{
					query = queryDoc.DocumentElement.OuterXml;

                    if (s_log.IsDebugEnabled)
                    {
						s_log.Debug(string.Format("Return outer query: {0}",
                            query));
					}
				}
			}
			catch (Exception ex)
			{
                if (s_log.IsErrorEnabled)
				{
					s_log.Error(
						string.Format("Building Query failed. Exception: '{0}'",
						ex.Message), ex);
				}
				return null;
			}

			return query;
		}

        /// <summary>
        /// Works bottom-up: children are handled before their parent, taken from a copied list
        /// since ChildNodes is live and each replacement changes it. An operator value containing $
        /// is looked up as a parameter key; otherwise the value is the new element name itself.
        /// Example: operator="$op" with parameter $op set to Geq turns the element into Geq with
        /// the same inner XML, while an unset parameter leaves the element as it was.
        /// </summary>
        private bool ReplaceOperatorRecursive(XmlDocument queryDoc, XmlElement currentNode)
        {
            List<XmlElement> childNodes = new List<XmlElement>();
            foreach (XmlNode childNode in currentNode.ChildNodes)
            {
                if(childNode is XmlElement)
                {
                    childNodes.Add(childNode as XmlElement);
                }
            }

            if (childNodes.Count > 0)
            {
                while (childNodes.Count != 0)
                {
                    XmlElement childNode = childNodes[0];
                    this.ReplaceOperatorRecursive(queryDoc, childNode);
                    childNodes.RemoveAt(0);
                }
            }

            if (!currentNode.HasAttribute("operator"))
            {
                // no operator replacement
                return false;
            }

            string opAttr = currentNode.Attributes["operator"].Value;

            // An empty operator attribute falls through as the name, and CreateElement then
            // throws, which BuildQuery turns into a null result.
            object operatorValue =
                !string.IsNullOrEmpty(opAttr) && opAttr.Contains("$") ?
                (queryParameters != null ? queryParameters[opAttr] : null) : opAttr;

            if (operatorValue == null)
            {
                // no operator replacement
                return false;
            }

            // Only the inner XML is copied, so the old element's attributes, operator included,
            // are dropped.
            XmlNode newNode = queryDoc.CreateElement(operatorValue.ToString());
            newNode.InnerXml = currentNode.InnerXml;
            currentNode.ParentNode.ReplaceChild(newNode, currentNode);

            return true;
        }

        private static void ProcessMultiplechoices(XmlDocument queryDoc)
        {
            XmlNodeList nodelist = queryDoc.SelectNodes("descendant::*[@multiplechoice]");
            foreach (XmlElement node in nodelist)
            {
                XmlElement fieldNode = (XmlElement)node.SelectSingleNode("FieldRef");
                XmlElement valueNode = (XmlElement)node.SelectSingleNode("Value");
                if (fieldNode == null || valueNode == null)
                {
                    throw new ApplicationException("Missing 'FieldRef' or 'Value' node in query.");
                }
                string multivalue = valueNode.InnerText;
                // The lowercased attribute picks the shape: or and oreq build an Or group,
                // anything else an And group. Oreq and andeq add one Eq per choice; other values
                // add, per choice, an Or of Eq choice and Contains ;#choice;#.
                string predicate = node.GetAttribute("multiplechoice").ToLower();
                
                XmlElement valuenode = queryDoc.CreateElement(predicate == "or" || predicate == "oreq" ? "Or" : "And", queryDoc.NamespaceURI);
                node.ParentNode.ReplaceChild(valuenode, node);
                // i starts one delimiter before the string, so p begins at 0. For "a;#b", p=0
                // finds ;# at 1 and takes "a"; p=3 finds none, so i=4 and the loop takes "b"; p=6
                // ends the loop. Empty pieces, as in "a;#;#b", are skipped by the p != i test.
                for (int p, i = -c_multiplechoiceDelimiter.Length; (p = i + c_multiplechoiceDelimiter.Length) < multivalue.Length; )
                {
                    i = multivalue.IndexOf(c_multiplechoiceDelimiter, p);
                    if (i < 0)
                    {
                        i = multivalue.Length;
                    }
                    if (p != i)
                    {
                        string choicevalue = multivalue.Substring(p, i - p);
                        if (predicate == "oreq" || predicate == "andeq")
                        {
                            AddMultiplechoicePredicate(valuenode, "Eq", fieldNode, valueNode, choicevalue);
                        }
                        else
                        {
                            XmlElement orelem = queryDoc.CreateElement("Or", queryDoc.NamespaceURI);
                            valuenode.AppendChild(orelem);
                            AddMultiplechoicePredicate(orelem, "Eq", fieldNode, valueNode, choicevalue);
                            AddMultiplechoicePredicate(orelem, "Contains", fieldNode, valueNode, c_multiplechoiceDelimiter + choicevalue + c_multiplechoiceDelimiter);
                        }
                    }
                }
                XmlNodeList childnodes;
                // Folds the group so each And or Or has at most two children: with none the group
                // is removed, with one it is replaced by that child, and with more than two
                // neighbours are paired into new groups of the same name. Example: 5 predicates
                // become 3 children in the first pass, then 2, since the loop repeats while the
                // count before pairing exceeds 4.
                do
                {
                    childnodes = valuenode.SelectNodes("*");
                    if (childnodes.Count == 0)
                    {
                        valuenode.ParentNode.RemoveChild(valuenode);
                    }
                    else if(childnodes.Count == 1)
                    { 
                        valuenode.ParentNode.ReplaceChild(childnodes[0], valuenode);
                    }
                    else if (childnodes.Count <= 2)
                    {
                        break;
                    }
                    else
                    {
                        for (int i = 0; i < childnodes.Count - 1; i += 2)
                        {
                            XmlElement anyelem = queryDoc.CreateElement(valuenode.LocalName);
                            valuenode.InsertBefore(anyelem, childnodes[i]);
                            valuenode.RemoveChild(childnodes[i]);
                            valuenode.RemoveChild(childnodes[i + 1]);
                            anyelem.AppendChild(childnodes[i]);
                            anyelem.AppendChild(childnodes[i + 1]);
                        }
                    }
                }
                while (childnodes.Count > 4);
            }
        }
        
        /// <summary>
        /// Shorthand for a Text-typed value.
        /// </summary>
        private static void AddMultiplechoicePredicate(XmlElement parent, string predicate, string @choice, string @field)
        {
            AddMultiplechoicePredicate(parent, predicate, choice, @field, "Text");
        }

        /// <summary>
        /// Builds a predicate element, appended as the last child of parent, holding a FieldRef
        /// with Name set to fieldName and a Value with Type set to fieldType and text choice.
        /// </summary>
        private static void AddMultiplechoicePredicate(XmlElement parent, string predicate, string @choice, string fieldName, string fieldType)
        {
            XmlElement rootelem = parent.OwnerDocument.CreateElement(predicate, parent.OwnerDocument.NamespaceURI);
            
            parent.AppendChild(rootelem);

            XmlElement childelem = parent.OwnerDocument.CreateElement("FieldRef", parent.OwnerDocument.NamespaceURI);
            
            rootelem.AppendChild(childelem);
            childelem.SetAttribute("Name", fieldName);
            
            childelem = parent.OwnerDocument.CreateElement("Value", parent.OwnerDocument.NamespaceURI); ;
            
            rootelem.AppendChild(childelem);
            childelem.SetAttribute("Type", fieldType);
            childelem.InnerText = choice;
        }

        private static void AddMultiplechoicePredicate(XmlElement parent, string predicate, XmlElement fieldNode, XmlElement valueNode, string choice)
        {
            XmlElement rootelem = parent.OwnerDocument.CreateElement(predicate, parent.OwnerDocument.NamespaceURI);

            parent.AppendChild(rootelem);

            // Shallow clones copy the template's FieldRef and Value attributes, such as Name and
            // Type, but not their children; the choice becomes the Value's only text.
            XmlElement childelem = (XmlElement)fieldNode.CloneNode(false);

            rootelem.AppendChild(childelem);

            childelem = (XmlElement)valueNode.CloneNode(false);

            rootelem.AppendChild(childelem);
            childelem.InnerText = choice;
        }
        
		/// <summary>
		/// Prunes bottom-up: children are pruned first, then a Where or And/Or with no element
		/// children is removed, and an And/Or with one child is replaced by that child. An And/Or
		/// with more than two children is nested to the right, so And(a,b,c) becomes And(a,
		/// And(b,c)), and the new group is pruned again. Other elements are left alone.
		/// </summary>
		private void BuildQueryPop(XmlNode node)
		{
			XmlNodeList subnodes;
			if (node.LocalName == "Where")
			{
				subnodes = node.SelectNodes("*");
				foreach (XmlNode subnode in subnodes)
				{
					this.BuildQueryPop(subnode);
				}

				subnodes = node.SelectNodes("*");
				if (subnodes.Count == 0)
				{
					node.ParentNode.RemoveChild(node);
				}
			}
			else if (node.LocalName == "And" || node.LocalName == "Or")
			{
				subnodes = node.SelectNodes("*");
				foreach (XmlNode subnode in subnodes)
				{
					this.BuildQueryPop(subnode);
				}

				subnodes = node.SelectNodes("*");
				if (subnodes.Count == 0)
				{
					node.ParentNode.RemoveChild(node);
				}
				else if (subnodes.Count == 1)
				{
					node.ParentNode.ReplaceChild(subnodes[0], node);
				}
				else if (subnodes.Count > 2)
				{
					XmlElement child = node.OwnerDocument.CreateElement(node.LocalName);
					for (int i = 1; i < subnodes.Count; i++)
					{
						child.AppendChild(subnodes[i]);
					}
					node.AppendChild(child);
					this.BuildQueryPop(child);
				}
			}
		}

        /// <summary>
        /// True only when the parameter is set and its string form is not empty.
        /// </summary>
        private bool IsNotEmptyParameterProvided(string paraName)
        {
            object value = queryParameters != null ? queryParameters[paraName] : null;
            return value != null && value.ToString().Length != 0;
        }
	}
}
