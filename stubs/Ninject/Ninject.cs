// Stand-in for Ninject, which no registry serves here: the kernel, modules and the binding forms Plugin.Ixtano uses,
// handing the work on to Microsoft.Extensions.DependencyInjection.
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Ninject.Modules;

namespace Ninject
{
    public interface IContext
    {
        IKernel Kernel { get; }
    }

    public interface IKernel : IServiceProvider, IDisposable { }

    public static class KernelExtensions
    {
        /// <summary>
        /// An unbound type throws here even when it is a concrete class, unlike Ninject, which
        /// binds such a class to itself.
        /// </summary>
        public static T Get<T>(this IKernel kernel) => kernel.GetRequiredService<T>();
    }

    public sealed class StandardKernel : IKernel, IContext
    {
        private readonly ServiceProvider provider;

        public StandardKernel(params NinjectModule[] modules)
        {
            var services = new ServiceCollection();
            foreach (var module in modules)
                module.Load(services, this);
            provider = services.BuildServiceProvider();
        }

        public IKernel Kernel => this;
        public object GetService(Type serviceType) => provider.GetService(serviceType);
        public void Dispose() => provider.Dispose();
    }

    public sealed class BindingBuilder<T> where T : class
    {
        private readonly IContext context;
        private Func<IServiceProvider, object> factory;
        private ServiceLifetime lifetime = ServiceLifetime.Transient;

        internal BindingBuilder(IContext context) => this.context = context;

        public BindingBuilder<T> ToMethod(Func<IContext, T> method)
        {
            factory = _ => method(context);
            return this;
        }

        public BindingBuilder<T> ToConstant(T value)
        {
            factory = _ => value;
            lifetime = ServiceLifetime.Singleton;
            return this;
        }

        public BindingBuilder<T> To<TImplementation>() where TImplementation : T
        {
            factory = services => ActivatorUtilities.CreateInstance<TImplementation>(services);
            return this;
        }

        public void InSingletonScope() => lifetime = ServiceLifetime.Singleton;

        internal ServiceDescriptor ToDescriptor() => new ServiceDescriptor(typeof(T), factory, lifetime);
    }
}

namespace Ninject.Modules
{
    public abstract class NinjectModule
    {
        private readonly List<Func<ServiceDescriptor>> bindings = new List<Func<ServiceDescriptor>>();
        private IContext context;

        public abstract void Load();

        protected BindingBuilder<T> Bind<T>() where T : class
        {
            var builder = new BindingBuilder<T>(context);
            bindings.Add(builder.ToDescriptor);
            return builder;
        }

        internal void Load(IServiceCollection services, IContext kernel)
        {
            context = kernel;
            bindings.Clear();
            Load();
            // A type bound twice resolves to its last binding here, unlike Ninject, which throws
            // when more than one binding matches.
            bindings.ForEach(binding => services.Add(binding()));
        }
    }
}
