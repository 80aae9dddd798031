// Stand-in for System.DirectoryServices, the Windows client library of Active Directory: only
// the members that ADThumbnails calls, doing their work over LDAP with Mono's
// Novell.Directory.Ldap. Paths are LDAP://host[:port]/DN, or the serverless LDAP://DN and
// LDAP://RootDSE, which go to localhost:389.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

    public class DirectoryEntry
    {
        const string OctetString = "1.3.6.1.4.1.1466.115.121.1.40";
        static readonly Dictionary<string, HashSet<string>> binaryAttributes = new Dictionary<string, HashSet<string>>();

        internal readonly string prefix, dn;
        readonly string host, username, password;
        readonly int port = 389;
        PropertyCollection properties;

        public DirectoryEntry(string path) : this(path, null, null) { }
        public DirectoryEntry(string path, string username, string password)
        {
            this.username = username;
            this.password = password;
            string rest = path.Substring(path.IndexOf("://") + 3);
            int slash = rest.IndexOf('/');
            if (slash >= 0 && rest.Substring(0, slash).IndexOf('=') < 0)
            {
                string[] server = rest.Substring(0, slash).Split(':');
                host = server[0];
                if (server.Length > 1) port = int.Parse(server[1]);
                prefix = "LDAP://" + rest.Substring(0, slash + 1);
                rest = rest.Substring(slash + 1);
            }
            else
            {
                host = "localhost";
                prefix = "LDAP://";
            }
            dn = rest.Equals("RootDSE", StringComparison.OrdinalIgnoreCase) ? "" : rest;
        }

        public PropertyCollection Properties
        {
            get
            {
                if (properties == null)
                {
                    LdapConnection conn = Connect();
                    try
                    {
                        properties = new PropertyCollection();
                        foreach (LdapAttribute a in conn.Read(dn).getAttributeSet())
                            properties.Load(a.Name, Values(a, BinaryAttributes(conn)));
                    }
                    finally { conn.Disconnect(); }
                }
                return properties;
            }
        }

        /// <summary>
        /// Replaces each changed property's values on the server; a cleared property is removed.
        /// </summary>
        public void CommitChanges()
        {
            if (properties == null) return;
            var mods = new List<LdapModification>();
            foreach (KeyValuePair<string, PropertyValueCollection> p in properties.values.Where(v => v.Value.changed))
            {
                var attr = new LdapAttribute(p.Key);
                foreach (object v in p.Value.values)
                {
                    if (v is byte[]) attr.addValue(Copy<sbyte>((byte[])v));
                    else attr.addValue(v.ToString());
                }
                mods.Add(new LdapModification(LdapModification.REPLACE, attr));
            }
            if (mods.Count == 0) return;
            LdapConnection conn = Connect();
            try { conn.Modify(dn, mods.ToArray()); }
            finally { conn.Disconnect(); }
            foreach (PropertyValueCollection v in properties.values.Values) v.changed = false;
        }

        internal LdapConnection Connect()
        {
            var conn = new LdapConnection();
            conn.Connect(host, port);
            // Binds only when both a user name and a password are given and otherwise stays
            // anonymous; the Windows class instead uses the logged-on user's credentials when none
            // are given.
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password)) conn.Bind(3, username, password);
            return conn;
        }

        /// <summary>
        /// Names of the attributes whose schema syntax is Octet String, read once per server.
        /// </summary>
        internal HashSet<string> BinaryAttributes(LdapConnection conn)
        {
            lock (binaryAttributes)
            {
                HashSet<string> names;
                if (!binaryAttributes.TryGetValue(host + ":" + port, out names))
                {
                    names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    IEnumerator schemas = conn.FetchSchema(conn.GetSchemaDN()).AttributeSchemas;
                    while (schemas.MoveNext())
                    {
                        var a = (LdapAttributeSchema)schemas.Current;
                        if (a.SyntaxString != null && a.SyntaxString.StartsWith(OctetString)) names.UnionWith(a.Names);
                    }
                    binaryAttributes[host + ":" + port] = names;
                }
                return names;
            }
        }

        internal static object[] Values(LdapAttribute a, HashSet<string> binary)
        {
            if (binary.Contains(LdapAttribute.getBaseName(a.Name)))
                return a.ByteValueArray.Select(b => (object)Copy<byte>(b)).ToArray();
            return a.StringValueArray;
        }

        /// <summary>
        /// Novell.Directory.Ldap holds binary values as sbyte[]: copy them to and from byte[].
        /// </summary>
        static T[] Copy<T>(Array bytes)
        {
            var copy = new T[bytes.Length];
            Buffer.BlockCopy(bytes, 0, copy, 0, bytes.Length);
            return copy;
        }
    }

    public class PropertyCollection
    {
        internal readonly Dictionary<string, PropertyValueCollection> values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal void Load(string name, object[] items) { values[name] = new PropertyValueCollection(items); }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                PropertyValueCollection v;
                if (!values.TryGetValue(propertyName, out v)) values[propertyName] = v = new PropertyValueCollection(new object[0]);
                return v;
            }
        }

        public bool Contains(string propertyName)
        {
            PropertyValueCollection v;
            return values.TryGetValue(propertyName, out v) && v.Count > 0;
        }
    }

    public class PropertyValueCollection
    {
        internal readonly List<object> values;
        internal bool changed;

        internal PropertyValueCollection(object[] items) { values = new List<object>(items); }

        public object Value { get { return values.Count == 0 ? null : values.Count == 1 ? values[0] : values.ToArray(); } }
        public int Count { get { return values.Count; } }
        public object this[int index] { get { return values[index]; } }
        public void Clear() { values.Clear(); changed = true; }
        public int Add(object value) { values.Add(value); changed = true; return values.Count - 1; }
    }

    public class DirectorySearcher
    {
        readonly DirectoryEntry searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            this.searchRoot = searchRoot;
            Filter = "(objectClass=*)";
            PropertiesToLoad = new StringCollection();
            SearchScope = SearchScope.Subtree;
        }

        public string Filter { get; set; }
        /// <summary>Accepted as on Windows; the stand-in server has no size limit to page past.</summary>
        public int PageSize { get; set; }
        public StringCollection PropertiesToLoad { get; private set; }
        public SearchScope SearchScope { get; set; }

        public SearchResultCollection FindAll()
        {
            var results = new SearchResultCollection();
            LdapConnection conn = searchRoot.Connect();
            try
            {
                HashSet<string> binary = searchRoot.BinaryAttributes(conn);
                string[] attributes = PropertiesToLoad.Count > 0 ? PropertiesToLoad.Cast<string>().ToArray() : null;
                var constraints = new LdapSearchConstraints { MaxResults = 0 };
                LdapSearchResults found = conn.Search(searchRoot.dn, (int)SearchScope, Filter, attributes, false, constraints);
                while (found.hasMore())
                {
                    LdapEntry entry = found.next();
                    var properties = new ResultPropertyCollection();
                    foreach (LdapAttribute a in entry.getAttributeSet())
                        properties.Add(a.Name, DirectoryEntry.Values(a, binary));
                    results.Add(new SearchResult(searchRoot.prefix + entry.DN, properties));
                }
            }
            finally { conn.Disconnect(); }
            return results;
        }
    }

    /// <summary>The results are read in full by FindAll; Dispose lets them go.</summary>
    public class SearchResultCollection : ReadOnlyCollectionBase, IDisposable
    {
        internal void Add(SearchResult result) { InnerList.Add(result); }
        public SearchResult this[int index] { get { return (SearchResult)InnerList[index]; } }
        public void Dispose() { InnerList.Clear(); }
    }

    public class SearchResult
    {
        internal SearchResult(string path, ResultPropertyCollection properties)
        {
            Path = path;
            Properties = properties;
        }

        /// <summary>Opens again with new DirectoryEntry(Path), on the server of the search root.</summary>
        public string Path { get; private set; }
        public ResultPropertyCollection Properties { get; private set; }
    }

    /// <summary>
    /// Keyed by lower-case attribute name and enumerated as DictionaryEntry (name, values), as on
    /// Windows. A missing name gives an empty collection.
    /// </summary>
    public class ResultPropertyCollection : DictionaryBase
    {
        internal void Add(string name, object[] values) { InnerHashtable[name.ToLowerInvariant()] = new ResultPropertyValueCollection(values); }

        public ResultPropertyValueCollection this[string name]
        {
            get { return (ResultPropertyValueCollection)InnerHashtable[name.ToLowerInvariant()] ?? new ResultPropertyValueCollection(new object[0]); }
        }
    }

    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        internal ResultPropertyValueCollection(object[] values) { InnerList.AddRange(values); }
        public object this[int index] { get { return InnerList[index]; } }
    }
}
