/*
 * Turns Active Directory users into string dictionaries keyed by Pure Access field names,
 * following a field mapping. Each user gets its mapped attributes, a disabled flag taken from
 * userAccountControl, one entry per group, and its objectGUID as hyphenated hex. A user is kept
 * only if firstName, lastName and adGUID are present. A failure on one user is logged and counted,
 * and the loop goes on to the next user.
 */
using Melravia.PureAccess.ADPod.Common;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Melravia.PureAccess.ADPod.Service.Translation
{
    public static class MappingTranslationService
    {
        public static List<Dictionary<string, string>> TranslateUsers(IList<SynchUser> users, ADFieldMapping mapping)
        {
            var SerializablePAUsers = new List<Dictionary<string, string>>();
            LogUtil.Info("Mapping before sending " + users.Count + " users to pure access");
            int invalidUsersCount = 0;
            foreach (var user in users)
            {
                bool isUserDisabled = false;
                try
                {
                    //pair the attributes from the mapping to the user
                    var mappedPaUser = new Dictionary<string, string>();
                    // Only the first value of each mapped AD attribute is used, trimmed; if two
                    // mappings share a PAField, Add throws and the outer catch drops the whole
                    // user.
                    foreach (var paMapping in mapping.Result.adFieldMapping)
                    {
                        if (user.BaseUser.Properties.Contains(paMapping.ADField))
                        {
                            if (user.BaseUser.Properties.Contains(paMapping.ADField) && user.BaseUser.Properties[paMapping.ADField].Count > 0)
                            {
                                mappedPaUser.Add(paMapping.PAField, user.BaseUser.Properties[paMapping.ADField][0].ToString().Trim());
                            }
                            else
                            {
                                LogUtil.Debug("Did not add mapping " + paMapping.ADField + " to user dictionary because the AD user does not have that field");
                            }
                        }
                    }
                    // Bit 0x0002 of userAccountControl is Active Directory's account-disabled
                    // flag: 514 (0x202) sets it and 512 (0x200) does not.
                    if (user.BaseUser.Properties.Contains("userAccountControl") &&
                       user.BaseUser.Properties["userAccountControl"].Count > 0 &&
                       user.BaseUser.Properties["userAccountControl"][0] != null &&
                       (Convert.ToInt32(user.BaseUser.Properties["userAccountControl"][0]) & 0x0002) == 0x0002)
                    {
                        isUserDisabled = true;
                        mappedPaUser.Add("disabled", "1");
                    }
                    else
                    {
                        mappedPaUser.Add("disabled", "0");
                    }

                    //add ADGuid fields.  Each Key/Value represents an AD group's guid
                    foreach (var adGroup in user.Groups)
                    {
                        // Each group key becomes a separate field whose name is the prefix plus
                        // the key: key abc gives field paGroupIdabc with value abc.
                        mappedPaUser.Add("paGroupId" + adGroup.Key, adGroup.Key);
                    }

                    if(mappedPaUser.Count > 0)
                    {
                        //add in objectGuid
                        try
                        {
                            if(user.BaseUser.Properties.Contains("objectGUID") && user.BaseUser.Properties["objectGUID"].Count > 0 && user.BaseUser.Properties["objectGUID"][0] != null)
                            {
                                // BitConverter writes the raw bytes as uppercase hex pairs joined
                                // by hyphens (bytes 0A 1B give 0A-1B), not in the usual Guid text
                                // form.
                                string gUID = BitConverter.ToString((byte[])user.BaseUser.Properties["objectGUID"][0]);
                                mappedPaUser.Add("adGUID", gUID);
                                if (isUserDisabled)
                                {
                                    LogUtil.Info("user " + gUID + " is disabled");
                                }
                            }
                            else
                            {
                                LogUtil.Debug("adGUID is null for this user");
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure here only loses adGUID, so the user then fails the
                            // mandatory check below instead of stopping the loop.
                            LogUtil.Error("Error mapping user.",ex);
                        }
                        //Make sure user is not null and has a value for each of the manadatory mappings
                        if (mappedPaUser.ContainsKey("firstName") && mappedPaUser["firstName"] != null &&
                            mappedPaUser.ContainsKey("lastName") && mappedPaUser["lastName"] != null &&
                            mappedPaUser.ContainsKey("adGUID") && mappedPaUser["adGUID"] != null)
                        {
                            SerializablePAUsers.Add(mappedPaUser);

                        }
                        else
                        {
                            // Missing mandatory values are logged as NULL, and the user is counted
                            // as unmapped instead of being sent.
                            string sFirstName = (mappedPaUser.ContainsKey("firstName") && mappedPaUser["firstName"] != null) ? mappedPaUser["firstName"] : "NULL";
                            string sLastName = (mappedPaUser.ContainsKey("lastName") && mappedPaUser["lastName"] != null) ? mappedPaUser["lastName"] : "NULL";
                            string sGUID = (mappedPaUser.ContainsKey("adGUID") && mappedPaUser["adGUID"] != null) ? mappedPaUser["adGUID"] : "NULL";

                            StringBuilder sb = new StringBuilder();
                            sb.AppendLine("Did not add user because user is missing firstname, lastname, or objectGuid values");
                            sb.AppendLine("firstName = " + sFirstName);
                            sb.AppendLine("lastName = " + sLastName);
                            sb.AppendLine("adGUID = " + sGUID);
                            LogUtil.Debug(sb.ToString());
                            invalidUsersCount++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception, such as a duplicate key or a missing mapping result,
                    // skips only this user.
                    invalidUsersCount++;
                    LogUtil.Debug("Error mapping a user...Continuing", ex);
                }
            }
            LogUtil.Debug("Unmapped User Count: " + invalidUsersCount);
            return SerializablePAUsers;
        }

        /// <summary>
        /// Collects the ADGroupGUID of each group mapping into a local list.
        /// </summary>
        public static void GetGroupNames(ADGroupMapping mapping)
        {
            var groupNames = new List<string>();
            foreach (var groupMapping in mapping.Result.AdGroupMapping)
            {
                groupNames.Add(groupMapping.ADGroupGUID);
            }
        }

    }
}
