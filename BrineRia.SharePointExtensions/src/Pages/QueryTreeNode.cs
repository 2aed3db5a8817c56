/*
 * Models one element of a CAML query tree: a Where root, an And or Or group, or a single
 * comparison predicate. Each node shows an HTML label in the tree and writes itself and its
 * children out as CAML XML. Predicate nodes look up their SharePoint field through the current
 * context's site, using the stored web and list ids, to get the field's display title, value type
 * and field type. The node's settings are added to the TreeNode view state so they survive
 * postbacks. The label is rebuilt after state loads and again before each render.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using System.Security;
using System.Web;

using Microsoft.SharePoint;

using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Pages {

    public class QueryTreeNode : TreeNode {

        /// <summary>
        /// Shared by all nodes to log field lookup and XML parsing failures, which are swallowed
        /// instead of rethrown.
        /// </summary>
        private static ILog s_log = LogFactory.GetLogger(typeof(QueryTreeNode));

        private string _internalName;
        private string _comparer;
        private bool _isUserInput;
        private string _value;
        private Guid _listId;
        private Guid _webId;
        private QueryNodeType _nodeType;

        public enum QueryNodeType {

            Where,
            And,
            Or,
            Predicate
        }

        public QueryTreeNode() {
            // Gives each node a distinct Value that does not depend on its label text, which
            // changes with the node's settings.
            Value = Guid.NewGuid().ToString();
        }

        public QueryTreeNode(QueryNodeType nodeType) : this() {
            NodeType = nodeType;
            SetText();
        }

        /// <summary>
        /// The chained constructor already calls SetText while _listId is still empty, so no list
        /// lookup happens then. The label is built again once the ids and parsed values are in
        /// place.
        /// </summary>
        public QueryTreeNode(XmlElement xe, Guid listId, Guid webId) : this(QueryNodeType.Predicate) {
            _webId = webId;
            _listId = listId;
            ReadPredicateXmlElement(xe);
            SetText();
        }

        /// <summary>
        /// NodeType keeps its default, Where (the first enum member), until LoadViewState supplies
        /// the stored value.
        /// </summary>
        public QueryTreeNode(TreeView owner, bool isRoot) : base(owner, isRoot) {
        }

        /// <summary>
        /// Where shows plain text, And and Or show green text, and predicates build a full label.
        /// </summary>
        public void SetText() {
            if (NodeType == QueryNodeType.Predicate) {
                SetPredicateText();
            } else if (NodeType == QueryNodeType.Where) {
                Text = "Where";
            } else {
                SetAndOrText();
            }
        }

        private void SetAndOrText() {
            Text = string.Format("<span style=\"color:green;\">{0}</span>", NodeType.ToString());
        }

        private void SetPredicateText() {

            SPList list = null;
            SPField field = null;

            // If the lookup fails, the error is logged and field stays null, so the label falls
            // back to the internal name.
            try {
                if (_listId != Guid.Empty) {
                    list = GetList();
                    field = list.Fields.GetFieldByInternalName(InternalName);
                }
            } catch (Exception x) {
                s_log.Error("Query Builder", x);
            }

            string strValue = string.Empty;

            // Matches both IsNull and IsNotNull, which compare against no value, so the label
            // shows a blue null.
            if (Comparer != null && Comparer.Contains("Null")) {
                strValue = "<span style=\"color:blue;\">null</span>";
            } else {
                if (IsUserInput) {
                    strValue = "<span style=\"color:blue;\">INPUT</span>";
                } else {
                    strValue = "<span style=\"color:red;\">'{0}'</span>";

                    // Only string-valued fields get the red quoted form. For example, Eq on a text
                    // field titled Title with value abc reads (Title == 'abc'). Other types show
                    // the encoded raw value without quotes or colour.
                    if (field != null && field.FieldValueType == typeof(string)) {
                        strValue = string.Format(strValue, HttpUtility.HtmlEncode(field.GetFieldValueAsText(FieldValue)));
                    } else {
                        strValue = HttpUtility.HtmlEncode(FieldValue);
                    }
                }
            }
            
            Text = string.Format("({0} {1} {2})", (field == null) ? InternalName : field.Title, GetDisplayComparerAsHtml(), strValue);
        }

        public QueryNodeType NodeType {
            get { return _nodeType; }
            set { _nodeType = value; }
        }

        public Guid ListId {
            get { return _listId; }
            set { _listId = value; }
        }

        public Guid WebId {
            get { return _webId; }
            set { _webId = value; }
        }

        public string InternalName {
            get { return _internalName; }
            set { _internalName = value; }
        }

        public string Comparer {
            get { return _comparer; }
            set { _comparer = value; }
        }

        public bool IsUserInput {
            get { return _isUserInput; }
            set { _isUserInput = value; }
        }

        public string FieldValue {
            get { return _value; }
            set { _value = value; }
        }

        /// <summary>
        /// Group nodes wrap their children's output in the matching tag. Predicates write a
        /// comparison element, so calling this on the Where root yields the whole query body.
        /// </summary>
        public void WriteXml(StringBuilder sb) {

            if (NodeType == QueryNodeType.Where) {
                sb.AppendLine("<Where>");
                WriteChildren(sb);
                sb.AppendLine("</Where>");
            } else if (NodeType == QueryNodeType.And) {
                sb.AppendLine("<And>");
                WriteChildren(sb);
                sb.AppendLine("</And>");
            } else if (NodeType == QueryNodeType.Or) {
                sb.AppendLine("<Or>");
                WriteChildren(sb);
                sb.AppendLine("</Or>");
            } else {
                // GetField returns null only for an ArgumentException from the field lookup. Any
                // other failure, such as a missing web or list, propagates to the caller.
                SPField field = GetField();
                string fieldType = "Text";
                bool isLookupField = false;

                if (field != null) {
                    fieldType = field.TypeAsString;
                } else {
                    // A predicate whose field cannot be found writes nothing, so its parent group
                    // ends up with fewer children.
                    return;
                }

                // For Lookup and User fields, LookupId='True' is added so the comparison uses the
                // item id instead of the display text.
                if (field.Type == SPFieldType.Lookup || field.Type == SPFieldType.User) {
                    isLookupField = true;
                } else {
                    isLookupField = false;
                }

                string comparer = Comparer;

                // A predicate saved without an operator is written as Eq.
                if (string.IsNullOrEmpty(comparer)) {
                    comparer = "Eq";
                }

                sb.AppendLine(string.Format("<{0}>", comparer));
                // For example, Eq on a DateTime field named Created writes <Eq>, then a FieldRef
                // for Created carrying IncludeTimeValue='TRUE', so the time of day is compared as
                // well as the date.
                sb.AppendLine(string.Format("<FieldRef Name='{0}' {1} {2} />", InternalName, isLookupField ? "LookupId='True'" : "", (field.Type == SPFieldType.DateTime) ? "IncludeTimeValue='TRUE'" : string.Empty));

                // IsNull and IsNotNull take no value element. Other operators take either a
                // UserInput placeholder or a literal value.
                if (!comparer.Contains("Null")) {
                    if (IsUserInput) {
                        sb.AppendLine("<UserInput />");
                    } else {
                        // The placeholders are filled out of order: {0} is the field type, {2} is
                        // the DateTime attribute and {1} is the value. The value is XML-escaped
                        // for every type except DateTime.
                        sb.AppendLine(string.Format("<Value Type='{0}' {2}>{1}</Value>", fieldType, (field.Type != SPFieldType.DateTime ? SecurityElement.Escape(FieldValue) : FieldValue), (field.Type == SPFieldType.DateTime) ? "IncludeTimeValue='TRUE'" : string.Empty));
                    }
                }

                sb.AppendLine(string.Format("</{0}>", comparer));
            }
        }

        private SPField GetField() {
            SPList list = GetList();
            try {
                return list.Fields.GetFieldByInternalName(InternalName);
            } catch (ArgumentException) {
                return null;
            }
        }

        private void WriteChildren(StringBuilder sb) {
            // Each child is cast to QueryTreeNode, so a child node of any other type throws here.
            foreach (QueryTreeNode tn in base.ChildNodes) {
                tn.WriteXml(sb);
            }
        }

        private SPList GetList() {
            // the web stays open with its list; the context's site closes it at the end of the request
            SPWeb web = SPContext.Current.Site.OpenWeb(_webId);
            return web.Lists[_listId];
        }

        /// <summary>
        /// Maps a CAML operator to a short display symbol. IsNull and IsNotNull reuse == and != so
        /// that, next to the blue null, they read as == null and != null. An unrecognised operator
        /// shows as an empty string.
        /// </summary>
        private string GetDisplayComparerAsHtml() {

            if (string.IsNullOrEmpty(Comparer)) {
                return "?";
            } 

            string comparer = string.Empty;

            switch (Comparer) {
                case "BeginsWith":
                    comparer = "BeginsWith";
                    break;
                case "Contains":
                    comparer = "Contains";
                    break;
                case "Eq":
                    comparer = "==";
                    break;
                case "Geq":
                    comparer = ">=";
                    break;
                case "Gt":
                    comparer = ">";
                    break;
                case "Leq":
                    comparer = "<=";
                    break;
                case "Lt":
                    comparer = "<";
                    break;
                case "Neq":
                    comparer = "!=";
                    break;
                case "IsNotNull":
                    comparer = "!=";
                    break;
                case "IsNull":
                    comparer = "==";
                    break;
            }

            return HttpUtility.HtmlEncode(comparer);
        }

        /// <summary>
        /// The element name itself is the operator, so &lt;Geq&gt; sets Comparer to Geq. A missing
        /// or empty Name attribute leaves InternalName unchanged. A UserInput child means any Value
        /// element is ignored. On an exception, whatever was read before the failure is kept.
        /// </summary>
        private void ReadPredicateXmlElement(XmlElement xe) {
            try {
                Comparer = xe.Name;

                XmlElement fieldRef = (XmlElement)xe.SelectSingleNode("FieldRef");

                if (fieldRef != null) {

                    string name = null;

                    if (!string.IsNullOrEmpty(name = fieldRef.GetAttribute("Name"))) {
                        InternalName = name;
                    }
                }

                XmlElement userInput = (XmlElement)xe.SelectSingleNode("UserInput");

                IsUserInput = (userInput != null);

                if (!IsUserInput) {
                    XmlElement value = (XmlElement)xe.SelectSingleNode("Value");

                    if (value != null) {
                        FieldValue = value.InnerText;
                    }
                }
            } catch (Exception x) {
                s_log.Error("Query Builder", x);
            }
        }

        /// <summary>
        /// Indexes 0 and 1 hold the base TreeNode state, and the node's own values start at index 2
        /// in SaveViewState's order. The length checks let shorter arrays load and leave the
        /// missing fields at their current values. SetText runs even when there is no saved state.
        /// </summary>
        protected override void LoadViewState(object savedState) {
            if (savedState != null) {
                base.LoadViewState(savedState);
                Object[] state = (Object[])savedState;
                if (state.Length > 2) { _listId = (Guid)state[2]; }
                if (state.Length > 3) { _internalName = (string)state[3]; }
                if (state.Length > 4) { _comparer = (string)state[4]; }
                if (state.Length > 5) { _isUserInput = (bool)state[5]; }
                if (state.Length > 6) { _value = (string)state[6]; }
                if (state.Length > 7) { _nodeType = (QueryNodeType)state[7]; }
                if (state.Length > 8) { _webId = (Guid)state[8]; }
            }
            SetText();
        }

        protected override object SaveViewState() {
            // Appends seven values after the base entries. LoadViewState reads them from index 2,
            // which lines up only while the base array has exactly two entries.
            List<Object> state = new List<object>((object[])base.SaveViewState());

            state.AddRange(new Object[] { ListId, InternalName, Comparer, IsUserInput, FieldValue, NodeType, WebId });
            return state.ToArray();
        }

        protected override void RenderPreText(HtmlTextWriter writer) {
            //If we don't reset the text here, it won't display the correct state of the 
            //nested query if we previously navigated away from a list.
            SetText();
            base.RenderPreText(writer);
        }
    }
}
