// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;

namespace Microsoft.SharePoint.Administration.Claims
{
    /// <summary>
    /// A claim as SharePoint encodes it in login names: "i:0#.w|domain\user" for a Windows account,
    /// "c:0+.w|S-1-..." for a Windows group by SID, "c:0!.s|windows" style for others.
    /// </summary>
    public sealed partial class SPClaim
    {
        private readonly string m_claimType;
        private readonly string m_value;
        private readonly string m_encoded;

        internal SPClaim(string claimType, string value, string encoded)
        {
            m_claimType = claimType;
            m_value = value;
            m_encoded = encoded;
        }

        public string ClaimType
        {
            get { return m_claimType; }
        }

        public string Value
        {
            get { return m_value; }
        }

        public string ToEncodedString()
        {
            return m_encoded;
        }

        /// <summary>
        /// Claim values compare without regard to case.
        /// </summary>
        public static bool EqualClaimValues(string value1, string value2)
        {
            return string.Equals(value1, value2, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return m_encoded;
        }
    }

    /// <summary>
    /// Encodes identifiers as claims and back. Only the Windows identifiers the project uses are known here.
    /// </summary>
    public sealed partial class SPClaimProviderManager
    {
        private static readonly SPClaimProviderManager s_local = new SPClaimProviderManager();

        private SPClaimProviderManager()
        {
        }

        /// <summary>
        /// The manager of the local farm, or null when there is no farm.
        /// </summary>
        public static SPClaimProviderManager Local
        {
            get { return SPFarm.Local == null ? null : s_local; }
        }

        /// <summary>
        /// True for a login name in the encoded claim form: "i:" or "c:", a digit, two flag characters and '|'.
        /// </summary>
        public static bool IsEncodedClaim(string value)
        {
            if (value == null || value.Length < 6)
            {
                return false;
            }
            return (value[0] == 'i' || value[0] == 'c') && value[1] == ':' && char.IsDigit(value[2]) && value.IndexOf('|') >= 4 && value.IndexOf('|') <= 6;
        }

        public SPClaim ConvertIdentifierToClaim(string identifier, SPIdentifierTypes identifierType)
        {
            switch (identifierType)
            {
                case SPIdentifierTypes.WindowsSamAccountName:
                    return new SPClaim(SPClaimTypes.UserLogonName, identifier, "i:0#.w|" + identifier);
                case SPIdentifierTypes.WindowsSecurityGroupSid:
                    return new SPClaim(SPClaimTypes.GroupSid, identifier, "c:0+.w|" + identifier);
                case SPIdentifierTypes.WindowsSecurityGroupName:
                    return new SPClaim(SPClaimTypes.GroupName, identifier, "c:0-.w|" + identifier);
                case SPIdentifierTypes.FormsUser:
                    return new SPClaim(SPClaimTypes.UserLogonName, identifier, "i:0#.f|" + identifier);
                case SPIdentifierTypes.FormsRole:
                    return new SPClaim(SPClaimTypes.Role, identifier, "c:0-.f|" + identifier);
                default:
                    throw new ArgumentException("Identifiers of type " + identifierType + " cannot be converted here.", "identifierType");
            }
        }

        /// <summary>
        /// The identifier in an encoded claim (what follows the last '|'); other values come back as they are.
        /// </summary>
        public string ConvertClaimToIdentifier(string encodedValue)
        {
            if (!IsEncodedClaim(encodedValue))
            {
                return encodedValue;
            }
            return encodedValue.Substring(encodedValue.LastIndexOf('|') + 1);
        }
    }

    public enum SPIdentifierTypes
    {
        WindowsSamAccountName = 0,
        WindowsSecurityGroupSid = 1,
        WindowsSecurityGroupName = 2,
        FormsUser = 3,
        FormsRole = 4,
        EncodedClaim = 5
    }

    /// <summary>
    /// Claim type URIs.
    /// </summary>
    public static partial class SPClaimTypes
    {
        public const string IdentityProvider = "http://schemas.microsoft.com/sharepoint/2009/08/claims/identityprovider";
        public const string UserLogonName = "http://schemas.microsoft.com/sharepoint/2009/08/claims/userlogonname";
        public const string GroupSid = "http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid";
        public const string GroupName = "http://schemas.microsoft.com/sharepoint/2009/08/claims/groupname";
        public const string Role = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role";
    }

    /// <summary>
    /// Values of the identity provider claim.
    /// </summary>
    public static partial class SPIdentityProviderTypes
    {
        public const string Windows = "windows";
        public const string Forms = "forms";
        public const string Trusted = "trusted";
    }
}
