/*
 * Owns the Ninject kernel built from one module. Setting a new module disposes the previous kernel
 * first, so there is one current kernel at a time.
 */
using Ninject;
using Ninject.Modules;

namespace Plugin.Ixtano
{
    /// <summary>
    /// Владелец Dependency Injection контейнера
    /// </summary>
    public class NinjectController
    {
        public NinjectController(NinjectModule module) => SetModule(module);

        public IKernel Kernel { get; private set; }

        public void SetModule(NinjectModule module)
        {
            Kernel?.Dispose();
            Kernel = new StandardKernel(module);
        }

        public void ResetModule() => Kernel.Dispose();
    }
}
