/*
 * Drives the plugin's life cycle through FrontHost. On start, the plugin registers its payment
 * processor and logs a line, and the current screen is written to plugin_state.xml in the configs
 * folder. Screen notifications update that file until the plugin is disposed; disposal undoes the
 * registration and logs the stop.
 */
using Resto.Front.Api.Data.Screens;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Plugin.Sdk.Tests
{
    public class EntryPointTests
    {
        [Fact]
        public void StartRegistersWithTheFrontAndKeepsTheStateFileUntilDisposed()
        {
            using var front = new FrontHost();
            var stateFile = Path.Combine(front.ConfigsFolder, "plugin_state.xml");
            // The file is reloaded on each call, so every assert sees what is on disk at that
            // moment. A missing CurrentScreen element fails with a NullReferenceException.
            string CurrentScreen() => XDocument.Load(stateFile).Root!.Element("CurrentScreen")!.Value;

            // No notification has been raised yet, so the start itself must have written
            // LockScreen.
            Assert.Equal("LockScreen", CurrentScreen());
            Assert.IsType<TestPaymentProcessor>(Assert.Single(front.Operations.PaymentSystems));
            // The text comes from BaseEntryPoint, which uses the entry type's name, here
            // TestPlugin.
            Assert.Contains(front.Log.Entries, e => e.Message == "Plugin TestPlugin started");

            front.Notifications.RaiseScreenChanged(new OrderEditScreen());
            Assert.Equal("OrderEditScreen", CurrentScreen());

            front.Plugin.Dispose();
            // This LockScreen notification comes after Dispose, so the file must keep
            // OrderEditScreen, which shows that the screen subscription was undone.
            front.Notifications.RaiseScreenChanged(new LockScreen());
            Assert.Equal("OrderEditScreen", CurrentScreen());
            // The disposable returned by RegisterPaymentSystem was added to Subscription, so
            // disposing the plugin removes the processor again.
            Assert.Empty(front.Operations.PaymentSystems);
            // Dispose logs only after Subscription is disposed, so this must be the last entry.
            Assert.Equal("Plugin TestPlugin stopped", front.Log.Entries.Last().Message);
        }

        [Fact]
        public void ErrorWithoutExceptionLogsTheMessageAlone()
        {
            using var front = new FrontHost();

            front.Plugin.Error("boom");

            // The one-argument overload must log a null exception. FrontLog's two-argument Error
            // would throw on null instead.
            Assert.Equal(("ERROR", "boom", null), front.Log.Entries.Last());
        }
    }
}
