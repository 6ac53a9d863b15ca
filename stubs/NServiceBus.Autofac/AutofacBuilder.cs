// Stand-in for NServiceBus.Autofac (not served): lets an NServiceBus 7 endpoint build its
// components, handlers among them, from an existing Autofac lifetime scope.
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using NServiceBus.Container;
using NServiceBus.ObjectBuilder.Common;
using NServiceBus.Settings;

namespace NServiceBus
{
    public class AutofacBuilder : ContainerDefinition
    {
        internal const string ScopeKey = "AutofacBuilder.ExistingLifetimeScope";

        public override ObjectBuilder.Common.IContainer CreateContainer(ReadOnlySettings settings)
        {
            var scope = settings.TryGet(ScopeKey, out ILifetimeScope existing) ? existing : new ContainerBuilder().Build();
            return new AutofacObjectBuilder(scope, false);
        }
    }

    public static class AutofacBuilderExtensions
    {
        public static void ExistingLifetimeScope(this ContainerCustomizations customizations, ILifetimeScope lifetimeScope)
        {
            customizations.Settings.Set(AutofacBuilder.ScopeKey, lifetimeScope);
        }
    }

    class AutofacObjectBuilder : ObjectBuilder.Common.IContainer
    {
        readonly ILifetimeScope scope;
        readonly bool ownsScope;

        public AutofacObjectBuilder(ILifetimeScope scope, bool ownsScope)
        {
            this.scope = scope;
            this.ownsScope = ownsScope;
        }

        public object Build(Type typeToBuild) => scope.Resolve(typeToBuild);

        public ObjectBuilder.Common.IContainer BuildChildContainer() => new AutofacObjectBuilder(scope.BeginLifetimeScope(), true);

        public IEnumerable<object> BuildAll(Type typeToBuild) => ((IEnumerable<object>)scope.Resolve(typeof(IEnumerable<>).MakeGenericType(typeToBuild))).ToList();

        public void Configure(Type component, DependencyLifecycle dependencyLifecycle)
        {
            if (HasComponent(component)) return;
            Update(builder => WithLifecycle(builder.RegisterType(component).As(Services(component)), dependencyLifecycle));
        }

        public void Configure<T>(Func<T> component, DependencyLifecycle dependencyLifecycle)
        {
            if (HasComponent(typeof(T))) return;
            Update(builder => WithLifecycle(builder.Register(c => component()).As(Services(typeof(T))), dependencyLifecycle));
        }

        public void RegisterSingleton(Type lookupType, object instance)
        {
            Update(builder => builder.RegisterInstance(instance).As(lookupType).ExternallyOwned());
        }

        public bool HasComponent(Type componentType) => scope.IsRegistered(componentType);

        public void Release(object instance)
        {
        }

        public void Dispose()
        {
            if (ownsScope) scope.Dispose();
        }

        void Update(Action<ContainerBuilder> register)
        {
            var builder = new ContainerBuilder();
            register(builder);
            builder.Update(scope.ComponentRegistry);
        }

        static Type[] Services(Type component) => component.GetInterfaces().Where(i => i != typeof(IDisposable)).Concat(new[] { component }).ToArray();

        static void WithLifecycle<TLimit, TActivatorData, TStyle>(Autofac.Builder.IRegistrationBuilder<TLimit, TActivatorData, TStyle> registration, DependencyLifecycle lifecycle)
        {
            switch (lifecycle)
            {
                case DependencyLifecycle.SingleInstance:
                    registration.SingleInstance();
                    break;
                case DependencyLifecycle.InstancePerUnitOfWork:
                    registration.InstancePerLifetimeScope();
                    break;
                default:
                    registration.InstancePerDependency();
                    break;
            }
        }
    }
}
