/*
 * A panel that shows a SharePoint field's own editing control in New mode, bound to a new item
 * from the list, for entering a filter value. It falls back to a multi-line text box for the field
 * types it excludes. OnInit builds an SPContext, uses reflection on non-public members of
 * SPContext, SPList, SPField and FieldMetadata to attach the item, clear field flags and give the
 * field to the control, then adds one of the two controls. When IsSearch is set, GetField adjusts
 * choice and lookup fields, and SetValue pushes the stored string into the control. List and Field
 * must be set before OnInit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Reflection;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace BrineRia.SharePointExtensions.Pages {
    public sealed class SPFieldRenderer : Panel {

        private BaseFieldControl _bfc;
        private SPList _list;
        private SPField _spField;

        private TextBox _tbox;
        private string _value;
        /// <summary>
        /// Defaults to true, so choice and lookup fields are adjusted for searching unless a caller
        /// turns this off.
        /// </summary>
        private bool _isSearch = true;

        private Type _tList;
        private Type _tFieldMetaData;
        private Type _tSPField;
        private Type _tSPContext;

        /// <summary>
        /// These handles are resolved once per instance in the constructor. If a member name is not
        /// found, the handle is null and the later Invoke or SetValue call throws.
        /// </summary>
        private MethodInfo _miSetBoolValue;
        private MethodInfo _miSetFieldAttributeValue;

        private FieldInfo _fiSpField;
        private FieldInfo _fiContextItem;
        private FieldInfo _fiContextItemIdSet;
        private FieldInfo _fiListPermission;

        public SPFieldRenderer() {

            _tFieldMetaData = typeof(FieldMetadata);
            _fiSpField = _tFieldMetaData.GetField("m_fld", BindingFlags.Instance | BindingFlags.NonPublic);

            _tSPField = typeof(SPField);
            _tSPContext = typeof(SPContext);

            _miSetBoolValue = _tSPField.GetMethod("SetFieldBoolValue", BindingFlags.Instance | BindingFlags.NonPublic); // Add methods that need explicitly setting
            _miSetFieldAttributeValue = _tSPField.GetMethod("SetFieldAttributeValue", BindingFlags.Instance | BindingFlags.NonPublic); // Add methods that need explicitly setting

            _fiContextItem = _tSPContext.GetField("m_item", BindingFlags.Instance | BindingFlags.NonPublic);
            _fiContextItemIdSet = _tSPContext.GetField("m_isItemIdSet", BindingFlags.Instance | BindingFlags.NonPublic);

            _tList = typeof(SPList);
            _fiListPermission = _tList.GetField("m_EffectivePermMask", BindingFlags.Instance | BindingFlags.NonPublic);
        }

        public SPList List {
            get { return _list; }
            set { _list = value; }
        }

        public SPField Field {
            get { return _spField; }
            set { _spField = value; }
        }

        /// <summary>
        /// With a field control, the control's value object is converted through
        /// GetValidatedString, and a null value gives null. Otherwise the text box's text is
        /// returned, or the stored string if OnInit has not run yet.
        /// </summary>
        public string Value {
            get { 
                string strValue = null;

                if (_bfc != null) {
                    object value = _bfc.Value;
                    if (value != null) {
                        strValue = _spField.GetValidatedString(value);
                    }
                } else {
                    if (_tbox != null) {
                        strValue = _tbox.Text;
                    } else {
                        strValue = _value;
                    }
                }

                return strValue;
            }
            // Only stores the string. After OnInit the field control picks it up only through
            // SetValue on a first-load render, and the text box ignores it.
            set { _value = value; }
        }

        public bool IsSearch {
            get { return _isSearch; }
            set { _isSearch = value; }
        }


        /// <summary>
        /// Without a field control, for example when the text box is used, the value always counts
        /// as valid.
        /// </summary>
        public bool IsValid {
            get {
                if (_bfc != null) {
                    return _bfc.IsValid;
                }

                return true;
            }
        }

        public void Validate() {
            if (_bfc != null) {
                _bfc.Validate();
            }
        }

        protected override void OnInit(EventArgs e) {
            base.OnLoad(e);

            SPField f = null;

            SPWeb web = _list.ParentWeb;
            // A context for the list with item ID 0. The same context object is later given to the
            // field control as both RenderContext and ItemContext.
            SPContext c = SPContext.GetContext(Context, 0, _list.ID, web);

            SPItem newItem = _list.Items.Add();

            // Writes the new item and a true flag into the context's private m_item and
            // m_isItemIdSet fields.
            _fiContextItem.SetValue(c, newItem);
            _fiContextItemIdSet.SetValue(c, true);

            SPList l = c.List;

            // If the permission check fails, the AddListItems bit is ORed into the value held in
            // the list object's private m_EffectivePermMask field.
            if (!l.DoesUserHavePermissions(SPBasePermissions.AddListItems)) {
                SPBasePermissions p = (SPBasePermissions)_fiListPermission.GetValue(l);
                p |= SPBasePermissions.AddListItems;
                _fiListPermission.SetValue(l, p);
            }

            f = GetField();

            // Clears Sealed, Hidden, Required and ReadOnly through the non-public setter on the
            // field object returned by GetField. These changes go to that object, not to the
            // list's stored field.
            _miSetBoolValue.Invoke(f, new object[] { "Sealed", false });
            _miSetBoolValue.Invoke(f, new object[] { "Hidden", false });
            _miSetBoolValue.Invoke(f, new object[] { "Required", false });
            _miSetBoolValue.Invoke(f, new object[] { "ReadOnly", false });

            f.ShowInEditForm = true;

            // Integer, File, Computed, Calculated and Attachments fields, and the _CopySource and
            // _ModerationStatus fields, get no field control, so they fall through to the text
            // box.
            if (f.Type != SPFieldType.Integer && 
                f.Type != SPFieldType.File &&
                f.Type != SPFieldType.Computed &&
                f.Type != SPFieldType.Calculated &&
                f.Type != SPFieldType.Attachments && 
                !(f.Id.Equals(SPBuiltInFieldId._CopySource)) && 
                (!f.Id.Equals(SPBuiltInFieldId._ModerationStatus))) {

                _bfc = f.FieldRenderingControl;
            }

            if (_bfc != null) {
                // Child IDs derive from the panel ID: "f1" gives "f1spRenderControl" here and
                // "f1_tbox" for the text box.
                _bfc.ID = ID + "spRenderControl";
                _bfc.FieldName = f.InternalName;
                // Stores the adjusted field object in the control's non-public m_fld.
                _fiSpField.SetValue(_bfc, f);
                _bfc.ControlMode = SPControlMode.New;
                _bfc.RenderContext = c;
                _bfc.ItemContext = c;
                Controls.Add(_bfc);
                _bfc.Visible = true;
                SetValue();
            } else {

                _tbox = new TextBox();
                _tbox.TextMode = TextBoxMode.MultiLine;
                _tbox.ID = ID + "_tbox";
                _tbox.Attributes["style"] = "height:50px;width:300px";

                // The text is only seeded on the first request; on postback the text box keeps
                // what was posted. An empty value falls back to the field default, then to an
                // empty string.
                if (!Page.IsPostBack) {

                    if (string.IsNullOrEmpty(_value)) {
                        _value = f.DefaultValue;
                    }

                    if (string.IsNullOrEmpty(_value)) {
                        _value = string.Empty;
                    }

                    _tbox.Text = _value;
                }

                Controls.Add(_tbox);
            }
        }

        /// <summary>
        /// Called by OnInit and again by each SetValue call. A multi-choice field gets a fresh
        /// SPFieldChoice each time, while a lookup field is changed in place on the Field object
        /// itself.
        /// </summary>
        private SPField GetField() {

            SPField f = _spField;

            if (_isSearch) {
                Type fieldType = f.GetType();

                if (fieldType == typeof(SPFieldMultiChoice)) {
                    // The replacement single-choice field keeps the original title and has the
                    // original field ID copied into its ID attribute.
                    SPFieldChoice mc = new SPFieldChoice(_list.Fields, f.Title);
                    _miSetFieldAttributeValue.Invoke(mc, new object[] { "ID", f.Id.ToString() });
                    f = mc;
                } else if (fieldType == typeof(SPFieldLookup)) {
                    SPFieldLookup l = (SPFieldLookup)f;
                    l.AllowMultipleValues = false;
                    l.DefaultValue = string.Empty;
                }

                if (f is SPFieldChoice) {
                    f.DefaultValue = string.Empty;
                }
            }

            return f;
        }

        /// <summary>
        /// Runs from OnInit and again from Render, so on a first request the value is set twice.
        /// Both calls do nothing on postback or when the text box is in use.
        /// </summary>
        private void SetValue() {

            if (_bfc == null || Page.IsPostBack) {
                return;
            } else {

                SPField f = GetField();

                try {
                    object o = null;

                    if (!string.IsNullOrEmpty(_value)) {
                        if (f is SPFieldDateTime) {
                            DateTime dt = DateTime.MinValue;
                            // Text is parsed with RoundtripKind; text that cannot be parsed
                            // becomes DateTime.Now.
                            if (DateTime.TryParse(_value, null, DateTimeStyles.RoundtripKind, out dt)) {
                                o = dt;
                            } else {
                                o = DateTime.Now;
                            }
                        } else if (_isSearch && f is SPFieldLookup) {
                            // In search mode, lookup values have every ";#" removed before
                            // conversion, e.g. "5;#" becomes "5".
                            o = f.GetFieldValue(_value.Replace(";#", string.Empty));
                        } else {
                            o = f.GetFieldValue(_value);
                        }
                    } else {
                        // An empty string uses the field's typed default. A null result, or any
                        // exception in this block, leaves the control's value as it was.
                        o = f.DefaultValueTyped;
                    }
                    
                    if (o != null) {
                        _bfc.Value = o;
                    }
                } catch { }
            }
        }

        protected override void Render(HtmlTextWriter writer) {
            SetValue();
            // Every child is made visible before rendering, whatever earlier code set.
            foreach (Control c in Controls) {
                c.Visible = true;
            }
            base.Render(writer);
        }
    }
}
