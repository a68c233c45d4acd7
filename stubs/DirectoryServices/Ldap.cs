// Stand-in for the Windows directory libraries (System.DirectoryServices and its
// ActiveDirectory, AccountManagement and Protocols namespaces), which do not run under Mono.
// This file holds what the four share: real LDAP through Mono's Novell.Directory.Ldap. Binds are
// simple binds with the configured user, where Windows would use NTLM or Negotiate.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Novell.Directory.Ldap;

namespace DirectoryServices.StandIn
{
    /// <summary>One LDAP entry: its DN and its attribute values typed as Windows gives them.</summary>
    internal class Entry
    {
        public string DistinguishedName;
        public Dictionary<string, List<object>> Attributes = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

        public string First(string name)
        {
            List<object> values;
            return Attributes.TryGetValue(name, out values) && values.Count > 0 ? values[0] as string : null;
        }

        public IEnumerable<string> All(string name)
        {
            List<object> values;
            if (Attributes.TryGetValue(name, out values))
                foreach (var value in values)
                    yield return value as string;
        }
    }

    /// <summary>
    /// A bound connection to one directory server. Connections stay open for reuse, as Windows
    /// caches them, since Novell's Disconnect races its reader thread, which then ends the process.
    /// </summary>
    internal class Ldap
    {
        public const int Base = LdapConnection.SCOPE_BASE;
        public const int Subtree = LdapConnection.SCOPE_SUB;
        private const string PagedResultsOid = "1.2.840.113556.1.4.319";

        private static readonly Dictionary<string, Ldap> open = new Dictionary<string, Ldap>();
        // Attribute syntaxes by server, read once from its schema partition.
        private static readonly Dictionary<string, Dictionary<string, string>> syntaxes = new Dictionary<string, Dictionary<string, string>>();

        private readonly LdapConnection connection = new LdapConnection();
        private readonly string server;
        private readonly string key;

        private Ldap(string host, int port, string key)
        {
            server = host + ":" + port;
            this.key = key;
            connection.Connect(host, port);
        }

        /// <summary>"host", "host:port" or "LDAP://host[:port][/base]"; the port defaults to 389.</summary>
        public static Ldap Open(string address, string username, string password)
        {
            var host = SplitPath(address)[0];
            int port = 389;
            int colon = host.LastIndexOf(':');
            if (colon >= 0)
            {
                port = int.Parse(host.Substring(colon + 1));
                host = host.Substring(0, colon);
            }
            var key = host + ":" + port + "|" + username + "|" + password;
            lock (open)
            {
                Ldap ldap;
                if (!open.TryGetValue(key, out ldap))
                {
                    ldap = new Ldap(host, port, key);
                    ldap.connection.Bind(LdapConnection.Ldap_V3, username ?? string.Empty, password ?? string.Empty);
                    open[key] = ldap;
                }
                return ldap;
            }
        }

        /// <summary>The base DN a path names after the host, if any.</summary>
        public static string PathBase(string path)
        {
            var parts = SplitPath(path);
            return parts.Length > 1 ? parts[1] : null;
        }

        /// <summary>The host, with its port if given, and then the base DN if the path names one.</summary>
        private static string[] SplitPath(string path)
        {
            var rest = path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? path.Substring(7) : path;
            return rest.Split(new[] { '/' }, 2);
        }

        public string RootAttribute(string name)
        {
            return Search(string.Empty, Base, "(objectClass=*)", new[] { name }, 0)[0].First(name);
        }

        /// <summary>
        /// Reads every entry the search finds, a page of pageSize at a time when pageSize is set;
        /// references to other partitions are passed over.
        /// </summary>
        public List<Entry> Search(string baseDn, int scope, string filter, string[] attributes, int pageSize)
        {
            var entries = new List<Entry>();
            byte[] cookie = new byte[0];
            do
            {
                var controls = new List<LdapControl>();
                if (pageSize > 0)
                    controls.Add(new LdapControl(PagedResultsOid, false, Ber.Signed(Ber.Sequence(Ber.Integer(pageSize), Ber.OctetString(cookie)))));
                LdapControl[] responseControls;
                entries.AddRange(Search(baseDn, scope, filter, attributes, controls.ToArray(), out responseControls));
                cookie = new byte[0];
                foreach (var control in responseControls ?? new LdapControl[0])
                    if (control.ID == PagedResultsOid)
                        cookie = (byte[])Ber.Read(Ber.Unsigned(control.getValue()))[1];
            } while (pageSize > 0 && cookie.Length > 0);
            return entries;
        }

