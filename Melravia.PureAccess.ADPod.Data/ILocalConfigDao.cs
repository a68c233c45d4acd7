/*
 * Contract for holding, initializing and saving the local configuration entity.
 */
using Melravia.PureAccess.ADPod.Entity;

namespace Melravia.PureAccess.ADPod.Data
{
    public interface ILocalConfigDao
    {
        LocalConfigEntity LocalConfig { get; set; }
        void InitializeConfig();
        void SaveLocalConfig();
    }
}
