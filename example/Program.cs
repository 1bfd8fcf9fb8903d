// Plays the front's part for one plugin: the front itself is a host program that is not here.
using Plugin.Sdk;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Screens;
using System;
using System.IO;

namespace Example
{
    /// <summary>A plugin's entry class, created by the front.</summary>
    public sealed class ExamplePlugin : EntryPointV9<ExamplePlugin, ExampleConstantsService>
    {
    }

    /// <summary>The plugin's constants.</summary>
    public sealed class ExampleConstantsService : IGeneralConstantsService
    {
    }

    public static class Program
    {
        public static void Main()
        {
            var notifications = new NotificationService();
            var configs = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "plugin-sdk-example")).FullName;
            PluginContext.Notifications = notifications;
            PluginContext.Integration.ConfigsDirectoryPath = configs;

            var plugin = new ExamplePlugin();
            notifications.RaiseScreenChanged(new OrderEditScreen());
            Console.WriteLine(File.ReadAllText(Path.Combine(configs, "plugin_state.xml")));
            plugin.Dispose();
        }
    }
}
