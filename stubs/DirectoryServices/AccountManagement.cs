// Stand-in for System.DirectoryServices.AccountManagement, which Mono lacks: a query for every
// group of the domain, read over LDAP (see Ldap.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using DirectoryServices.StandIn;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1
    }

    /// <summary>A server as "host[:port]" and the credentials to bind with.</summary>
    public class PrincipalContext
    {
        /// <summary>
        /// contextType is ignored, so either kind binds to name as an LDAP server, whereas .NET
        /// reads the local machine's account store for Machine.
        /// </summary>
        public PrincipalContext(ContextType contextType, string name, string userName, string password)
        {
            Name = name;
            UserName = userName;
            Password = password;
        }

        internal string Name { get; private set; }
        internal string UserName { get; private set; }
        internal string Password { get; private set; }
    }

    public class Principal
    {
        internal PrincipalContext Context { get; set; }
        internal string Filter { get; set; }

        public string Name { get; private set; }
        public string DistinguishedName { get; private set; }
        public string DisplayName { get; private set; }
        public Guid? Guid { get; private set; }

        internal static Principal From(Entry entry)
        {
            List<object> guid;
            return new Principal
            {
                Name = entry.First("name"),
                DistinguishedName = entry.DistinguishedName,
                DisplayName = entry.First("displayName"),
                Guid = entry.Attributes.TryGetValue("objectGUID", out guid) ? new Guid((byte[])guid[0]) : (Guid?)null
            };
        }
    }

    /// <summary>As a query, matches every group.</summary>
    public class GroupPrincipal : Principal
    {
        public GroupPrincipal(PrincipalContext context)
        {
            Context = context;
            Filter = "(objectClass=group)";
        }
    }

    public class PrincipalSearcher
    {
        private readonly Principal queryFilter;

        public PrincipalSearcher(Principal queryFilter)
        {
            this.queryFilter = queryFilter;
        }

        /// <summary>Every principal of the kind of the query under the default naming context.</summary>
        public PrincipalSearchResult<Principal> FindAll()
        {
            var context = queryFilter.Context;
            var ldap = Ldap.Open(context.Name, context.UserName, context.Password);
            var principals = new List<Principal>();
            foreach (var entry in ldap.Search(ldap.RootAttribute("defaultNamingContext"), Ldap.Subtree, queryFilter.Filter, null, 500))
                principals.Add(Principal.From(entry));
            return new PrincipalSearchResult<Principal>(principals);
        }
    }

    /// <summary>As on Windows, a disposed result can no longer be read.</summary>
    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private List<T> principals;

        internal PrincipalSearchResult(List<T> principals)
        {
            this.principals = principals;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return (principals ?? throw new ObjectDisposedException(GetType().Name)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            principals = null;
        }
    }
}
