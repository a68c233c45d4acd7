/*
 * Builds a service of type T with a Unity container: the container is kept in Container, the
 * subclass registers its mappings in RegisterInterfaces, and T is then resolved from that same
 * container.
 */
using Melravia.PureAccess.ADPod.Common;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Service.PureAccess;
using Melravia.PureAccess.ADPod.Service.Translation;
using Unity;

namespace Melravia.PureAccess.ADPod.Service.Factories
{
    public abstract class BaseServiceFactory<T>
    {
        public UnityContainer Container { get; set; }

        public T InitializeService()
        {
            return InitializeService(new UnityContainer());
        }

        public T InitializeService(UnityContainer container)
        {
            if (container == null)
            {
                container = new UnityContainer();
            }
            Container = container;

            // Registration has to come after Container is assigned, because subclasses register
            // into that property; a null argument is replaced by a new container first.
            RegisterInterfaces();

            return Container.Resolve<T>();
        }

        
        public abstract void RegisterInterfaces();
    }
}
