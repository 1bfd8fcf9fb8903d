using System;

namespace Plugin.Sdk.Models.CacheOptions
{
    /// <summary>
    /// Опции определяющие время жизни (протухания) записи из CustomData
    /// </summary>
    public class CacheExpirationOptions
    {
        /// <summary>
        /// Время жизни записи в кэше (по умолчанию: 4 часа)
        /// </summary>
        public TimeSpan CacheExpiration { get; set; } = TimeSpan.FromHours(4);

        /// <summary>
        /// Использовать ли скользящее время, обозначающее время бездействия записи в CustomData
        /// </summary>
        public bool UseSlidingExpiration { get; set; } = true;
    }
}
