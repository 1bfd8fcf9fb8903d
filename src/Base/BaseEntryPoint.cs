using Autofac;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using System;
using System.Reactive.Disposables;
using System.Reflection;

namespace Plugin.Sdk.Base
{
    /// <summary>
    /// Базовый класс точки входа: собирает контейнер при создании плагина фронтом и освобождает его при выгрузке
    /// </summary>
    /// <typeparam name="TFrontPlugin">Класс входа плагина; его сборка сканируется при сборке контейнера</typeparam>
    /// <typeparam name="TGeneralConstantsService">Регистрируется как <see cref="IGeneralConstantsService"/></typeparam>
    public abstract class BaseEntryPoint<TFrontPlugin, TGeneralConstantsService> : IDisposable
        where TFrontPlugin : IFrontPlugin, new()
        where TGeneralConstantsService : IGeneralConstantsService
    {
        /// <summary>
        /// Все, что отменяется при выгрузке плагина (контейнер и регистрации во фронте)
        /// </summary>
        protected CompositeDisposable Subscription { get; } = new();

        /// <summary>
        /// Конструктор: собирает контейнер
        /// </summary>
        protected BaseEntryPoint()
        {
            var pluginName = typeof(TFrontPlugin).Name;
            try
            {
                var builder = PreBuild(new ContainerBuilder(), typeof(TFrontPlugin).Assembly);
                builder.RegisterType<TGeneralConstantsService>().As<IGeneralConstantsService>().SingleInstance();
                Subscription.Add(builder.Build());
                Info($"Plugin {pluginName} started");
            }
            catch (Exception ex)
            {
                Error($"Plugin {pluginName} failed to start: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Регистрирует сервисы плагина в контейнере
        /// </summary>
        public abstract ContainerBuilder PreBuild(ContainerBuilder builder, Assembly assembly);

        /// <summary>
        /// Записать информационное сообщение в лог фронта
        /// </summary>
        public abstract void Info(string msg);

        /// <summary>
        /// Записать предупреждение в лог фронта
        /// </summary>
        public abstract void Warn(string msg);

        /// <summary>
        /// Записать ошибку с исключением в лог фронта
        /// </summary>
        public abstract void Error(string msg, Exception ex);

        /// <summary>
        /// Записать ошибку в лог фронта
        /// </summary>
        public abstract void Error(string msg);

        /// <summary>
        /// Освобождает ресурсы плагина
        /// </summary>
        public void Dispose()
        {
            Subscription.Dispose();
            Info($"Plugin {typeof(TFrontPlugin).Name} stopped");
        }
    }
}
