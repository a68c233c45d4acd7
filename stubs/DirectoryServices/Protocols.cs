// Stand-in for System.DirectoryServices.Protocols, which throws NotImplementedException under Mono:
// a search carrying the DirSync control, sent over LDAP (see Ldap.cs). Samba returns DirSync
// entries only when the attributes its filter tests are requested too, so those are added.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DirectoryServices.StandIn;
using Novell.Directory.Ldap;

namespace System.DirectoryServices.Protocols
{
    public enum AuthType
    {
        Anonymous = 0,
        Basic = 1,
        Negotiate = 2,
        Ntlm = 3
    }

    public enum SearchScope
    {
        Base = 0,
        OneLevel = 1,
        Subtree = 2
    }

    [Flags]
    public enum DirectorySynchronizationOptions : long
    {
        None = 0,
        ObjectSecurity = 1,
        ParentsFirst = 2048,
        PublicDataOnly = 8192,
        IncrementalValues = -2147483648
    }

    public class LdapDirectoryIdentifier
    {
        /// <summary>
        /// Both flags are ignored, so connectionless set to true still gives a TCP connection
        /// instead of the UDP one .NET opens.
        /// </summary>
        public LdapDirectoryIdentifier(string server, int portNumber, bool fullyQualifiedDnsHostName, bool connectionless)
        {
            Address = server + ":" + portNumber;
        }

        internal string Address { get; private set; }
    }

    public class LdapSessionOptions
    {
        public int ProtocolVersion { get; set; }
    }

    public class LdapConnection : IDisposable
    {
        private readonly LdapDirectoryIdentifier identifier;
        private Ldap ldap;

        public LdapConnection(LdapDirectoryIdentifier identifier)
        {
            this.identifier = identifier;
            SessionOptions = new LdapSessionOptions();
        }

        public AuthType AuthType { get; set; }
        public NetworkCredential Credential { get; set; }
        public LdapSessionOptions SessionOptions { get; private set; }

        /// <summary>
        /// AuthType is ignored: this is always a simple bind with Credential, or an anonymous one
        /// with empty strings when it is null, where .NET defaults to Negotiate.
        /// </summary>
        public void Bind()
        {
            ldap = Ldap.Open(identifier.Address, Credential == null ? null : Credential.UserName, Credential == null ? null : Credential.Password);
        }

        public DirectoryResponse SendRequest(DirectoryRequest request)
        {
            // Any request other than a search fails this cast, while .NET also sends adds,
            // modifies and deletes.
            var search = (SearchRequest)request;
            if (ldap == null)
                Bind();
            var attributes = search.Attributes.Length == 0 ? null : search.Attributes.Union(Ldap.FilterAttributes(search.Filter)).ToArray();
            var controls = search.Controls.Select(control => new LdapControl(control.Type, control.IsCritical, Ber.Signed(control.GetValue()))).ToArray();
            LdapControl[] responseControls;
            var entries = ldap.Search(search.DistinguishedName, (int)search.Scope, search.Filter, attributes, controls, out responseControls);
            var response = new SearchResponse();
            foreach (var entry in entries)
                response.Entries.Add(new SearchResultEntry { DistinguishedName = entry.DistinguishedName });
            foreach (var control in responseControls ?? new LdapControl[0])
                response.Controls.Add(control.ID == DirSyncRequestControl.Oid
                    ? new DirSyncResponseControl(Ber.Unsigned(control.getValue()))
                    : new DirectoryControl(control.ID, Ber.Unsigned(control.getValue()), control.Critical));
            return response;
        }

        /// <summary>The connection stays open for reuse (see Ldap.cs).</summary>
        public void Dispose()
        {
            ldap = null;
        }
    }

    public abstract class DirectoryRequest
    {
        protected DirectoryRequest()
        {
            Controls = new List<DirectoryControl>();
        }

        public List<DirectoryControl> Controls { get; private set; }
    }

    public class SearchRequest : DirectoryRequest
    {
        public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
        {
            DistinguishedName = distinguishedName;
            Filter = ldapFilter;
            Scope = searchScope;
            Attributes = attributeList ?? new string[0];
        }

        internal string DistinguishedName { get; private set; }
        internal string Filter { get; private set; }
        internal SearchScope Scope { get; private set; }
        internal string[] Attributes { get; private set; }
    }

    public class DirectoryControl
    {
        private readonly byte[] value;

        public DirectoryControl(string type, byte[] value, bool isCritical)
        {
            Type = type;
            this.value = value;
            IsCritical = isCritical;
        }

        public string Type { get; private set; }
        public bool IsCritical { get; private set; }

        public virtual byte[] GetValue()
        {
            return value;
        }
    }

    /// <summary>Asks for the changes since the cookie, or for everything when it is null.</summary>
    public class DirSyncRequestControl : DirectoryControl
    {
        internal const string Oid = "1.2.840.113556.1.4.841";

        public DirSyncRequestControl(byte[] cookie, DirectorySynchronizationOptions option, int attributeCount)
            : base(Oid, Ber.Sequence(Ber.Integer((int)(long)option), Ber.Integer(attributeCount), Ber.OctetString(cookie)), true)
        {
        }
    }

    /// <summary>The cookie to ask with next time, and whether the server holds more changes.</summary>
    public class DirSyncResponseControl : DirectoryControl
    {
        internal DirSyncResponseControl(byte[] value) : base(DirSyncRequestControl.Oid, value, false)
        {
            var items = Ber.Read(value);
            MoreData = (long)items[0] != 0;
            Cookie = (byte[])items[2];
        }

        public byte[] Cookie { get; private set; }
        public bool MoreData { get; private set; }
    }

    public abstract class DirectoryResponse
    {
    }

    public class SearchResponse : DirectoryResponse
    {
        internal SearchResponse()
        {
            Controls = new List<DirectoryControl>();
            Entries = new List<SearchResultEntry>();
        }

        public List<DirectoryControl> Controls { get; private set; }
        public List<SearchResultEntry> Entries { get; private set; }
    }

    public class SearchResultEntry
    {
        public string DistinguishedName { get; internal set; }
    }
}
