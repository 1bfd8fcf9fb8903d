using Resto.Front.Api;
using System;

namespace Plugin.Sdk.Extensions
{
    /// <summary>
    /// Содержит расширения для <see cref="IOperationService"/>
    /// </summary>
    public static class OperationServiceExtensions
    {
        /// <summary>
        /// Добавить тост с текстом и заголовком по умолчанию (Plugin V8) продолжительность отображения (по умолчанию: 5 секунд)
        /// </summary>
        public static void AddNotificationMessage(this IOperationService operationService,
            string message,
            TimeSpan? timeout = null)
        {
            // A null timeout always becomes 5 seconds, so the underlying call never receives null.
            timeout ??= TimeSpan.FromSeconds(5);

            // Every toast carries the fixed title "Plugin V8", whatever plugin calls it.
            operationService.AddNotificationMessage(message, "Plugin V8", timeout);
        }

        /// <summary>
        /// Добавить ошибку с текстом и заголовком по умолчанию (Plugin V8) продолжительность отображения (по умолчанию: 5 секунд)
        /// </summary>
        public static void AddErrorMessage(this IOperationService operationService, string message, TimeSpan? timeout = null)
        {
            timeout ??= TimeSpan.FromSeconds(5);

            // Uses the same fixed title and default timeout as the notification toast.
            operationService.AddErrorMessage(message, "Plugin V8", timeout);
        }

        /// <summary>
        /// Добавить предупреждение с текстом и заголовком по умолчанию (Plugin V8) продолжительность отображения (по умолчанию: 5 секунд)
        /// </summary>
        public static void AddWarningMessage(this IOperationService operationService, string message, TimeSpan? timeout = null)
        {
            timeout ??= TimeSpan.FromSeconds(5);

            // Uses the same fixed title and default timeout as the notification toast.
            operationService.AddWarningMessage(message, "Plugin V8", timeout);
        }
    }
}
