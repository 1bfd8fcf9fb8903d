using Serilog;

namespace Plugin.Sdk.Extensions
{
    /// <summary>
    /// Содержит расширения для <see cref="ILogger"/>
    /// </summary>
    public static class LoggerExtensions
    {
        /// <summary>
        /// Имя свойства, по которому приемник отчетов об ошибках (Sentry) пропускает событие
        /// </summary>
        public const string WithoutSentryProperty = "WithoutSentry";

        /// <summary>
        /// Логгер, события которого не отправляются в Sentry, но пишутся в остальные приемники
        /// </summary>
        public static ILogger WithoutSentry(this ILogger logger) => logger.ForContext(WithoutSentryProperty, true);
    }
}
