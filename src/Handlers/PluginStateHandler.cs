/*
 * Tracks which cash-register screen is showing and writes it to plugin_state.xml in the front's
 * configs directory. The constructor saves an initial LockScreen state, then subscribes to
 * screen-change notifications, and each change overwrites the same state object and file. Failures
 * are logged and swallowed, so a failed write does not end the subscription. Dispose ends the
 * subscription.
 */
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Serilog;
using System;
using System.IO;
using System.Reactive.Disposables;
using System.Text;

namespace Plugin.Sdk.Handlers
{
    /// <summary>
    /// Предоставляет механизм мониторинга и регистрации состояния работы плагина управление которым осуществляется в Резто
    /// </summary>
    [Precreation]
    public sealed class PluginStateHandler : IDisposable
    {
        private readonly IDisposable _subscription;
        private readonly ILogger _logger;
        /// <summary>
        /// A single instance is created once and mutated on every screen change, so the file
        /// reflects the latest screen that was saved successfully.
        /// </summary>
        private readonly PluginState _lastState;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="logger"></param>
        public PluginStateHandler(ILogger logger)
        {
            _logger = logger;
            _lastState = new()
            {
                CurrentScreen = "LockScreen"
            };

            // A CompositeDisposable lets more subscriptions be added later, and all of them are
            // released by the single Dispose call.
            var subscription = new CompositeDisposable();
            subscription.Add(PluginContext
            .Notifications
            .ScreenChanged
            .Subscribe(OnScreenStateChanged));

            _subscription = subscription;
            // This runs before any screen event arrives, so the file holds LockScreen until the
            // first screen change is saved.
            SavePluginState(_lastState);
        }

        /// <summary>
        /// Освобождает ресурсы
        /// </summary>
        public void Dispose()
        {
            _subscription.Dispose();
            GC.SuppressFinalize(this);
        }

        private void OnScreenStateChanged(Resto.Front.Api.Data.Screens.IScreen screen)
        {
            try
            {
                // The stored value is the runtime type name of the screen object; for example, a
                // screen of class OrderEditScreen is saved as "OrderEditScreen".
                _lastState.CurrentScreen = screen.GetType().Name;
                SavePluginState(_lastState);
            }
            catch (Exception ex)
            {
                _logger.Error("Fail OnScreenChanged: {ErrorMessage}", ex.Message);
            }
        }

        private void SavePluginState(PluginState pluginState)
        {
            try
            {
                var rootFolder = PluginContext.Integration.GetConfigsDirectoryPath();
                var file = "plugin_state.xml";
                var contentText = pluginState.ToXml();
                // The whole file is overwritten in UTF-8 on each save.
                File.WriteAllText(Path.Combine(rootFolder, file), contentText, Encoding.UTF8);

                _logger.Information("State changed to {@PluginState}", pluginState);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Fail save plugin state: {ErrorMessage}", ex.Message);
            }
        }

        /// <summary>
        /// Состояние плагина
        /// </summary>
        public class PluginState
        {
            /// <summary>
            /// Текущий экран кассы
            /// </summary>
            public string CurrentScreen { get; set; }
        }
    }
}
