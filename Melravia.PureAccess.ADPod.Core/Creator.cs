/*
 * Builds a Unity container that maps each service, facade, data-access and manager interface to
 * its concrete class, and hands out resolved instances through Create. Every registration uses
 * ContainerControlledLifetimeManager, so within one Creator each type resolves to a single shared
 * instance, and constructor dependencies such as those of FullSyncManager are filled from those
 * same instances.
 */
#region directive
using Unity;
using Unity.Lifetime;
using Melravia.PureAccess.ADPod.Core.PureAccess;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Service.PureAccess;
using Melravia.PureAccess.ADPod.Service.ActiveDirectory;
using System.Security.Cryptography;
using Util.Security;
using Melravia.PureAccess.ADPod.Service.Translation;
using Melravia.PureAccess.ADPod.Core.ActiveDirectory;
#endregion

namespace Melravia.PureAccess.ADPod.Core
{
    public class Creator
    {

        public Creator()
        {
            Container = new UnityContainer();
            RegisterInterfaces();
        }

        public UnityContainer Container { get; set; }

        public T Create<T>()
        {
            // A container set to null is rebuilt empty, so it carries none of the registrations
            // made by RegisterInterfaces.
            if (Container == null)
                Container = new UnityContainer();
            return Container.Resolve<T>();
        }

        private void RegisterInterfaces()
        {
            // With ContainerControlledLifetimeManager the first resolve creates the instance and
            // every later resolve on this container returns it, so MainService gets the same
            // FullSyncManager on each cycle.
            Container
                .RegisterType<IPureAccessService, PureAccessService>(new ContainerControlledLifetimeManager());
            Container
                .RegisterType<IPureAccessFacade, PureAccessFacade>(new ContainerControlledLifetimeManager());
            Container
                .RegisterType<IPureAccessDao, PureAccessDao>(new ContainerControlledLifetimeManager());
            Container
                .RegisterType<IActiveDirectoryService, ActiveDirectoryService>(new ContainerControlledLifetimeManager());
            Container
                .RegisterType<IActiveDirectoryDao, ActiveDirectoryDao>(new ContainerControlledLifetimeManager());
            Container
                .RegisterType<ADGroupTranslator, ADGroupTranslator>(new ContainerControlledLifetimeManager());
            Container
                .RegisterType<IActiveDirectoryFacade, ActiveDirectoryFacade>(new ContainerControlledLifetimeManager());
            Container
                .RegisterType<ILocalConfigDao, LocalConfigDao>(new ContainerControlledLifetimeManager());
            Container
                .RegisterType<IPureAccessPollManager, PureAccessPollManager>(new ContainerControlledLifetimeManager());
            Container
                .RegisterType<IFullSyncManager, FullSyncManager>(new ContainerControlledLifetimeManager());
            Container
                .RegisterType<Security, Security>(new ContainerControlledLifetimeManager());
            Container
                .RegisterType<RijndaelManaged, RijndaelManaged>(new ContainerControlledLifetimeManager());

        }
    }
}
