// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Security;
using System.Security.Permissions;

namespace Microsoft.SharePoint.Security
{
    /// <summary>
    /// Code access permission to use the object model. Mono does not enforce code access security, so demanding
    /// it always succeeds.
    /// </summary>
    [Serializable]
    public sealed partial class SharePointPermission : CodeAccessPermission, IUnrestrictedPermission
    {
        private bool m_unrestricted;

        public SharePointPermission(PermissionState state)
        {
            m_unrestricted = state == PermissionState.Unrestricted;
        }

        public bool ObjectModel { get; set; }

        public bool Impersonate { get; set; }

        public bool UnsafeSaveOnGet { get; set; }

        public bool IsUnrestricted()
        {
            return m_unrestricted;
        }

        public override IPermission Copy()
        {
            SharePointPermission copy = new SharePointPermission(m_unrestricted ? PermissionState.Unrestricted : PermissionState.None);
            copy.ObjectModel = ObjectModel;
            copy.Impersonate = Impersonate;
            copy.UnsafeSaveOnGet = UnsafeSaveOnGet;
            return copy;
        }

        public override IPermission Intersect(IPermission target)
        {
            SharePointPermission other = target as SharePointPermission;
            if (other == null)
            {
                return null;
            }
            SharePointPermission result = new SharePointPermission(m_unrestricted && other.m_unrestricted ? PermissionState.Unrestricted : PermissionState.None);
            result.ObjectModel = ObjectModel && other.ObjectModel;
            result.Impersonate = Impersonate && other.Impersonate;
            result.UnsafeSaveOnGet = UnsafeSaveOnGet && other.UnsafeSaveOnGet;
            return result;
        }

        public override bool IsSubsetOf(IPermission target)
        {
            SharePointPermission other = target as SharePointPermission;
            if (other == null)
            {
                return !m_unrestricted && !ObjectModel && !Impersonate && !UnsafeSaveOnGet;
            }
            return other.m_unrestricted || (!m_unrestricted && (!ObjectModel || other.ObjectModel) && (!Impersonate || other.Impersonate) && (!UnsafeSaveOnGet || other.UnsafeSaveOnGet));
        }

        public override SecurityElement ToXml()
        {
            SecurityElement element = new SecurityElement("IPermission");
            element.AddAttribute("class", GetType().AssemblyQualifiedName);
            element.AddAttribute("version", "1");
            if (m_unrestricted)
            {
                element.AddAttribute("Unrestricted", "true");
            }
            element.AddAttribute("ObjectModel", ObjectModel.ToString());
            element.AddAttribute("Impersonate", Impersonate.ToString());
            element.AddAttribute("UnsafeSaveOnGet", UnsafeSaveOnGet.ToString());
            return element;
        }

        public override void FromXml(SecurityElement elem)
        {
            m_unrestricted = string.Equals(elem.Attribute("Unrestricted"), "true", StringComparison.OrdinalIgnoreCase);
            ObjectModel = string.Equals(elem.Attribute("ObjectModel"), "true", StringComparison.OrdinalIgnoreCase);
            Impersonate = string.Equals(elem.Attribute("Impersonate"), "true", StringComparison.OrdinalIgnoreCase);
            UnsafeSaveOnGet = string.Equals(elem.Attribute("UnsafeSaveOnGet"), "true", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Declares the SharePointPermission a class or member needs.
    /// </summary>
    [Serializable]
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
    public sealed partial class SharePointPermissionAttribute : CodeAccessSecurityAttribute
    {
        public SharePointPermissionAttribute(SecurityAction action) : base(action)
        {
        }

        public bool ObjectModel { get; set; }

        public bool Impersonate { get; set; }

        public bool UnsafeSaveOnGet { get; set; }

        public override IPermission CreatePermission()
        {
            SharePointPermission permission = new SharePointPermission(Unrestricted ? PermissionState.Unrestricted : PermissionState.None);
            permission.ObjectModel = ObjectModel;
            permission.Impersonate = Impersonate;
            permission.UnsafeSaveOnGet = UnsafeSaveOnGet;
            return permission;
        }
    }
}
