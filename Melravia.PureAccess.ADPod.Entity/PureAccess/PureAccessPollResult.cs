/*
 * Bundles the configuration, the field mappings and the group mappings into one object so they
 * travel together.
 */
namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    public class PureAccessPollResult
    {
        public ADConfiguration Configuration { get; set; }
        public ADFieldMapping FieldMappings { get; set; }
        public ADGroupMapping GroupMappings { get; set; }
    }
}