        public List<Entry> Search(string baseDn, int scope, string filter, string[] attributes, LdapControl[] controls, out LdapControl[] responseControls)
        {
            var constraints = (LdapSearchConstraints)connection.SearchConstraints.Clone();
            constraints.ReferralFollowing = false;
            constraints.BatchSize = 0;
            if (controls.Length > 0)
                constraints.setControls(controls);
            var entries = new List<Entry>();
            try
            {
                var results = connection.Search(baseDn, scope, filter, attributes, false, constraints);
                while (results.hasMore())
                {
                    LdapEntry ldapEntry;
                    try
                    {
                        ldapEntry = results.next();
                    }
                    catch (LdapReferralException)
                    {
                        continue;
                    }
                    var entry = new Entry { DistinguishedName = ldapEntry.DN };
                    foreach (LdapAttribute attribute in ldapEntry.getAttributeSet())
                        entry.Attributes[attribute.Name] = Values(attribute);
                    entries.Add(entry);
                }
                responseControls = results.ResponseControls;
            }
            catch (Exception)
            {
                // The next call opens a new connection, in case this one has failed.
                lock (open)
                    open.Remove(key);
                throw;
            }
            return entries;
        }

        /// <summary>Octet strings and SIDs come back as byte[], integers as int, the rest as string.</summary>
        private List<object> Values(LdapAttribute attribute)
        {
            string syntax;
            Syntaxes().TryGetValue(attribute.Name, out syntax);
            var values = new List<object>();
            if (syntax == "2.5.5.10" || syntax == "2.5.5.15" || syntax == "2.5.5.17")
                foreach (sbyte[] value in attribute.ByteValueArray)
                    values.Add(Ber.Unsigned(value));
            else if (syntax == "2.5.5.9")
                foreach (string value in attribute.StringValueArray)
                    values.Add(int.Parse(value));
            else
                values.AddRange(attribute.StringValueArray);
            return values;
        }

        private Dictionary<string, string> Syntaxes()
        {
            lock (syntaxes)
            {
                Dictionary<string, string> bySyntax;
                if (!syntaxes.TryGetValue(server, out bySyntax))
                {
                    bySyntax = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Filled before the search, so the schema's own values are read as strings.
                    syntaxes[server] = bySyntax;
                    var schema = RootAttribute("schemaNamingContext");
                    foreach (var entry in Search(schema, Subtree, "(objectClass=attributeSchema)", new[] { "lDAPDisplayName", "attributeSyntax" }, 500))
                        bySyntax[entry.First("lDAPDisplayName")] = entry.First("attributeSyntax");
                }
                return bySyntax;
            }
        }

        /// <summary>The attribute names a filter tests, such as objectClass in (objectClass=person).</summary>
        public static IEnumerable<string> FilterAttributes(string filter)
        {
            foreach (Match match in Regex.Matches(filter, @"\(([A-Za-z0-9-]+)[:~<>]?[^()]*?="))
                yield return match.Groups[1].Value;
        }
    }

    /// <summary>The little BER the directory controls' values need.</summary>
    internal static class Ber
    {
        public static byte[] Sequence(params byte[][] items)
        {
            var content = new List<byte>();
            foreach (var item in items)
                content.AddRange(item);
            return Element(0x30, content.ToArray());
        }

        public static byte[] Integer(long value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)value);
                value >>= 8;
            } while (!((value == 0 && bytes[0] < 0x80) || (value == -1 && bytes[0] >= 0x80)));
            return Element(0x02, bytes.ToArray());
        }

        public static byte[] OctetString(byte[] value)
        {
            return Element(0x04, value ?? new byte[0]);
        }

        private static byte[] Element(byte tag, byte[] content)
        {
            var bytes = new List<byte> { tag };
            if (content.Length < 0x80)
                bytes.Add((byte)content.Length);
            else
                bytes.AddRange(new byte[] { 0x84, (byte)(content.Length >> 24), (byte)(content.Length >> 16), (byte)(content.Length >> 8), (byte)content.Length });
            bytes.AddRange(content);
            return bytes.ToArray();
        }

        /// <summary>The elements of a sequence: integers as long, octet strings as byte[].</summary>
        public static List<object> Read(byte[] sequence)
        {
            var items = new List<object>();
            int position = 0;
            ReadHeader(sequence, ref position);
            while (position < sequence.Length)
            {
                byte tag = sequence[position];
                int length = ReadHeader(sequence, ref position);
                var content = new byte[length];
                Array.Copy(sequence, position, content, 0, length);
                position += length;
                if (tag == 0x02)
                {
                    long value = content.Length > 0 && content[0] >= 0x80 ? -1 : 0;
                    foreach (var b in content)
                        value = (value << 8) | b;
                    items.Add(value);
                }
                else
                    items.Add(content);
            }
            return items;
        }

        private static int ReadHeader(byte[] bytes, ref int position)
        {
            position++;
            int length = bytes[position++];
            if (length >= 0x80)
            {
                int count = length & 0x7f;
                length = 0;
                for (int i = 0; i < count; i++)
                    length = (length << 8) | bytes[position++];
            }
            return length;
        }

        public static sbyte[] Signed(byte[] bytes)
        {
            return (sbyte[])(Array)bytes;
        }

        public static byte[] Unsigned(sbyte[] bytes)
        {
            var copy = new byte[bytes.Length];
            Buffer.BlockCopy(bytes, 0, copy, 0, bytes.Length);
            return copy;
        }
    }
}
