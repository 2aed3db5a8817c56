/*
 * Writes values into the property bag of the `SPFile` in the setup context.
 * `DictionarySetupAction` collects arbitrary key/value pairs through
 * `IDynamicProperties.SetValue`, and `FilePropertiesSetupAction` writes every collected pair.
 * `FilePropertySetupAction` writes a single `Key`/`Value` pair. Both actions compare each
 * evaluated value with the stored one. They call `file.Update` only when at least one entry was
 * added or differs, and the result reports whether anything changed.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class DictionarySetupAction : SetupAction, IDynamicProperties
    {
        /// <summary>
        /// One dictionary per action instance. It is filled before execution and reused by every
        /// `Execute` call on that instance.
        /// </summary>
        private Dictionary<string, object> dict = new Dictionary<string, object>();

        protected DictionarySetupAction()
        {
        }

        protected DictionarySetupAction(string name) : base(name)
        {
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, and does not use `ctx`.
        /// </summary>
        protected IDictionary<string, object> GetDictionary(SetupContext ctx)
        {
            return dict;
        }

        /// <summary>
        /// Setting a key that is already present replaces its value, so for duplicate keys the last
        /// value wins.
        /// </summary>
        void IDynamicProperties.SetValue(string key, object val)
        {
            dict[key] = val;
        }
    }

    [SetupAction("FileProperties")]
    public class FilePropertiesSetupAction : DictionarySetupAction
    {
        public FilePropertiesSetupAction() : base("FileProperties")
        {
        }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            IDictionary<string, object> dict = GetDictionary(ctx);
            if (dict == null)
            {
                return SetupActionResult.Create(SetupResultLevel.Ignored);
            }

            SPFile file = ctx.GetSubobject<SPFile>();
            Hashtable fileProps = file.Properties;

            bool changed = false;

            string val;
            object cval;
            foreach (var itm in dict)
            {
                // Each raw value is evaluated against the context as a string on every execution,
                // so the same configured pair can yield different text in different contexts.
                val = CommonUtility.GetValue<string>(ctx, itm.Value);
                if (fileProps.ContainsKey(itm.Key))
                {
                    cval = fileProps[itm.Key];
                    // `object.Equals` compares the stored object with a string. A stored
                    // non-string such as the integer 5 never equals "5", so it is replaced by the
                    // string form and counts as a change.
                    if (!object.Equals(cval, val))
                    {
                        fileProps[itm.Key] = val;
                        changed = true;
                    }
                }
                else
                {
                    fileProps[itm.Key] = val;
                    changed = true;
                }
            }

            // Skipping `Update` when nothing differs lets a repeated run finish without saving the
            // file again.
            if (changed)
            {
                file.Update();
            }

            return SetupActionResult.Create(changed);
        }
    }

    [SetupAction("FileProperty")]
    public class FilePropertySetupAction : SetupAction
    {
        public FilePropertySetupAction()
            : base("FileProperty")
        {
        }

        [Browsable(true)]
        public SetupProperty Key
        {
            get;
            set;
        }

        [Browsable(true)]
        public SetupProperty Value
        {
            get;
            set;
        }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPFile file = ctx.GetSubobject<SPFile>();
            AssertContextObject(ctx, file);
            Hashtable fileProps = file.Properties;
            bool changed = false;

            // Both key and value are evaluated against the context before the comparison.
            string key = ctx.Eval(Key);

            string val = ctx.Eval(Value);

            // The same add-or-compare rule as the multi-value action: a missing key is always
            // added, and an existing one is replaced only when the stored object does not equal
            // the string.
            if (fileProps.ContainsKey(key))
            {
                object cval = fileProps[key];
                if (!object.Equals(cval, val))
                {
                    fileProps[key] = val;
                    changed = true;
                }
            }
            else
            {
                fileProps[key] = val;
                changed = true;
            }

            if (changed)
            {
                file.Update();
            }

            return SetupActionResult.Create(changed);
        }
    }
}
