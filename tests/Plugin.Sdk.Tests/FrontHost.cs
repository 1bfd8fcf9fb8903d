/*
 * Sets up a fresh front for each test by filling the static PluginContext with new operation,
 * notification and log services and a temporary configs folder, then creating the plugin. Services
 * are read from TestHandler.Current, the most recently constructed handler. Restart replaces the
 * plugin in the same context, Dispose also deletes the folder, and WaitUntil polls for work that
 * finishes in the background.
 */
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The front's context is static, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Sdk.Tests
{
    /// <summary>The plugin under test, created the way the front creates one.</summary>
    public sealed class TestPlugin : EntryPointV9<TestPlugin, TestConstants>
    {
    }

    public sealed class TestConstants : IGeneralConstantsService
    {
    }

    public sealed class TestPaymentProcessor : IPaymentProcessor
    {
    }

    /// <summary>A plugin's own handler: the way a plugin gets the SDK's services.</summary>
    [Precreation]
    public sealed class TestHandler
    {
        public TestHandler(IExternalDataService externalData, IAssortmentService assortment)
        {
            ExternalData = externalData;
            Assortment = assortment;
            // Static and overwritten by each new handler, so it refers to the most recently
            // constructed one.
            Current = this;
        }

        public static TestHandler Current { get; private set; } = null!;

        public IExternalDataService ExternalData { get; }

        public IAssortmentService Assortment { get; }
    }

    /// <summary>A fresh front with a started plugin.</summary>
    public sealed class FrontHost : IDisposable
    {
        public FrontHost()
        {
            // Property initializers have already run, so these services and the folder exist
            // before the context and the plugin see them.
            PluginContext.Operations = Operations;
            PluginContext.Notifications = Notifications;
            PluginContext.Log = Log;
            PluginContext.Integration.ConfigsDirectoryPath = ConfigsFolder;
            Plugin = new TestPlugin();
        }

        public OperationService Operations { get; } = new();

        public NotificationService Notifications { get; } = new();

        public FrontLog Log { get; } = new();

        public string ConfigsFolder { get; } = Directory.CreateTempSubdirectory().FullName;

        public TestPlugin Plugin { get; private set; }

        public IExternalDataService ExternalData => TestHandler.Current.ExternalData;

        public IAssortmentService Assortment => TestHandler.Current.Assortment;

        public void Restart()
        {
            Plugin.Dispose();
            Plugin = new TestPlugin();
        }

        public void Dispose()
        {
            Plugin.Dispose();
            // The recursive delete also removes anything written into the configs folder.
            Directory.Delete(ConfigsFolder, true);
        }

        public static bool WaitUntil(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            // Polls every 50 ms for up to 5 seconds; the final call re-checks, so a condition met
            // right at the timeout still returns true.
            while (!condition() && stopwatch.Elapsed < TimeSpan.FromSeconds(5))
                Thread.Sleep(50);
            return condition();
        }
    }
}
