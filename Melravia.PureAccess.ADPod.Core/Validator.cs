/*
 * Provides static checks that a group mapping and a field mapping are usable. A valid group
 * mapping has at least one group, and a valid field mapping includes both first and last name.
 */
using System;
using System.Linq;
using Melravia.PureAccess.ADPod.Common;
using Melravia.PureAccess.ADPod.Entity.PureAccess;

namespace Melravia.PureAccess.ADPod.Core
{
    public class Validator
    {
        #region CONSTANTS

        /// <summary>
        /// Compared with upper-cased PAField values, so any casing of firstName or lastName
        /// matches.
        /// </summary>
        public const string FIRST_NAME = "FIRSTNAME";
        public const string LAST_NAME = "LASTNAME";

        #endregion CONSTANTS

        public static bool ValidateMappings(ADGroupMapping groupMapping, ADFieldMapping fieldMapping)
        {
            bool isValid = true;

            // Both checks run and log separately even when the first fails, so the debug log shows
            // every problem.
            if(!ValidateGroupMapping(groupMapping))
            {
                LogUtil.Debug("Group mappings are not valid");
                isValid = false;
            }

            if(!ValidateFieldMapping(fieldMapping))
            {
                LogUtil.Debug("Field mappings are not valid");
                isValid = false;
            }

            return isValid;
        }

        public static bool ValidateGroupMapping(ADGroupMapping groupMapping)
        {
            // A null mapping, result or list counts as invalid, and so does an empty list.
            if(groupMapping?.Result?.AdGroupMapping == null) return false;
            if(groupMapping.Result.AdGroupMapping.Count < 1) return false;

            return true;
        }

        public static bool ValidateFieldMapping(ADFieldMapping fieldMapping)
        {
            if(fieldMapping == null) return false;
            if(fieldMapping.Result?.adFieldMapping == null) return false;
            if(fieldMapping.Result.adFieldMapping.Count < 1) return false;

            // The name comparison ignores case, unlike FullSyncManager, which needs the exact
            // strings "firstName" and "lastName"; a null entry or PAField counts as not mapped.
            bool firstNameMapped = fieldMapping.Result.adFieldMapping.Exists(mapping => mapping?.PAField?.ToUpperInvariant() == FIRST_NAME);
            bool lastNameMapped = fieldMapping.Result.adFieldMapping.Exists(mapping => mapping?.PAField?.ToUpperInvariant() == LAST_NAME);

            if(!firstNameMapped || !lastNameMapped) return false;

            return true;
        }
    }
}
