using System;
using System.ComponentModel;

namespace BrineRia.SharePointExtensions.Provisioning.Engine {
	/// <summary>
	/// Base Attribute per gli elementi visibili al motore di setup
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited=true)]
	public abstract class BaseSetupAttribute : Attribute {
		/// <summary>
		/// Name is what RuleAttributeHelper.GetActionName reports for a class that carries this
		/// attribute directly.
		/// </summary>
		private string m_name = null;
		private string m_description = null;

		protected BaseSetupAttribute(string name) {
			this.m_name = name;
		}

		public string Name {
			get { return m_name;}
			set { m_name = value;}
		}

		public string Description {
			get { return m_description;}
			set { m_description = value;}
		}
	}

	/// <summary>
	/// Attribute obbligatoria per la vista di una azione del motore di setup
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=true)]
	public sealed class SetupActionAttribute : BaseSetupAttribute {
		/// <summary>
		/// Several names may be applied to one class, as with the other setup attributes, but
		/// GetActionName uses only the first attribute returned.
		/// </summary>
		public SetupActionAttribute(string name) : base(name) {}
	}

	/// <summary>
	/// Attribute obbligatoria per la vista di un parametro del motore di setup
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=true)]
	public sealed class SetupParameterAttribute : BaseSetupAttribute {
		public SetupParameterAttribute(string name) : base(name) {}
	}

	/// <summary>
	/// Attribute obbligatoria per la vista di un valore del motore di setup
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=true)]
	public sealed class SetupValueAttribute : BaseSetupAttribute {
		public SetupValueAttribute(string name) : base(name) {}
	}

	/// <summary>
	/// Attribute obbligatoria per la vista di una condizione del motore di setup
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=true)]
	public sealed class SetupConditionAttribute : BaseSetupAttribute {
		public SetupConditionAttribute(string name) : base(name) {}
	}

	/// <summary>
	/// Attribute da applicare ad una proprietà di un'oggetto per descriverne il comportamento e le
	/// caratteristiche. 
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple=true)]
	public sealed class SetupPropertyAttribute : Attribute {
		/// <summary>
		/// A null Name keeps the property's DisplayName as the setup key. Only the first
		/// SetupPropertyAttribute on a property is read.
		/// </summary>
		private string m_name = null;
		private string m_description = null;
        private bool m_isRequired = false;

		public SetupPropertyAttribute(string name) {
			this.m_name = name;
            m_isRequired = false;
		}

        /// <summary>
        /// Leaves Name null, so only the required flag takes effect.
        /// </summary>
        public SetupPropertyAttribute(bool isRequired) {
            m_isRequired = isRequired;
        }

        public SetupPropertyAttribute(string name, bool isRequired) {
            this.m_name = name;
            m_isRequired = isRequired;
        }

		public string Name {
			get { return m_name;}
			set { m_name = value;}
		}

		public string Description {
			get { return m_description;}
			set { m_description = value;}
		}

        /// <summary>
        /// A required property with no matching entry makes SetProperties throw
        /// SetupConfigurationException. WriteProperties writes it as "name!" when its value is
        /// null.
        /// </summary>
        public bool IsRequired {
            get { return m_isRequired; }
            set { m_isRequired = value; }
        }
	}

	/// <summary>
	/// Attribute da applicare a un Assembly per definire il prefisso per gli elementi in setup
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple=false)]
	public sealed class RulePrefixAttribute : Attribute {
		private string m_prefix = null;

		public RulePrefixAttribute(string prefix) {
			this.m_prefix = prefix;
		}

		public string Prefix {
			get { return m_prefix;}
			set { m_prefix = value;}
		}
	}
}
