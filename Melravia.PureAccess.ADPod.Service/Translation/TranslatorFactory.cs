/*
 * Declares TranslatorFactory as a public class with no members.
 */
using System.DirectoryServices;

namespace Melravia.PureAccess.ADPod.Service.Translation
{
    public class TranslatorFactory
    {
    }
}
