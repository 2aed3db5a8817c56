/*
 * Builds CAML query XML (a Where clause followed by an OrderBy clause) for SharePoint lists from a
 * tree of expression objects. Callers get a CamlQuery from NewQuery or ParseQueryString. They
 * create field references, values and operator nodes through its instance factory methods, install
 * a root with Where, and append sort fields with OrderBy. The Xml property or the implicit string
 * conversion then walks the tree, and each node writes its own tags to a TextWriter. When the
 * query is bound to an SPList, field references pick up the field's type and, for calculated
 * fields, the output type, so values get a matching Type attribute; CombineWithQueryXml and
 * ParseQueryString feed existing query XML or request parameters into the same tree.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Xml;
using System.Text;
using System.Xml.Serialization;
using System.Web;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Workflow;

namespace BrineRia.SharePointExtensions
{
    /// <summary>
    /// Utility class to help building CAML queries
    /// </summary>
    public sealed class CamlQuery
    {
        #region Nested Types

        #region Base CAML datatypes

        /// <summary>
        /// Root of the CAML node hierarchy; it carries no state, and its protected constructor
        /// allows only derived types to be created.
        /// </summary>
        public abstract class CamlObject
        {
            protected CamlObject()
            {
            }
        }

        /// <summary>
        /// Every renderable node derives from this. Write appends the node's XML to the writer with
        /// no whitespace, and parents call their children's Write in document order.
        /// </summary>
        public abstract class CamlElement : CamlObject
        {
            internal abstract void Write(TextWriter writer);
        }

        #endregion

        #region CAML "where" clause

        /// <summary>
        /// This class represents the complete body of a CAML Where clause, which may have
        /// any kind of CAML expression
        /// </summary>
        internal sealed class CamlWhere : CamlElement
        {
            /// <summary>
            /// May be null or any ICamlExpression, but only a CamlExpression produces output
            /// between the Where tags.
            /// </summary>
            private readonly ICamlExpression m_expression;

            internal CamlWhere(ICamlExpression expr)
            {
                m_expression = expr;
            }

            /// <summary>
            /// A null root, a root that is not a CamlExpression, and a CamlExpression reporting
            /// IsEmpty (an empty literal or a logical operation with no children) all count as
            /// empty; HasWhere relies on this.
            /// </summary>
            public bool IsEmpty
            {
                get { return m_expression == null || !(m_expression is CamlExpression) || ((CamlExpression)m_expression).IsEmpty; }
            }

            internal ICamlExpression Expression
            {
                get { return m_expression; }
            }

            internal override void Write(TextWriter writer)
            {
                // A null root writes nothing at all. A non-null root that is not a CamlExpression
                // still writes the Where tags, with nothing between them.
                if (m_expression != null)
                {
                    writer.Write("<Where>");
                    if (m_expression is CamlExpression)
                    {
                        ((CamlExpression)m_expression).Write(writer);
                    }
                    writer.Write("</Where>");
                }
            }
        }

        #endregion

        #region CAML "where" expressions

        /// <summary>
        /// This class represents a query expression used for the WHERE clause of a CAML
        /// query. Expressions can be relation operations, as well as logical forms composed
        /// of several other sub-expressions.
        /// </summary>
        public abstract class CamlExpression : CamlElement, ICamlExpression
        {
            /// <summary>
            /// Leaf operators never report empty; only literals and logical operations override
            /// this.
            /// </summary>
            internal virtual bool IsEmpty
            {
                get { return false; }
            }
        }

        internal sealed class CamlLiteralExpression : CamlExpression
        {
            /// <summary>
            /// Raw CAML that is inserted verbatim, with no encoding; CombineWithQueryXml uses it to
            /// carry copied Where contents.
            /// </summary>
            string m_literal;

            internal CamlLiteralExpression(string literal)
            {
                m_literal = literal;
            }

            internal override bool IsEmpty
            {
                get { return string.IsNullOrEmpty(m_literal); }
            }

            internal override void Write(TextWriter writer)
            {
                // A null or empty literal writes nothing, which matches IsEmpty.
                if (!string.IsNullOrEmpty(m_literal))
                {
                    writer.Write(m_literal);
                }
            }
        }

        /// <summary>
        /// This class represents an operator for a CAML expression
        /// </summary>
        internal abstract class CamlOperator : CamlExpression
        {
            /// <summary>
            /// Element name written around the operands; for example, Eq yields
            /// &lt;Eq&gt;...&lt;/Eq&gt;.
            /// </summary>
            protected abstract string Operator
            {
                get;
            }
        }

        /// <summary>
        /// This class represents a logical operator for a CAML expression
        /// </summary>
        internal abstract class CamlLogicalOperation : CamlOperator, ICamlNestedExpression
        {
            /// <summary>
            /// Children kept in insertion order, which is also the write order. When built from a
            /// caller's collection, that same collection instance is kept, so Add inserts into it.
            /// </summary>
            private readonly ICollection<ICamlExpression> m_expressions;

            internal CamlLogicalOperation()
            {
                m_expressions = new List<ICamlExpression>();
            }

            /// <summary>
            /// Stores the two operands with the left one first; Add's null check does not apply
            /// here.
            /// </summary>
            internal CamlLogicalOperation(CamlExpression leftExpr, CamlExpression rightExpr)
            {
                m_expressions = new List<ICamlExpression>(2);
                m_expressions.Add(leftExpr);
                m_expressions.Add(rightExpr);
            }

            internal CamlLogicalOperation(ICollection<ICamlExpression> expressions)
            {
                m_expressions = expressions;
            }

            internal override bool IsEmpty
            {
                get { return (m_expressions == null || m_expressions.Count == 0); }
            }

            #region ICamlNestedExpression Members

            /// <summary>
            /// Null expressions are ignored, so Count reflects only the children that were actually
            /// supplied.
            /// </summary>
            public void Add(ICamlExpression expression)
            {
                if (expression != null)
                {
                    m_expressions.Add(expression);
                }
            }

            #endregion

            /// <summary>
            /// CAML logical elements hold two children, so n children render as a right-nested
            /// chain. An opening tag is written before each of the first n-1 children, and all of
            /// them are closed at the end. Example, And over A, B and C: idx 1 and idx 2 are below
            /// 3 and open tags, idx 3 does not, giving
            /// &lt;And&gt;A&lt;And&gt;BC&lt;/And&gt;&lt;/And&gt;.
            /// </summary>
            internal override void Write(TextWriter writer)
            {
                int cnt = m_expressions.Count;
                // With no children, nothing is written, not even the operator tag.
                if (cnt == 0)
                {
                    return;
                }
                // A single child is written alone with no operator tag around it.
                if (cnt == 1)
                {
                    foreach (CamlExpression expr in m_expressions)
                    {
                        expr.Write(writer);
                    }
                }
                else if (cnt >= 2)
                {
                    // idx is the 1-based position of the current child; opened counts the tags
                    // that must be closed at the end.
                    int idx = 0;
                    int opened = 0;
                    // Each entry is cast to CamlExpression while iterating, so every child must be
                    // a CamlExpression instance.
                    foreach (CamlExpression expr in m_expressions)
                    {
                        idx++;
                        if (idx < cnt)
                        {
                            writer.Write("<");
                            writer.Write(Operator);
                            writer.Write(">");
                            opened++;
                        }
                        expr.Write(writer);
                    }
                    // All opened tags are closed together after the last child, which produces the
                    // right-nested shape.
                    for (int i = opened; i > 0; i--)
                    {
                        writer.Write("</");
                        writer.Write(Operator);
                        writer.Write(">");
                    }
                }
            }
        }

        /// <summary>
        /// This class represents a logical AND between one or more expressions
        /// </summary>
        internal class CamlAnd : CamlLogicalOperation
        {
            internal CamlAnd(CamlExpression leftPart, CamlExpression rightPart)
                : base(leftPart, rightPart)
            {
            }

            internal CamlAnd(ICollection<ICamlExpression> expressions)
                : base(expressions)
            {
            }

            /// <summary>
            /// Empty form used by Ands(); children are added afterwards through
            /// ICamlNestedExpression.Add.
            /// </summary>
            internal CamlAnd()
            {
            }

            protected override string Operator
            {
                get { return "And"; }
            }
        }

        /// <summary>
        /// This class represents a logical OR between one or more expressions
        /// </summary>
        internal class CamlOr : CamlLogicalOperation
        {
            internal CamlOr(CamlExpression leftPart, CamlExpression rightPart)
                : base(leftPart, rightPart)
            {
            }

            internal CamlOr(ICollection<ICamlExpression> expressions)
                : base(expressions)
            {
            }

            internal CamlOr()
            {
            }

            protected override string Operator
            {
                get { return "Or"; }
            }
        }

        /// <summary>
        /// This class represents any logical operation between one or more expressions
        /// </summary>
        internal sealed class CamlDynamicLogicalOperation : CamlLogicalOperation
        {
            /// <summary>
            /// Operator name supplied by the caller and written unchanged as the element name.
            /// </summary>
            private readonly string m_operator;

            internal CamlDynamicLogicalOperation(string operatorName, CamlExpression leftPart, CamlExpression rightPart)
                : base(leftPart, rightPart)
            {
                m_operator = operatorName;
            }

            protected override string Operator
            {
                get { return m_operator; }
            }
        }

        /// <summary>
        /// Base for operators whose only operand is a field reference, rendered as
        /// &lt;Op&gt;&lt;FieldRef .../&gt;&lt;/Op&gt;.
        /// </summary>
        internal abstract class CamlSingularyOperator : CamlOperator
        {
            private readonly CamlFieldRef m_fieldRef;

            protected CamlSingularyOperator(CamlFieldRef fieldRef)
            {
                m_fieldRef = fieldRef;
            }

            /// <summary>
            /// The field reference is written in its Where form, so LookupId can appear but
            /// Ascending cannot.
            /// </summary>
            internal override void Write(TextWriter writer)
            {
                writer.Write("<");
                writer.Write(Operator);
                writer.Write(">");
                m_fieldRef.Write(writer);
                writer.Write("</");
                writer.Write(Operator);
                writer.Write(">");
            }
        }

        internal class CamlIsNull : CamlSingularyOperator
        {
            internal CamlIsNull(CamlFieldRef fieldRef)
                : base(fieldRef)
            {
            }

            protected override string Operator
            {
                get { return "IsNull"; }
            }
        }

        internal class CamlIsNotNull : CamlSingularyOperator
        {
            internal CamlIsNotNull(CamlFieldRef fieldRef)
                : base(fieldRef)
            {
            }

            protected override string Operator
            {
                get { return "IsNotNull"; }
            }
        }

        /// <summary>
        /// Works like IsNull and IsNotNull, but with an element name chosen by the caller.
        /// </summary>
        internal sealed class CamlDynamicSingularyOperator : CamlSingularyOperator
        {
            private readonly string m_operator;

            internal CamlDynamicSingularyOperator(string operatorName, CamlFieldRef fieldRef)
                : base(fieldRef)
            {
                m_operator = operatorName;
            }

            protected override string Operator
            {
                get { return m_operator; }
            }
        }

        /// <summary>
        /// Base for comparisons of one field with one value; the rendered order, FieldRef and then
        /// Value, is fixed.
        /// </summary>
        internal abstract class CamlBinaryOperator : CamlOperator
        {
            private readonly CamlFieldRef m_fieldRef;
            private readonly CamlFieldValue m_value;

            internal CamlBinaryOperator(CamlFieldRef fieldRef, CamlFieldValue value)
            {
                m_fieldRef = fieldRef;
                m_value = value;
            }

            /// <summary>
            /// Example: Eq on a field named Status with a Text value Open writes
            /// &lt;Eq&gt;&lt;FieldRef Name="Status"/&gt;&lt;Value
            /// Type="Text"&gt;Open&lt;/Value&gt;&lt;/Eq&gt;.
            /// </summary>
            internal override void Write(TextWriter writer)
            {
                writer.Write("<");
                writer.Write(Operator);
                writer.Write(">");
                m_fieldRef.Write(writer);
                m_value.Write(writer);
                writer.Write("</");
                writer.Write(Operator);
                writer.Write(">");
            }
        }

        internal sealed class CamlEq : CamlBinaryOperator
        {
            internal CamlEq(CamlFieldRef fieldRef, CamlFieldValue value)
                : base(fieldRef, value)
            {
            }

            protected override string Operator
            {
                get { return "Eq"; }
            }
        }

        internal sealed class CamlNeq : CamlBinaryOperator
        {
            internal CamlNeq(CamlFieldRef fieldRef, CamlFieldValue value)
                : base(fieldRef, value)
            {
            }

            protected override string Operator
            {
                get { return "Neq"; }
            }
        }

        internal sealed class CamlContains : CamlBinaryOperator
        {
            internal CamlContains(CamlFieldRef fieldRef, CamlFieldValue value)
                : base(fieldRef, value)
            {
            }

            protected override string Operator
            {
                get { return "Contains"; }
            }
        }

        internal class CamlBeginsWith : CamlBinaryOperator
        {
            internal CamlBeginsWith(CamlFieldRef fieldRef, CamlFieldValue value)
                : base(fieldRef, value)
            {
            }

            protected override string Operator
            {
                get { return "BeginsWith"; }
            }
        }

        internal sealed class CamlDateRangesOverlap : CamlBinaryOperator
        {
            internal CamlDateRangesOverlap(CamlFieldRef fieldRef, CamlFieldValue value)
                : base(fieldRef, value)
            {
            }

            protected override string Operator
            {
                get { return "DateRangesOverlap"; }
            }
        }

        internal sealed class CamlLt : CamlBinaryOperator
        {
            internal CamlLt(CamlFieldRef fieldRef, CamlFieldValue value)
                : base(fieldRef, value)
            {
            }

            protected override string Operator
            {
                get { return "Lt"; }
            }
        }

        internal sealed class CamlGt : CamlBinaryOperator
        {
            internal CamlGt(CamlFieldRef fieldRef, CamlFieldValue value)
                : base(fieldRef, value)
            {
            }

            protected override string Operator
            {
                get { return "Gt"; }
            }
        }

        internal sealed class CamlGeq : CamlBinaryOperator
        {
            internal CamlGeq(CamlFieldRef fieldRef, CamlFieldValue value)
                : base(fieldRef, value)
            {
            }

            protected override string Operator
            {
                get { return "Geq"; }
            }
        }

        internal sealed class CamlLeq : CamlBinaryOperator
        {
            internal CamlLeq(CamlFieldRef fieldRef, CamlFieldValue value)
                : base(fieldRef, value)
            {
            }

            protected override string Operator
            {
                get { return "Leq"; }
            }
        }

        /// <summary>
        /// Renders any two-operand comparison under a caller-supplied element name.
        /// </summary>
        internal sealed class CamlDynamicBinaryOperator : CamlBinaryOperator
        {
            private readonly string m_operator;

            internal CamlDynamicBinaryOperator(string operatorName, CamlFieldRef fieldRef, CamlFieldValue value)
                : base(fieldRef, value)
            {
                m_operator = operatorName;
            }

            protected override string Operator
            {
                get { return m_operator; }
            }
        }

        #endregion

        #region CAML field reference elements

        /// <summary>
        /// Reference to a list field by internal name or by ID. It also carries the metadata
        /// FieldValue uses to choose a Type attribute (AssociatedType, OutputType), plus the flags
        /// written by the Where form (LookupId) and by the OrderBy form (Ascending).
        /// </summary>
        public sealed class CamlFieldRef : CamlElement
        {
            private readonly string m_fieldName;
            /// <summary>
            /// Guid.Empty means no ID was given, and Write then falls back to the name.
            /// </summary>
            private readonly Guid m_fieldId = Guid.Empty;
            /// <summary>
            /// Field type string, taken from SPField.TypeAsString when the query is bound to a
            /// list; FieldValue uses it as the default Type.
            /// </summary>
            private readonly string m_associatedFieldType;
            /// <summary>
            /// Set only for calculated fields, as the name of the calculated result type. When
            /// present, FieldValue prefers it over the field type and may strip value prefixes.
            /// </summary>
            private readonly string m_outputType;
            /// <summary>
            /// Null means the OrderBy form writes no Ascending attribute.
            /// </summary>
            private readonly bool? m_ascending;
            /// <summary>
            /// The only mutable member; the FieldRef overloads that take a lookupId flag set it
            /// after construction.
            /// </summary>
            private bool? m_lookupId;

            internal CamlFieldRef(string name)
                : this(name, null)
            {
            }

            internal CamlFieldRef(string name, string type)
            {
                m_fieldName = name;
                m_associatedFieldType = type;
            }

            internal CamlFieldRef(string name, string type, string outputType)
            {
                m_fieldName = name;
                m_associatedFieldType = type;
                m_outputType = outputType;
            }

            /// <summary>
            /// Name-plus-direction form used for OrderBy entries; it carries no type information.
            /// </summary>
            internal CamlFieldRef(string name, bool ascending)
                : this(name, null)
            {
                m_ascending = ascending;
            }

            internal CamlFieldRef(Guid id)
                : this(id, null)
            {
                m_fieldId = id;
            }

            internal CamlFieldRef(Guid id, string type)
            {
                m_fieldId = id;
                m_associatedFieldType = type;
            }

            internal CamlFieldRef(Guid id, string type, string outputType)
            {
                m_fieldId = id;
                m_associatedFieldType = type;
                m_outputType = outputType;
            }

            internal string AssociatedType
            {
                get { return m_associatedFieldType; }
            }

            internal string OutputType
            {
                get { return m_outputType; }
            }

            public bool? Ascending
            {
                get { return m_ascending; }
            }

            public bool? LookupId
            {
                get { return m_lookupId; }
                set { m_lookupId = value; }
            }

            /// <summary>
            /// The ID is preferred over the name; with neither, a bare &lt;FieldRef/&gt; is
            /// written. The ID uses the braced "B" format, and the name is XML-encoded for use in
            /// an attribute.
            /// </summary>
            internal override void Write(TextWriter writer)
            {
                writer.Write("<FieldRef");
                if (m_fieldId != Guid.Empty)
                {
                    writer.Write(" ID=\"");
                    writer.Write(m_fieldId.ToString("B"));
                    writer.Write("\"");
                }
                else if (!string.IsNullOrEmpty(m_fieldName))
                {
                    writer.Write(" Name=\"");
                    writer.Write(XmlUtility.Encode(m_fieldName));
                    writer.Write("\"");
                }
                // LookupId is written only when it is explicitly true; null and false both produce
                // no attribute.
                if (m_lookupId.GetValueOrDefault(false) == true)
                {
                    writer.Write(" LookupId=\"TRUE\"");
                }
                writer.Write("/>");
            }

            /// <summary>
            /// OrderBy variant of Write. It identifies the field the same way but writes Ascending
            /// instead of LookupId, so a LookupId flag is not rendered inside OrderBy.
            /// </summary>
            internal void WriteForOrderBy(TextWriter writer)
            {
                writer.Write("<FieldRef");
                if (m_fieldId != Guid.Empty)
                {
                    writer.Write(" ID=\"");
                    writer.Write(m_fieldId.ToString("B"));
                    writer.Write("\"");
                }
                else if (!string.IsNullOrEmpty(m_fieldName))
                {
                    writer.Write(" Name=\"");
                    writer.Write(XmlUtility.Encode(m_fieldName));
                    writer.Write("\"");
                }
                if (Ascending.HasValue)
                {
                    writer.Write(" Ascending=\"");
                    writer.Write(Ascending.Value ? "TRUE" : "FALSE");
                    writer.Write("\"");
                }
                writer.Write("/>");
            }
        }

        #endregion

        #region CAML field value elements

        /// <summary>
        /// Typed literal value. The Type is written exactly as given, and the text from the value's
        /// ToString() is XML-encoded as element content; for example, type Number with value 5
        /// gives &lt;Value Type="Number"&gt;5&lt;/Value&gt;.
        /// </summary>
        public sealed class CamlFieldValue : CamlElement
        {
            private readonly string m_type;
            private readonly object m_val;

            internal CamlFieldValue(string type, object val)
            {
                m_type = type;
                m_val = val;
            }

            internal override void Write(TextWriter writer)
            {
                writer.Write("<Value");
                // A null or empty type omits the Type attribute entirely; Eq(string, object) on an
                // unbound query takes this path.
                if (!string.IsNullOrEmpty(m_type))
                {
                    writer.Write(" Type=\"");
                    writer.Write(m_type);
                    writer.Write("\"");
                }
                writer.Write(">");
                // A null value still produces an element, written as an empty <Value></Value>.
                if (m_val != null)
                {
                    writer.Write(XmlUtility.Encode(m_val.ToString()));
                }
                writer.Write("</Value>");
            }
        }

        #endregion

        #region CAML ORDER BY clause

        /// <summary>
        /// This class represents a sequence of CAML fields which should be used
        /// to order the query
        /// </summary>
        internal sealed class CamlOrderBy : CamlElement
        {
            /// <summary>
            /// Sort fields, written in the order they were added.
            /// </summary>
            private List<CamlFieldRef> m_fieldRefs;

            internal CamlOrderBy()
            {
                m_fieldRefs = new List<CamlFieldRef>();
            }

            public bool IsEmpty
            {
                get { return m_fieldRefs == null || m_fieldRefs.Count == 0; }
            }

            /// <summary>
            /// There is no duplicate or null check here, so the same field can be added more than
            /// once.
            /// </summary>
            internal void Add(CamlFieldRef field)
            {
                m_fieldRefs.Add(field);
            }

            internal override void Write(TextWriter writer)
            {
                // An empty list writes nothing at all rather than an empty OrderBy element.
                if (m_fieldRefs.Count > 0)
                {
                    writer.Write("<OrderBy>");
                    foreach (CamlFieldRef fieldRef in m_fieldRefs)
                    {
                        fieldRef.WriteForOrderBy(writer);
                    }

                    writer.Write("</OrderBy>");
                }
            }
        }

        #endregion

        #region Interfaces

        /// <summary>
        /// This interface represents any generic CAML expression that can be used
        /// as a WHERE clause expression
        /// </summary>
        public interface ICamlExpression
        {
        }

        /// <summary>
        /// This interface represents any CAML expression that allows to contain
        /// nested CAML expressions
        /// </summary>
        public interface ICamlNestedExpression : ICamlExpression
        {
            /// <summary>
            /// Lets the results of Ands() and Ors() collect children one at a time; the shown
            /// implementation ignores nulls.
            /// </summary>
            void Add(ICamlExpression expression);
        }
        #endregion

        #endregion

        #region Private static fields

        /// <summary>
        /// Provides logging functionality for this class
        /// </summary>
        private static ILog s_log = LogFactory.GetLogger(typeof(CamlQuery));

        #endregion

        #region Private and internal constants

        private const string c_multiplechoiceDelimiter = ";#";
        /// <summary>
        /// Prefixes that ParsePrefixedFieldValue removes from calculated-field filter values. Each
        /// one applies only when the output type matches, except the error prefix, which is removed
        /// for any type.
        /// </summary>
        private const string c_valuePrefixBoolean = "11_";
        private const string c_valuePrefixNumber = "5_";
        private const string c_valuePrefixString = "8_";
        private const string c_valuePrefixDateTime = "7_";
        private const string c_valuePrefixError = "10_";

        #endregion

        #region Instance State

        /// <summary>
        /// Optional list binding. When set, field lookups add type information and name-based
        /// helpers resolve internal names; when null, names are used as given and carry no type.
        /// </summary>
        private SPList m_list;
        /// <summary>
        /// Starts null; Where replaces it, and CombineWithQueryXml either creates it or wraps it
        /// under And.
        /// </summary>
        private CamlWhere m_where;
        /// <summary>
        /// Starts null; OrderBy and CombineWithQueryXml create it on first use.
        /// </summary>
        private CamlOrderBy m_orderBy;

        #endregion

        #region Instance Initialization

        internal CamlQuery()
        {
        }

        /// <summary>
        /// Copies only the list binding; the parent's Where and OrderBy are not carried over.
        /// </summary>
        internal CamlQuery(CamlQuery parent)
        {
            m_list = parent.m_list;
        }

        internal CamlQuery(SPList list)
        {
            m_list = list;
        }

        #endregion

        #region Properties

        /// <summary>
        /// False whenever the root is empty in CamlWhere's sense, so an And or Or with no children
        /// counts as having no Where clause.
        /// </summary>
        public bool HasWhere
        {
            get { return m_where != null && !m_where.IsEmpty; }
        }

        public bool HasOrderBy
        {
            get { return m_orderBy != null && !m_orderBy.IsEmpty; }
        }

        internal CamlWhere WhereExpression
        {
            get { return m_where; }
        }

        internal CamlOrderBy OrderByExpression
        {
            get { return m_orderBy; }
        }

        #endregion

        #region Operator Helper Factory methods

        /// <summary>
        /// Returns an empty And that callers fill through Add. When it is rendered, zero children
        /// write nothing and one child is written without an And tag.
        /// </summary>
        public ICamlNestedExpression Ands()
        {
            return new CamlAnd();
        }

        public ICamlNestedExpression Ors()
        {
            return new CamlOr();
        }

        #endregion

        #region Common methods

        /// <summary>
        /// Looks up the field in the bound list only to learn its type. The reference keeps the
        /// name exactly as passed, with no conversion to an internal name. For a calculated field,
        /// OutputType holds the enum name of the calculated result type. With no list, or when the
        /// lookup finds nothing, the reference has a null type.
        /// </summary>
        public CamlFieldRef FieldRef(string fieldName)
        {
            string type = null;
            string outputType = null;
            if (m_list != null)
            {
                SPField field = ItemUtility.TryGetField(m_list, fieldName, false);
                if (field != null)
                {
                    type = field.TypeAsString;
                    if (field is SPFieldCalculated)
                    {
                        outputType = ((SPFieldCalculated)field).OutputType.ToString();
                    }
                }
            }
            if (outputType != null)
            {
                return new CamlFieldRef(fieldName, type, outputType);
            }
            else
            {
                return new CamlFieldRef(fieldName, type);
            }
        }

        /// <summary>
        /// Resolves type information first, then sets LookupId so that Write emits LookupId="TRUE"
        /// when the flag is true.
        /// </summary>
        public CamlFieldRef FieldRef(string fieldName, bool lookupId)
        {
            CamlFieldRef fieldRef = FieldRef(fieldName);
            fieldRef.LookupId = lookupId;
            return fieldRef;
        }

        /// <summary>
        /// An explicit type skips the list lookup, so no output type is recorded and prefix
        /// stripping never happens for this reference. A null type falls back to the lookup.
        /// </summary>
        public CamlFieldRef FieldRef(string fieldName, string type)
        {
            if (type == null)
            {
                return FieldRef(fieldName);
            }
            else
            {
                return new CamlFieldRef(fieldName, type);
            }
        }

        /// <summary>
        /// Same lookup as the name form, but keyed by field ID; the written FieldRef uses the ID
        /// attribute.
        /// </summary>
        public CamlFieldRef FieldRef(Guid fieldId)
        {
            string type = null;
            string outputType = null;
            if (m_list != null)
            {
                SPField field = ItemUtility.TryGetField(m_list, fieldId);
                if (field != null)
                {
                    type = field.TypeAsString;
                    if (field is SPFieldCalculated)
                    {
                        outputType = ((SPFieldCalculated)field).OutputType.ToString();
                    }
                }
            }
            if (outputType != null)
            {
                return new CamlFieldRef(fieldId, type, outputType);
            }
            else
            {
                return new CamlFieldRef(fieldId, type);
            }
        }

        public CamlFieldRef FieldRef(Guid fieldId, string type)
        {
            if (type == null)
            {
                return FieldRef(fieldId);
            }
            else
            {
                return new CamlFieldRef(fieldId, type);
            }
        }

        /// <summary>
        /// Like the name-based lookupId overload: type resolution first, then the flag.
        /// </summary>
        public CamlFieldRef FieldRef(Guid fieldId, bool lookupId)
        {
            CamlFieldRef fieldRef = FieldRef(fieldId);
            fieldRef.LookupId = lookupId;
            return fieldRef;
        }

        /// <summary>
        /// This public form never strips value prefixes; FieldValue(CamlFieldRef, object) always
        /// does for calculated fields.
        /// </summary>
        public CamlFieldValue FieldValue(CamlFieldRef fieldRef, string fieldType, object value)
        {
            return FieldValue(fieldRef, fieldType, value, false);
        }

        /// <summary>
        /// When fieldType is null, the type is chosen in this order: the reference's output type,
        /// then its associated type, and Text only when there is no reference at all. An explicit
        /// fieldType is used as given, and the value is left unchanged. Prefixes are stripped only
        /// in the output-type branch, and only when removePrefix is true.
        /// </summary>
        internal CamlFieldValue FieldValue(CamlFieldRef fieldRef, string fieldType, object value, bool removePrefix)
        {
            if (fieldType == null)
            {
                if (fieldRef != null)
                {
                    if (!string.IsNullOrEmpty(fieldRef.OutputType))
                    {
                        fieldType = fieldRef.OutputType;

                        if (removePrefix)
                        {
                            value = ParsePrefixedFieldValue(fieldType, value);
                        }
                    }
                    else
                    {
                        // May be null on an unbound query, which leads to a Value with no Type
                        // attribute.
                        fieldType = fieldRef.AssociatedType;
                    }
                }
                else
                {
                    fieldType = "Text";
                }
            }
            return new CamlFieldValue(fieldType, value);
        }

        /// <summary>
        /// Works on the value's string form. The error prefix is removed first, then at most one
        /// type-specific prefix chosen by a case-insensitive match on fieldType. Example: Text with
        /// "8_Open" returns "Open", and Number with "5_12" returns "12". Without a matching prefix,
        /// the original object is returned rather than its string.
        /// </summary>
        private object ParsePrefixedFieldValue(string fieldType, object value)
        {
            string r = (value != null ? value.ToString() : string.Empty);

            if (r.StartsWith(c_valuePrefixError))
            {
                // A value that consists only of the prefix becomes an empty string.
                value = (r.Length > c_valuePrefixError.Length ? r.Substring(c_valuePrefixError.Length) : string.Empty);
            }

            // These checks test r, the string before the error prefix was removed. After an
            // error-prefixed value none of them match, so the error-stripped text is returned.
            if (fieldType.Equals("boolean", StringComparison.OrdinalIgnoreCase) &&
                r.StartsWith(c_valuePrefixBoolean))
            {
                value = (r.Length > c_valuePrefixBoolean.Length ? r.Substring(c_valuePrefixBoolean.Length) : string.Empty);
            }
            else if (fieldType.Equals("text", StringComparison.OrdinalIgnoreCase) &&
                     r.StartsWith(c_valuePrefixString))
            {
                value = (r.Length > c_valuePrefixString.Length ? r.Substring(c_valuePrefixString.Length) : string.Empty);
            }
            else if (fieldType.Equals("datetime", StringComparison.OrdinalIgnoreCase) &&
                     r.StartsWith(c_valuePrefixDateTime))
            {
                value = (r.Length > c_valuePrefixDateTime.Length ? r.Substring(c_valuePrefixDateTime.Length) : string.Empty);
            }
            else if (fieldType.Equals("number", StringComparison.OrdinalIgnoreCase) ||
                     fieldType.Equals("currency", StringComparison.OrdinalIgnoreCase))
            {
                // Number and currency share one prefix; for either type, a value without that
                // prefix is left unchanged.
                if (r.StartsWith(c_valuePrefixNumber))
                {
                    value = (r.Length > c_valuePrefixNumber.Length ? r.Substring(c_valuePrefixNumber.Length) : string.Empty);
                }
            }
            return value;
        }

        /// <summary>
        /// Whenever the reference has an output type, this overload picks that type and strips
        /// prefixes. Text is only the default when fieldRef is null; a reference without type
        /// information gives a null type and therefore no Type attribute.
        /// </summary>
        public CamlFieldValue FieldValue(CamlFieldRef fieldRef, object value)
        {
            string fieldType = "Text";
            if (fieldRef != null)
            {
                if (!string.IsNullOrEmpty(fieldRef.OutputType))
                {
                    fieldType = fieldRef.OutputType;
                    value = ParsePrefixedFieldValue(fieldType, value);
                }
                else
                {
                    fieldType = fieldRef.AssociatedType;
                }
            }
            return new CamlFieldValue(fieldType, value);
        }

        /// <summary>
        /// Bypasses all inference; the caller's type is written as given.
        /// </summary>
        public CamlFieldValue FieldValue(string fieldType, object value)
        {
            return new CamlFieldValue(fieldType, value);
        }
        
        #endregion

        #region Logical Constructors

        /// <summary>
        /// Stores both parts, left first; they render as one &lt;And&gt; with two children.
        /// </summary>
        public CamlExpression And(CamlExpression leftPart, CamlExpression rightPart)
        {
            return new CamlAnd(leftPart, rightPart);
        }

        /// <summary>
        /// The collection is kept by reference, so items added to it later are included when the
        /// query is written.
        /// </summary>
        public CamlExpression And(ICollection<ICamlExpression> expressions)
        {
            return new CamlAnd(expressions);
        }

        public CamlExpression Or(CamlExpression leftPart, CamlExpression rightPart)
        {
            return new CamlOr(leftPart, rightPart);
        }

        public CamlExpression Or(ICollection<ICamlExpression> expressions)
        {
            return new CamlOr(expressions);
        }

        #endregion

        #region Binary Operators Constructors

        public CamlExpression BeginsWith(CamlFieldRef fieldRef, CamlFieldValue value)
        {
            return new CamlBeginsWith(fieldRef, value);
        }

        /// <summary>
        /// The Value's Type comes from the reference, with prefixes stripped for calculated fields
        /// (see FieldValue(CamlFieldRef, object)).
        /// </summary>
        public CamlExpression BeginsWith(CamlFieldRef fieldRef, object value)
        {
            return new CamlBeginsWith(fieldRef, FieldValue(fieldRef, value));
        }

        public CamlExpression Contains(CamlFieldRef fieldRef, CamlFieldValue val)
        {
            return new CamlContains(fieldRef, val);
        }

        public CamlExpression Contains(CamlFieldRef fieldRef, object val)
        {
            return new CamlContains(fieldRef, FieldValue(fieldRef, val));
        }

        public CamlExpression DateRangesOverlap(CamlFieldRef field, CamlFieldValue val)
        {
            return new CamlDateRangesOverlap(field, val);
        }

        public CamlExpression DateRangesOverlap(CamlFieldRef field, object val)
        {
            return new CamlDateRangesOverlap(field, FieldValue(field, val));
        }

        public CamlExpression Eq(CamlFieldRef field, CamlFieldValue val)
        {
            return new CamlEq(field, val);
        }

        public CamlExpression Eq(CamlFieldRef field, object val)
        {
            return Eq(field, FieldValue(field, val));
        }

        /// <summary>
        /// With a bound list, the field is resolved so that the reference uses the internal name
        /// and the value uses TypeAsString; a calculated field's output type is not consulted here.
        /// Without a list, the name is used as given and the Value has no Type attribute.
        /// </summary>
        public CamlExpression Eq(string fieldName, object val)
        {
            if (m_list != null)
            {
                SPField field = GetField(fieldName);
                CamlFieldRef fieldRef = new CamlFieldRef(field.InternalName);
                return Eq(fieldRef, new CamlFieldValue(field.TypeAsString, val));
            }
            return Eq(new CamlFieldRef(fieldName), new CamlFieldValue(null, val));
        }

        public CamlExpression Neq(CamlFieldRef field, CamlFieldValue val)
        {
            return new CamlNeq(field, val);
        }

        public CamlExpression Neq(CamlFieldRef field, object val)
        {
            return new CamlNeq(field, FieldValue(field, val));
        }

        /// <summary>
        /// Mirrors Eq(string, object), but emits Neq.
        /// </summary>
        public CamlExpression Neq(string fieldName, object val)
        {
            if (m_list != null)
            {
                SPField field = GetField(fieldName);
                CamlFieldRef fieldRef = new CamlFieldRef(field.InternalName);
                return Neq(fieldRef, new CamlFieldValue(field.TypeAsString, val));
            }
            return Neq(new CamlFieldRef(fieldName), new CamlFieldValue(null, val));
        }

        public CamlExpression Geq(CamlFieldRef field, CamlFieldValue val)
        {
            return new CamlGeq(field, val);
        }

        public CamlExpression Geq(CamlFieldRef field, object val)
        {
            return new CamlGeq(field, FieldValue(field, val));
        }

        public CamlExpression Gt(CamlFieldRef field, CamlFieldValue val)
        {
            return new CamlGt(field, val);
        }

        public CamlExpression Gt(CamlFieldRef field, object val)
        {
            return new CamlGt(field, FieldValue(field, val));
        }

        public CamlExpression IsNotNull(CamlFieldRef field)
        {
            return new CamlIsNotNull(field);
        }

        public CamlExpression IsNull(CamlFieldRef fieldRef)
        {
            return new CamlIsNull(fieldRef);
        }

        public CamlExpression Leq(CamlFieldRef field, CamlFieldValue val)
        {
            return new CamlLeq(field, val);
        }

        public CamlExpression Leq(CamlFieldRef field, object val)
        {
            return new CamlLeq(field, FieldValue(field, val));
        }

        public CamlExpression Lt(CamlFieldRef field, CamlFieldValue val)
        {
            return new CamlLt(field, val);
        }

        public CamlExpression Lt(CamlFieldRef field, object val)
        {
            return new CamlLt(field, FieldValue(field, val));
        }

        /// <summary>
        /// Wraps raw CAML that is written verbatim inside the Where clause; an empty string makes
        /// the expression count as empty.
        /// </summary>
        public CamlExpression Literal(string xml)
        {
            return new CamlLiteralExpression(xml);
        }

        #endregion

        #region Internal stuff

        /// <summary>
        /// Throws InvalidOperationException when no list is bound. Otherwise it returns whatever
        /// ItemUtility.TryGetField finds, which the OrderBy callers allow to be null.
        /// </summary>
        private SPField GetField(string fieldName)
        {
            if (m_list == null)
            {
                throw new InvalidOperationException("No list defined to get field");
            }
            return ItemUtility.TryGetField(m_list, fieldName, false);
        }

        /// <summary>
        /// A view's Query text holds Where and OrderBy elements without a root, so they are wrapped
        /// in &lt;Query&gt; to form one document before merging.
        /// </summary>
        public void CombineWithView(SPView view)
        {
            CombineWithQueryXml("<Query>" + view.Query + "</Query>");
        }

        /// <summary>
        /// Accepts a Query element, a View with a Query child, or a document whose root is itself
        /// Where or OrderBy. The XPath union picks the root Query or View/Query, and with neither
        /// the whole document is searched. Malformed XML makes LoadXml throw before any state
        /// changes.
        /// </summary>
        public void CombineWithQueryXml(string queryXml)
        {
            if (!string.IsNullOrEmpty(queryXml))
            {
                XmlDocument queryXmlDoc = new XmlDocument();
                queryXmlDoc.LoadXml(queryXml);
                XmlNode queryOrViewNode = queryXmlDoc.SelectSingleNode("Query|View/Query");
                if (queryOrViewNode == null)
                {
                    queryOrViewNode = queryXmlDoc;
                }

                XmlNode whereXmlNode = queryOrViewNode.SelectSingleNode("Where");

                // With no current Where, the incoming one is taken over as a literal. With one,
                // both are joined under And with the incoming literal first, e.g. <And>incoming
                // contents<Eq>...</Eq></And>.
                if (!HasWhere)
                {
                    if (whereXmlNode != null)
                    {
                        m_where = new CamlWhere(Literal(whereXmlNode.InnerXml));
                    }
                }
                else
                {
                    if (whereXmlNode != null)
                    {
                        m_where = new CamlWhere(And(Literal(whereXmlNode.InnerXml), m_where.Expression as CamlExpression));
                    }
                }

                XmlNode orderByXmlNode = queryOrViewNode.SelectSingleNode("OrderBy");
                
                // The OrderBy collection is created even when the incoming XML has none; an empty
                // collection writes nothing.
                if (m_orderBy == null)
                {
                    m_orderBy = new CamlOrderBy();
                }

                if (orderByXmlNode != null)
                {
                    // Incoming sort fields are appended after any already present, and only their
                    // Name attribute is read. An Ascending value of FALSE in any case means
                    // descending, any other non-empty value means ascending, and a missing value
                    // leaves the direction unset.
                    foreach (XmlElement node in orderByXmlNode.SelectNodes("FieldRef"))
                    {
                        string ascending = node.GetAttribute("Ascending");
                        if (string.IsNullOrEmpty(ascending))
                        {
                            m_orderBy.Add(new CamlFieldRef(node.GetAttribute("Name")));
                        }
                        else
                        {
                            m_orderBy.Add(new CamlFieldRef(node.GetAttribute("Name"), !ascending.Equals("FALSE", StringComparison.OrdinalIgnoreCase)));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Writes Where first, then OrderBy, with no enclosing Query element; either part may be
        /// absent.
        /// </summary>
        internal void Write(TextWriter writer)
        {
            if (m_where != null)
            {
                m_where.Write(writer);
            }
            if (m_orderBy != null)
            {
                m_orderBy.Write(writer);
            }
        }

        #endregion

        #region Miscellaneous

        /// <summary>
        /// Renders the tree afresh on every read, so changes made to the query after an earlier
        /// read show up in the next one.
        /// </summary>
        public string Xml
        {
            get
            {
                StringBuilder buffer = new StringBuilder(100);
                TextWriter writer = new StringWriter(buffer);
                Write(writer);
                return buffer.ToString();
            }
        }

        /// <summary>
        /// Replaces any previous Where instead of combining with it. An And or Or passed here can
        /// still be filled afterwards, because the tree is rendered only when Xml is read.
        /// </summary>
        public void Where(ICamlExpression expr)
        {
            m_where = new CamlWhere(expr);
        }

        /// <summary>
        /// Adds a sort field with no direction. With a bound list, the name is replaced by the
        /// field's internal name when the field is found; otherwise the given name is kept.
        /// </summary>
        public void OrderBy(string fieldName)
        {
            if (m_orderBy == null)
            {
                m_orderBy = new CamlOrderBy();
            }
            CamlFieldRef field = null;
            if (m_list != null)
            {
                SPField spField = GetField(fieldName);
                field = new CamlFieldRef(spField != null ? spField.InternalName : fieldName);
            }
            else
            {
                field = new CamlFieldRef(fieldName);
            }
            m_orderBy.Add(field);
        }

        /// <summary>
        /// Resolves the name the same way as the single-argument form, and also records the
        /// direction so that Ascending="TRUE" or "FALSE" is written.
        /// </summary>
        public void OrderBy(string fieldName, bool isAscending)
        {
            if (m_orderBy == null)
            {
                m_orderBy = new CamlOrderBy();
            }
            CamlFieldRef field = null;
            if (m_list != null)
            {
                SPField spField = GetField(fieldName);
                field = new CamlFieldRef(spField != null ? spField.InternalName : fieldName, isAscending);
            }
            else
            {
                field = new CamlFieldRef(fieldName, isAscending);
            }
            m_orderBy.Add(field);
        }

        /// <summary>
        /// Adds the reference as is. It is rendered through WriteForOrderBy, so only its ID or Name
        /// and its Ascending flag appear.
        /// </summary>
        public void OrderBy(CamlFieldRef fieldRefElement)
        {
            if (m_orderBy == null)
            {
                m_orderBy = new CamlOrderBy();
            }
            m_orderBy.Add(fieldRefElement);
        }
        
        /// <summary>
        /// Lets a query be passed wherever a string is expected, rendering it through Xml.
        /// </summary>
        public static implicit operator string(CamlQuery caml)
        {
            return caml.Xml;
        }

        #endregion

        #region Static Factory methods

        public static CamlQuery NewQuery()
        {
            return new CamlQuery();
        }

        /// <summary>
        /// Binding a list enables type lookup and internal-name resolution in the helpers.
        /// </summary>
        public static CamlQuery NewQuery(SPList list)
        {
            return new CamlQuery(list);
        }

        /// <summary>
        /// Parses a string that represents a generic filter. The filter string specifies 
        /// valid CAML query expressions that are then reduced to a well-formed CAML
        /// tree by an internal parser
        /// </summary>
        /// <param name="filter">CAML filter expression</param>
        /// <returns>The root CAML element parsed from the input</returns>
        public static CamlQuery ParseFilter(string filter)
        {
            CamlQuery caml = new CamlQuery();

            return caml;
        }

        /// <summary>
        /// Builds a <see cref="CamlQuery"/> element based on a ASPX Request.QueryString
        /// collection. The query string shall be named using "ListView.3.0" conventions.
        /// 
        /// Essentially, a SortField parameter represents the field by which sorting should be
        /// applied, whereas SortDir must be either "ASC" or "DESC" to define the order.
        /// 
        /// FilterFieldX (starting at X=1) represents a new WHERE expression which filters by
        /// the specified field. Each FilterValueX specifies a string
        /// that represents the filter value applied to the corresponding FilterFieldX.
        /// </summary>
        /// <param name="hctx">The HTTP context object for the current request</param>
        /// <returns>the parsed <see cref="CamlQuery"/> or <b>null</b></returns>
        public static CamlQuery ParseQueryString(HttpContext hctx)
        {
            // Binds to the list of the current SharePoint context and reads the request's query
            // string.
            SPContext spCtx = SPContext.GetContext(hctx);
            return ParseQueryString(spCtx.List, hctx.Request.QueryString);
        }

        /// <summary>
        /// Unbound variant: field names are used as given, and values get no inferred type.
        /// </summary>
        public static CamlQuery ParseQueryString(NameValueCollection collection)
        {
            return ParseQueryString(null, collection);
        }

        /// <summary>
        /// Filter parameters are grouped by field name. All values for one field become an Or of Eq
        /// tests, and the groups are joined with And. Example: FilterField1=Status,
        /// FilterValue1=Open, FilterField2=Status, FilterValue2=Closed, FilterField3=Priority,
        /// FilterValue3=High gives an And holding Or(Eq Status Open, Eq Status Closed) and Eq
        /// Priority High.
        /// </summary>
        public static CamlQuery ParseQueryString(SPList list, NameValueCollection collection)
        {
            CamlQuery caml = new CamlQuery(list);

            if (collection != null)
            {
                Dictionary<string, List<string>> filterFields = new Dictionary<string, List<string>>();

                foreach (string key in collection.AllKeys)
                {
                    // The key must start with FilterField (any case) and have something after it.
                    // 11 is the length of "FilterField", so the remainder is the suffix used to
                    // find the matching value key; FilterField2, for example, pairs with
                    // FilterValue2.
                    if (key != null &&
                        key.StartsWith("FilterField", StringComparison.InvariantCultureIgnoreCase) &&
                        key.Length > 11)
                    {
                        string suffix = key.Substring(11);

                        string fieldName = collection[key];
                        // A missing FilterValue yields null, which is still recorded and later
                        // written as an empty Value.
                        string fieldVal = collection["FilterValue" + suffix];

                        if (filterFields.ContainsKey(fieldName))
                        {
                            List<string> values = filterFields[fieldName];
                            values.Add(fieldVal);
                        }
                        else
                        {
                            List<string> values = new List<string>(1);
                            values.Add(fieldVal);
                            filterFields.Add(fieldName, values);
                        }
                    }
                }

                if (filterFields.Count > 0)
                {
                    ICamlNestedExpression ands = caml.Ands();
                    foreach (string fieldName in filterFields.Keys)
                    {
                        List<string> values = filterFields[fieldName];
                        if (values != null && values.Count > 0)
                        {
                            ICamlExpression oneFieldExpr = null;

                            // Each field is looked up once per group; with a bound list this gives
                            // the values their Type and, for calculated fields, enables prefix
                            // removal.
                            CamlFieldRef fieldRef = caml.FieldRef(fieldName);

                            if (values.Count == 1)
                            {
                                // removePrefix is true so that type prefixes are removed from
                                // calculated-field values before the comparison is built.
                                oneFieldExpr = caml.Eq(fieldRef, 
                                                       caml.FieldValue(fieldRef, null, values[0], true));
                            }
                            else
                            {
                                ICamlNestedExpression ors = caml.Ors();
                                foreach (string val in values)
                                {
                                    ors.Add(caml.Eq(fieldRef, caml.FieldValue(fieldRef, null, val, true)));
                                }
                                oneFieldExpr = ors;
                            }

                            if (oneFieldExpr != null)
                            {
                                ands.Add(oneFieldExpr);
                            }
                        }
                    }
                    // The And becomes the Where root. A single group is written without an And
                    // tag, because a one-child logical operation writes only its child.
                    caml.Where(ands);
                }

                // SortDir ASC in any case sorts ascending, and any other non-empty value sorts
                // descending. Without SortDir, the sort field gets no direction, and SortDir
                // without SortField is ignored.
                string sortField = collection["SortField"];
                string sortDir = collection["SortDir"];
                if (!string.IsNullOrEmpty(sortField))
                {
                    if (!string.IsNullOrEmpty(sortDir))
                    {
                        caml.OrderBy(sortField, sortDir.Equals("ASC", StringComparison.InvariantCultureIgnoreCase));
                    }
                    else
                    {
                        caml.OrderBy(sortField);
                    }
                }
            }
            return caml;
        }
        #endregion

        #region Query generation methods

        /// <summary>
        /// Produces only FieldRef elements, with no ViewFields wrapper; a null array returns null,
        /// and an empty one returns an empty string.
        /// </summary>
        public static string BuildViewFields(params string[] fieldNames)
        {
            return BuildViewFields((IEnumerable<string>)fieldNames);
        }

        public static string BuildViewFields(IEnumerable<string> fieldNames)
        {
            if (fieldNames == null)
            {
                return null;
            }
            StringBuilder buf = new StringBuilder();
            foreach (string fieldName in fieldNames)
            {
                buf.Append("<FieldRef Name=\"");
                buf.Append(fieldName);
                buf.Append("\"/>");
            }
            return buf.ToString();
        }

        /// <summary>
        /// Uses each field's internal name; a null sequence returns null.
        /// </summary>
        public static string BuildViewFields(IEnumerable<SPField> fields)
        {
            if (fields == null)
            {
                return null;
            }
            StringBuilder buf = new StringBuilder();
            foreach (SPField field in fields)
            {
                buf.Append("<FieldRef Name=\"");
                buf.Append(field.InternalName);
                buf.Append("\"/>");
            }
            return buf.ToString();
        }

        public static string BuildViewFields(params Guid[] fieldIds)
        {
            return BuildViewFields((IEnumerable<Guid>)fieldIds);
        }

        /// <summary>
        /// References each field by ID in the braced "B" format; a null sequence returns null.
        /// </summary>
        public static string BuildViewFields(IEnumerable<Guid> fieldIds)
        {
            if (fieldIds == null)
            {
                return null;
            }
            StringBuilder buf = new StringBuilder();
            foreach (Guid fieldId in fieldIds)
            {
                buf.Append("<FieldRef ID=\"");
                buf.Append(fieldId.ToString("B"));
                buf.Append("\"/>");
            }
            return buf.ToString();
        }

        /// <summary>
        /// The enum's zero value yields null, meaning no Scope attribute. Any other value is
        /// written by its enum name, e.g. Scope='Recursive'.
        /// </summary>
        public static string BuildViewAttributes(SPViewScope scope)
        {
            if (scope != default(SPViewScope))
            {
                return String.Format("Scope='{0}'", scope.ToString());
            }
            else return null;
        }

        /// <summary>
        /// Writes the string unchanged inside single quotes; a null scope yields null.
        /// </summary>
        public static string BuildViewAttributes(string scope)
        {
            if (scope != null)
            {
                return String.Format("Scope='{0}'", scope);
            }
            else return null;
        }
        #endregion

    }
}
