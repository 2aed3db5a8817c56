/*
 * Holds setup parameters in insertion order, with lookups by key or by configuration type that
 * return the first match, and turns them into a SetupConfiguration for the context's definition.
 * Evaluate asks each parameter for its configuration entry, and GetDefaultValue forwards to the
 * parameter found by key.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace BrineRia.SharePointExtensions.Provisioning.Parameters
{
    public sealed class SetupParameterCollection : ICollection<ISetupParameter>
    {
        private List<ISetupParameter> parameters = new List<ISetupParameter>();

        public SetupParameterCollection()
        { }

        public void Add(ISetupParameter item)
        {
            this.parameters.Add(item);
        }

        public void Clear()
        {
            this.parameters.Clear();
        }

        public bool Contains(ISetupParameter item)
        {
            return this.parameters.Contains(item);
        }

        /// <summary>
        /// Keys compare with string.Equals, which is ordinal and case-sensitive; a null key matches
        /// a parameter whose GetKey returns null.
        /// </summary>
        public bool ContainsKey(string key)
        {
            return parameters.FindIndex((ISetupParameter target) => { return MatchKey(target, key); }) >= 0;
        }

        public void CopyTo(ISetupParameter[] array, int arrayIndex)
        {
            this.parameters.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return this.parameters.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(ISetupParameter item)
        {
            return this.parameters.Remove(item);
        }

        public IEnumerator<ISetupParameter> GetEnumerator()
        {
            return this.parameters.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.parameters.GetEnumerator();
        }

        /// <summary>
        /// Add accepts duplicates, so only the first parameter with the key is returned; parameter
        /// is null and the result false when none match.
        /// </summary>
        public bool TryGetByKey(string key, out ISetupParameter parameter)
        {
            parameter = parameters.Find(delegate (ISetupParameter target) { return MatchKey(target, key); });
            return parameter != null;
        }

        public bool TryGetByType(SetupConfigurationType type, out ISetupParameter parameter)
        {
            parameter = parameters.Find(delegate (ISetupParameter target) { return MatchType(target, type); });
            return parameter != null;
        }

        public SetupConfiguration Evaluate(SetupContext ctx)
        {
            SetupConfiguration configuration = new SetupConfiguration(ctx.Definition);
            // The loop variable is typed SetupParameter, so each item is cast; any exception,
            // including a failed cast, ends the loop and the partly filled configuration is
            // returned, so if the third of five parameters throws, only entries from the first two
            // remain.
            try
            {
                foreach (SetupParameter p in this)
                {
                    SetupConfigurationParameter p1 = p.GetConfiguration(ctx);

                    if (p1 != null)
                    {
                        configuration.AddParameter(p1);
                    }
                }
            }
            catch (Exception)
            {

            }
            return configuration;
        }

        private static bool MatchKey(ISetupParameter param, string key)
        {
            return string.Equals(param.GetKey(), key);
        }

        private static bool MatchType(ISetupParameter param, SetupConfigurationType type)
        {
            return param.GetParameterType() == type;
        }

        /// <summary>
        /// Returns null when no parameter has the key, otherwise whatever that parameter's
        /// GetDefaultValue gives, which may itself be null.
        /// </summary>
        internal object GetDefaultValue(SetupContext context, string parameterKey)
        {
            object oldVal = null;
            ISetupParameter param;
            if (this.TryGetByKey(parameterKey, out param))
            {
                oldVal = param.GetDefaultValue(context);
            }

            return oldVal;
        }
    }
}
