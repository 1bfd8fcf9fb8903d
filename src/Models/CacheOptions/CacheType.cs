namespace Plugin.Sdk.Models.CacheOptions
{
    /// <summary>
    /// Тип хранилища локальной копии данных
    /// </summary>
    public enum CacheType
    {
        /// <summary>
        /// Кэш приложения (в памяти плагина)
        /// </summary>
        AppCache,

        /// <summary>
        /// CustomData кассы
        /// </summary>
        CustomData
    }
}
