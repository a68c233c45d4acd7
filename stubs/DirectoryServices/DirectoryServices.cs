// Stand-in for System.DirectoryServices, which under Mono hands binary attributes back as text:
// only the members the pod calls, searching a real directory server over LDAP (see Ldap.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using DirectoryServices.StandIn;

namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes
    {
        None = 0,
        Secure = 1,
        ServerBind = 512
    }

    /// <summary>A path such as LDAP://example.test and the credentials to reach it with.</summary>
    public class DirectoryEntry
    {
        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
        {
            Path = path;
            Username = username;
            Password = password;
        }

        internal string Path { get; private set; }
        internal string Username { get; private set; }
        internal string Password { get; private set; }

        public void Close()
        {
        }
    }

    /// <summary>
    /// Searches the subtree under the entry's path, or under the server's default naming context
    /// when the path names only a server.
    /// </summary>
    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            this.searchRoot = searchRoot;
            Filter = "(objectClass=*)";
        }

        public string Filter { get; set; }
        public int PageSize { get; set; }

        public SearchResult FindOne()
        {
            var results = Search();
            return results.Count > 0 ? results[0] : null;
        }

        public SearchResultCollection FindAll()
        {
            return new SearchResultCollection(Search());
        }

        private List<SearchResult> Search()
        {
            var ldap = Ldap.Open(searchRoot.Path, searchRoot.Username, searchRoot.Password);
            var baseDn = Ldap.PathBase(searchRoot.Path) ?? ldap.RootAttribute("defaultNamingContext");
            var results = new List<SearchResult>();
            foreach (var entry in ldap.Search(baseDn, Ldap.Subtree, Filter, null, PageSize))
                results.Add(new SearchResult(entry));
            return results;
        }

        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        internal SearchResult(Entry entry)
        {
            Properties = new ResultPropertyCollection(entry.Attributes);
        }

        public ResultPropertyCollection Properties { get; private set; }
    }

    /// <summary>As on Windows, a disposed collection can no longer be read.</summary>
    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private List<SearchResult> results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            this.results = results;
        }

        public int Count
        {
            get { return Results.Count; }
        }

        private List<SearchResult> Results
        {
            get { return results ?? throw new ObjectDisposedException(GetType().Name); }
        }

        public IEnumerator GetEnumerator()
        {
            return Results.GetEnumerator();
        }

        public void Dispose()
        {
            results = null;
        }
    }

    /// <summary>Attribute values by name, the name matched without regard to case.</summary>
    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, List<object>> attributes;

        internal ResultPropertyCollection(Dictionary<string, List<object>> attributes)
        {
            this.attributes = attributes;
        }

        /// <summary>An attribute the entry does not have gives an empty collection.</summary>
        public ResultPropertyValueCollection this[string name]
        {
            get
            {
                List<object> values;
                return new ResultPropertyValueCollection(attributes.TryGetValue(name, out values) ? values : new List<object>());
            }
        }

        public bool Contains(string propertyName)
        {
            return attributes.ContainsKey(propertyName);
        }
    }

    public class ResultPropertyValueCollection
    {
        private readonly List<object> values;

        internal ResultPropertyValueCollection(List<object> values)
        {
            this.values = values;
        }

        public int Count
        {
            get { return values.Count; }
        }

        public object this[int index]
        {
            get { return values[index]; }
        }
    }
}
