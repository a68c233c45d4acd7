/*
 * Describes one directory group by its common name, distinguished name, name and GUID.
 */
namespace Melravia.PureAccess.ADPod.Entity.ActiveDirectory
{
    public class ADGroup
    {
        public string CommonName { get; set; }
        public string DistinguishedName { get; set; }
        public string Name { get; set; }
        public System.Guid GUID { get; set; }
    }
}
