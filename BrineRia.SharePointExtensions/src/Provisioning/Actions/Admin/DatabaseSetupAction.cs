/*
 * Setup action that applies a database setup, named by Path, to the database behind Connection
 * through DbSetupService, and passes along extra named values supplied when the action is
 * configured.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;
using BrineRia.Common.Logging;
using BrineRia.Common.Data;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions.Admin
{
    [SetupAction("Database")]
    public sealed class DatabaseSetupAction : SetupAction, IDynamicProperties
    {
        /// <summary>
        /// Filled through IDynamicProperties.SetValue. A repeated key keeps its last value, and
        /// values stay unevaluated until Execute runs.
        /// </summary>
        private Dictionary<string, object> properties = new Dictionary<string, object>();

        public DatabaseSetupAction() : base("Database")
        { }

        [System.ComponentModel.Browsable(true)]
        public Engine.SetupProperty Connection { get; set; }

        [System.ComponentModel.Browsable(true)]
        public Engine.SetupProperty Path { get; set; }

        /// <summary>
        /// Evaluates Connection and Path against the context and resolves each dynamic property to
        /// a string with CommonUtility.GetValue. It passes the properties on as a Hashtable, or as
        /// null when none were set. Any exception is logged as 'Failed' and not rethrown, and the
        /// result is Create(true) in both cases.
        /// </summary>
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            try
            {
                string connectionString = ctx.Eval(Connection);
                string setup = ctx.Eval(Path);

                if (ctx.Log.IsDebugEnabled)
                {
                    ctx.Log.Debug(string.Format("Update database schema with setup {0}", setup));
                }

                System.Collections.IDictionary props = null;
                if (properties != null && properties.Count > 0)
                {
                    props = new System.Collections.Hashtable();
                    foreach (KeyValuePair<string, object> pair in properties)
                    {
                        string v = CommonUtility.GetValue<string>(ctx, pair.Value);
                        props.Add(pair.Key, v);
                    }
                }
                DbSetupService.SetupDatabase(connectionString, setup, props);
            }
            catch (Exception ex)
            {
                ctx.Log.Error("Failed", ex);
            }
            return SetupActionResult.Create(true);
        }

        #region IDynamicProperties Members
        void IDynamicProperties.SetValue(string key, object val)
        {
            this.properties[key] = val;
        }
        #endregion
    }
}
