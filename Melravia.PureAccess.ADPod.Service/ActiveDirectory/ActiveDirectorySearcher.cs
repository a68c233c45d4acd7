/*
 * Builds LDAP filter strings on a caller-supplied DirectorySearcher and runs them to find one user
 * by principal name, one group by GUID, all groups, all users, or the users whose memberOf names a
 * given group. Each method overwrites the searcher's Filter and leaves its other settings alone,
 * so the caller controls search root, scope and loaded properties.
 */
using System;
using System.Linq;
using System.Text;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace Melravia.PureAccess.ADPod.Service.ActiveDirectory
{
    // http://social.technet.microsoft.com/wiki/contents/articles/5392.active-directory-ldap-syntax-filters.aspx#Get_all_users
    public class ActiveDirectorySearcher
    {
        /// <summary>
        /// Matches userPrincipalName exactly after escaping the value, and FindOne returns null
        /// when no entry matches.
        /// </summary>
        public static SearchResult GetUser(DirectorySearcher searcher, string username)
        {
            searcher.Filter = "(&(userPrincipalName=" + EscapeFilterValue(username) + "))";
            return searcher.FindOne();
        }

        public static SearchResultCollection GetAllGroups(DirectorySearcher searcher)
        {
            searcher.Filter = "(&(objectCategory=group))";
            return searcher.FindAll();
        }

        /// <summary>
        /// The guid may be given with or without dashes. After dash removal it is cut into
        /// two-digit pairs, so fewer than 32 hex digits throws when the pairs are read.
        /// </summary>
        public static SearchResult GetGroup(DirectorySearcher searcher, string guid)
        {
            // The pairs are reordered because objectGUID stores the first three GUID fields
            // little-endian: pairs 0-3 are reversed, pairs 4-5 and 6-7 are swapped, and pairs 8-15
            // are kept. For example, 00112233-4455-6677-8899-aabbccddeeff becomes
            // \33\22\11\00\55\44\77\66\88\99\aa\bb\cc\dd\ee\ff, which matches the stored binary
            // value byte by byte.
            guid = guid.Replace("-", string.Empty);

            // Convert from string format ("b59a2f55-fc87-4d33-a30c-6cea13c52bf8") to binary format ("\55\2f\9a\b5\87\fc\33\4d\a3\0c\6c\ea\13\c5\2b\f8")
            // split groupsid into 2 hex char pairs
            string[] split = Enumerable.Range(0, guid.Length)
                .Where(i => i % 2 == 0)
                .Select(i => @"\" + guid.Substring(i, 2))
                .ToArray();

            // grab 16 bytes and move to proper UUID format
            string val = split[3] + split[2] + split[1] + split[0] + split[5] + split[4] + split[7] + split[6] + split[8] + split[9] + split[10] + split[11] + split[12] + split[13] + split[14] + split[15];

            // GUID will already have escaped '\' escape characters in it
            searcher.Filter = "(&(objectCategory=group)(objectGUID=" + val + "))";
            return searcher.FindOne();
        }

        public static SearchResultCollection GetAllUsers(DirectorySearcher searcher)
        {
            searcher.Filter = "(&(objectCategory=user))";
            return searcher.FindAll();
        }

        public static SearchResultCollection GetUsersFromGroup(DirectorySearcher searcher, string guid)
        {
            SearchResult group = GetGroup(searcher, guid);
            // Takes the first distinguishedname value of the group found through this same
            // searcher, whose Filter is then replaced. The DN is escaped because it can contain
            // parentheses or backslashes.
            string dn = group.Properties["distinguishedname"][0].ToString();
            searcher.Filter = "(&(objectCategory=user)(memberOf=" + EscapeFilterValue(dn) + "))";
            return searcher.FindAll();
        }

        /// <summary>
        /// Replaces backslash, asterisk, parentheses and NUL with a backslash and two hex digits,
        /// so a*b becomes a\2ab. Each input character is visited once, so an inserted backslash is
        /// never escaped again. A null value returns null, which concatenates into the filter as an
        /// empty string.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            if (value == null)
                return null;
            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append(@"\5c"); break;
                    case '*': escaped.Append(@"\2a"); break;
                    case '(': escaped.Append(@"\28"); break;
                    case ')': escaped.Append(@"\29"); break;
                    case '\0': escaped.Append(@"\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }
    }
}
