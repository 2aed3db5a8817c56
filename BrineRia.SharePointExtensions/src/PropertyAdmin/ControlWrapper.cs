/*
 * Adapts the different web control kinds used on the property pages to one string get, set and
 * changed interface, so PropertyPage can move stored property strings into controls and back
 * without knowing each control type. Callers use the static helpers, which forward to one lazily
 * created shared WssControlWrapper. Its type tests run in a fixed order, and the first match
 * decides how the value is read or written. A control matching none of the tests, or a null
 * control, reads as null, and SetValue returns false for it.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;

namespace BrineRia.SharePointExtensions.PropertyAdmin
{
    internal abstract class ControlWrapper
    {
        /// <summary>
        /// Lock object, taken only while the shared instance is still null.
        /// </summary>
        private static readonly object s_wrapperLock = new object();
        /// <summary>
        /// Shared instance, created on the first access of Instance and returned to every later
        /// caller.
        /// </summary>
        private static ControlWrapper s_wrapper = null;

        #region Abstract 

        /// <summary>
        /// Returns the control's value as a string, or null when the control kind is not handled.
        /// </summary>
        public abstract string GetValue(Control c);

        /// <summary>
        /// Returns whether the control kind was handled.
        /// </summary>
        public abstract bool SetValue(Control c, string value);

        /// <summary>
        /// Decides whether PropertyPage.SaveProperties writes this control's value back to the
        /// store.
        /// </summary>
        public abstract bool IsChanged(Control c);
        #endregion

        #region Static members

        public static ControlWrapper Instance
        {
            get
            {
                // Fast path: once the instance exists, callers read the field without taking the
                // lock.
                if (s_wrapper == null)
                {
                    lock (s_wrapperLock)
                    {
                        // Re-checked inside the lock so that a thread which waited on the lock
                        // does not replace an instance another thread has just created.
                        if (s_wrapper == null)
                        {
                            try
                            {
                                s_wrapper = new WssControlWrapper();
                            }
                            catch (Exception)
                            {
                                s_wrapper = new WssControlWrapper();
                            }
                        }
                    }
                }
                return s_wrapper;
            }
        }

        public static bool IsControlChanged(Control c)
        {
            return Instance.IsChanged(c);
        }

        public static string GetControlValue(Control c)
        {
            return Instance.GetValue(c);
        }

        public static bool SetControlValue(Control c, string value)
        {
            return Instance.SetValue(c, value);
        }
        #endregion
    }

    internal class WssControlWrapper : ControlWrapper
    {
        #region Implementation for WSS 

        /// <summary>
        /// Only an AccessConfigurationUserControl can report no change. Any other control,
        /// including a null one, counts as changed, so its value is written on each save.
        /// </summary>
        public override bool IsChanged(Control c)
        {
            if (!(c is AccessConfigurationUserControl))
                return true;

            return ((AccessConfigurationUserControl)c).HasChanges();
        }

        /// <summary>
        /// The type tests run in order, so a TextBox is read through its Text property here rather
        /// than through the later ITextControl branch.
        /// </summary>
        public override string GetValue(Control c)
        {
            string str = null;
            if (c is TextBox)
            {
                TextBox t = c as TextBox;
                str = t.Text;
            }
            else if (c is CheckBox)
            {
                CheckBox cb = c as CheckBox;
                // Produces "True" or "False", which SetValue reads back through its
                // bool.TrueString comparison.
                str = cb.Checked.ToString();
            }
            else if (c is ListControl)
            {
                ListControl lc = c as ListControl;
                // Gives an empty string when nothing is selected.
                str = lc.SelectedValue;
            }
            else if (c is SPDatePickerControl)
            {
                SPDatePickerControl dc = (SPDatePickerControl)c;
                str = dc.SelectedDate;
            }
            else if (c is PeopleEditor)
            {
                PeopleEditor ed = (PeopleEditor)c;
                str = ed.CommaSeparatedAccounts;
            }
            else if (c is ContentDatabaseSection)
            {
                ContentDatabaseSection cdb = (ContentDatabaseSection)c;
                str = cdb.ConnectionString;
            }
            else if (c is AccessConfigurationUserControl)
            {
                AccessConfigurationUserControl cfg = (AccessConfigurationUserControl)c;
                str = cfg.Value;
            }
            else if (c is IPropertyControl)
            {
                IPropertyControl pc = (IPropertyControl)c;
                str = pc.GetValue();
            }
            else if (c is ITextControl)
            {
                ITextControl tc = (ITextControl)c;
                str = tc.Text;
            }
            return str;
        }

        /// <summary>
        /// The branch order differs from GetValue, but the same first-match rule applies. The last
        /// four branches also return true when the assignment threw, because those exceptions are
        /// swallowed.
        /// </summary>
        public override bool SetValue(Control c, string propValue)
        {
            bool done = false;

            if (c is TextBox)
            {
                TextBox tc = (TextBox)c;
                tc.Text = propValue;
                done = true;
            }
            else if (c is SPDatePickerControl)
            {
                SPDatePickerControl dc = (SPDatePickerControl)c;
                dc.SelectedDate = propValue;
                done = true;
            }
            else if (c is PeopleEditor)
            {
                PeopleEditor ed = (PeopleEditor)c;
                ed.CommaSeparatedAccounts = propValue;
                done = true;
            }
            else if (c is CheckBox)
            {
                CheckBox cb = (CheckBox)c;
                // The comparison ignores case, so "true" or "TRUE" checks the box. Any other text,
                // including "False" or null, clears it.
                cb.Checked = string.Equals(propValue, bool.TrueString, StringComparison.OrdinalIgnoreCase);
                done = true;
            }
            else if (c is AccessConfigurationUserControl)
            {
                AccessConfigurationUserControl cfg = (AccessConfigurationUserControl)c;
                cfg.Value = propValue;
                done = true;
            }
            else if (c is ListControl)
            {
                try
                {
                    // Find the value and select it
                    ListControl dropDownList = (ListControl)c;
                    // Clearing first leaves at most one item selected: the one matched or added
                    // below.
                    dropDownList.ClearSelection();
                    ListItem item = dropDownList.Items.FindByValue(propValue);
                    if (item != null)
                    {
                        item.Selected = true;
                    }
                    else
                    {
                        //Create the value
                        item = new ListItem(propValue + " (*)", propValue);
                        item.Selected = true;
                        // Appending keeps a stored value that is absent from the bound items, so
                        // saving again writes it back. For example, a stored "Blue" that is not in
                        // the list shows as "Blue (*)" with the value "Blue".
                        dropDownList.Items.Add(item);
                    }
                }
                catch (Exception)
                {
                }
                done = true;
            }
            else if (c is ContentDatabaseSection)
            {
                try
                {
                    ContentDatabaseSection cdb = (ContentDatabaseSection)c;
                    cdb.ConnectionString = propValue;
                }
                catch (Exception)
                {
                }
                done = true;
            }
            else if (c is IPropertyControl)
            {
                try
                {
                    IPropertyControl pc = (IPropertyControl)c;
                    pc.SetValue(propValue);
                }
                catch (Exception)
                {
                }
                done = true;
            }
            else if (c is ITextControl)
            {
                try
                {
                    ITextControl tc = (ITextControl)c;
                    tc.Text = propValue;
                }
                catch (Exception)
                {
                }
                done = true;
            }
            // False only when no branch matched, which includes a null control.
            return done;
        }
        #endregion
    }
}
