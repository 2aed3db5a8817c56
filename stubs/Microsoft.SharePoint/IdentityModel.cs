// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
// (Microsoft.IdentityModel's claims types, which SharePoint's object model hands out, live here too.)
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Principal;

namespace Microsoft.IdentityModel.Claims
{
    /// <summary>
    /// An identity with claims. Nothing issues claims here: identities of requests are plain Windows or generic ones.
    /// </summary>
    public interface IClaimsIdentity : IIdentity
    {
        ClaimCollection Claims { get; }
    }

    /// <summary>
    /// A claim: its type URI and value.
    /// </summary>
    public partial class Claim
    {
        private readonly string m_claimType;
        private readonly string m_value;

        public Claim(string claimType, string value)
        {
            m_claimType = claimType;
            m_value = value;
        }

        public string ClaimType
        {
            get { return m_claimType; }
        }

        public string Value
        {
            get { return m_value; }
        }
    }

    /// <summary>
    /// The claims of an identity.
    /// </summary>
    public partial class ClaimCollection : IEnumerable<Claim>
    {
        private readonly List<Claim> m_claims = new List<Claim>();

        public void Add(Claim claim)
        {
            m_claims.Add(claim);
        }

        public int Count
        {
            get { return m_claims.Count; }
        }

        public IEnumerator<Claim> GetEnumerator()
        {
            return m_claims.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
