using Serilog;

namespace Plugin.Sdk.Extensions
{
    /// <summary>
    /// Содержит расширения для <see cref="ILogger"/>
    /// </summary>
    public static class LoggerExtensions
    {
        /// <summary>
        /// Логгер, события которого помечены свойством WithoutSentry = true: приемник отчетов об ошибках
        /// (Sentry) может их пропустить, остальные приемники пишут их как обычно
        /// </summary>
        public static ILogger WithoutSentry(this ILogger logger) => logger.ForContext("WithoutSentry", true);
    }
}
