/*
 * Wires a front plugin into an Autofac container and routes its logging to the front's plugin log.
 * PreBuild adds front registrations and then scans the given assembly for payment processors,
 * cheque task processors and SDK services, passing Subscription to each step. The four logging
 * overrides forward to PluginContext.Log.
 */
using Autofac;
using Plugin.Sdk.Base;
using Plugin.Sdk.Extensions.Builder;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using System;
using System.Reflection;

namespace Plugin.Sdk
{
    /// <summary>
    /// Базовый класс для входа в SDK
    /// </summary>
    /// <typeparam name="TFrontPlugin"><see cref="IFrontPlugin"/></typeparam>
    /// <typeparam name="TGeneralConstantsService"><see cref="IGeneralConstantsService"/></typeparam>
    public abstract class EntryPointV9<TFrontPlugin, TGeneralConstantsService> : BaseEntryPoint<TFrontPlugin, TGeneralConstantsService>, IFrontPlugin
        where TFrontPlugin : IFrontPlugin, new()
        where TGeneralConstantsService : IGeneralConstantsService
    {
        /// <inheritdoc />
        public override ContainerBuilder PreBuild(ContainerBuilder builder, Assembly assembly)
        {
            // Registration runs in the order written: front types first, then the types found in
            // the assembly.
            builder
                .AddIiko()
                .AddAndRegisterPaymentProcessors(assembly, Subscription)
                .AddAndRegisterChequeTaskProcessor(assembly, Subscription)
                .AddAndRegisterSdkServices(assembly, Subscription);

            return builder;
        }

        /// <inheritdoc />
        public override void Info(string msg) => PluginContext.Log.Info(msg);

        /// <inheritdoc />
        public override void Warn(string msg) => PluginContext.Log.Warn(msg);

        /// <inheritdoc />
        public override void Error(string msg, Exception ex)
        {
            // A null exception goes to the message-only overload, which lets Error(msg) below
            // reuse this method by passing null.
            if (ex is null)
                PluginContext.Log.Error(msg);
            else
                PluginContext.Log.Error(msg, ex);
        }

        /// <inheritdoc />
        public override void Error(string msg)
            => Error(msg, null);
    }
}
