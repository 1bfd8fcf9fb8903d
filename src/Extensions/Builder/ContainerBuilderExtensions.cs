using Autofac;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Plugin.Sdk.Attributes;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Serilog;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;

namespace Plugin.Sdk.Extensions.Builder
{
    /// <summary>
    /// Содержит шаги регистрации для <see cref="ContainerBuilder"/>
    /// </summary>
    public static class ContainerBuilderExtensions
    {
        /// <summary>
        /// Регистрирует сервисы фронта, учетные данные плагина, кэш и логгер (Serilog Log.Logger)
        /// </summary>
        public static ContainerBuilder AddIiko(this ContainerBuilder builder)
        {
            builder.RegisterInstance(PluginContext.Operations).As<IOperationService>().ExternallyOwned();
            builder.RegisterInstance(PluginContext.Notifications).As<INotificationService>().ExternallyOwned();
            builder.Register(c => c.Resolve<IOperationService>().GetCredentials()).As<ICredentials>().SingleInstance();
            // Each start gets its own cache: the parameterless CachingService shares one across instances.
            builder.Register(_ => new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions()))))
                .As<IAppCache>().SingleInstance();
            builder.Register(_ => Log.Logger).As<ILogger>().ExternallyOwned();
            return builder;
        }

        /// <summary>
        /// Регистрирует процессоры оплаты сборки плагина и передает их фронту после сборки контейнера
        /// </summary>
        public static ContainerBuilder AddAndRegisterPaymentProcessors(this ContainerBuilder builder, Assembly assembly, CompositeDisposable subscription)
            => builder.AddAndRegister<IPaymentProcessor>(assembly, subscription, (operations, processor) => operations.RegisterPaymentSystem(processor));

        /// <summary>
        /// Регистрирует обработчики задач чека сборки плагина и передает их фронту после сборки контейнера
        /// </summary>
        public static ContainerBuilder AddAndRegisterChequeTaskProcessor(this ContainerBuilder builder, Assembly assembly, CompositeDisposable subscription)
            => builder.AddAndRegister<IChequeTaskProcessor>(assembly, subscription, (operations, processor) => operations.RegisterChequeTaskProcessor(processor));

        /// <summary>
        /// Регистрирует сервисы SDK и плагина по их интерфейсам и создает классы с <see cref="PrecreationAttribute"/>;
        /// все они освобождаются вместе с контейнером, привязанным к <paramref name="subscription"/>
        /// </summary>
        public static ContainerBuilder AddAndRegisterSdkServices(this ContainerBuilder builder, Assembly assembly, CompositeDisposable subscription)
        {
            var assemblies = new[] { typeof(ContainerBuilderExtensions).Assembly, assembly }.Distinct().ToArray();

            builder.RegisterAssemblyTypes(assemblies)
                .Where(type => type.Name.EndsWith("Service"))
                .AsImplementedInterfaces()
                .SingleInstance();

            builder.RegisterAssemblyTypes(assemblies)
                .Where(type => type.GetCustomAttribute<PrecreationAttribute>() is not null)
                .AsSelf()
                .SingleInstance()
                .AutoActivate();

            return builder;
        }

        private static ContainerBuilder AddAndRegister<TProcessor>(this ContainerBuilder builder, Assembly assembly,
            CompositeDisposable subscription, Func<IOperationService, TProcessor, IDisposable> register)
            where TProcessor : notnull
        {
            builder.RegisterAssemblyTypes(assembly).AssignableTo<TProcessor>().As<TProcessor>().SingleInstance();
            builder.RegisterBuildCallback(scope =>
            {
                var operations = scope.Resolve<IOperationService>();
                foreach (var processor in scope.Resolve<TProcessor[]>())
                    subscription.Add(register(operations, processor));
            });
            return builder;
        }
    }
}
