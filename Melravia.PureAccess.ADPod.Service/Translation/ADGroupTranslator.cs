/*
 * Builds ADGroup entities from either a DirectorySearcher result set or an AccountManagement
 * principal search, keeping the source order; a null input gives an empty list.
 */
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace Melravia.PureAccess.ADPod.Service.Translation
{
    public class ADGroupTranslator
    {
        public List<ADGroup> Translate(SearchResultCollection searchResults)
        {
            var groups = new List<ADGroup>();
            if (searchResults == null)
                return groups;
            
            // Each result needs a first value for cn, distinguishedName, name and objectGUID, or
            // the initializer throws; the raw objectGUID bytes are passed to the Guid byte-array
            // constructor.
            foreach (SearchResult searchResult in searchResults)
            {
                var adGroup = new ADGroup
                {
                    CommonName = searchResult.Properties["cn"][0].ToString(),
                    DistinguishedName = searchResult.Properties["distinguishedName"][0].ToString(),
                    Name = searchResult.Properties["name"][0].ToString(),
                    GUID = new Guid((byte[])searchResult.Properties["objectGUID"][0])
                };

                groups.Add(adGroup);
            }
            return groups;
        }

        public List<ADGroup> Translate(PrincipalSearchResult<Principal> searchResults)
        {
            var groups = new List<ADGroup>();
            if (searchResults == null)
                return groups;
            
            // Name prefers DisplayName and falls back to the principal's Name; Guid.Value throws
            // when the principal has no GUID, and a null DistinguishedName throws on ToString.
            foreach (Principal group in searchResults)
            {
                var adGroup = new ADGroup
                {
                    CommonName = group.Name.ToString(),
                    DistinguishedName = group.DistinguishedName.ToString(),
                    Name = string.IsNullOrEmpty(group.DisplayName) ? group.Name : group.DisplayName,
                    GUID = group.Guid.Value
                };

                groups.Add(adGroup);
            }
            return groups;
        }
    }
}
