/*
 * Declares AuthEntityTranslator as a public class with no members.
 */
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Newtonsoft;
using Newtonsoft.Json;

namespace Melravia.PureAccess.ADPod.Service.Translation
{
    public class AuthEntityTranslator
    {
    }
}
