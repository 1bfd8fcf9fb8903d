using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using System;

namespace Plugin.Sdk.Models.CacheOptions
{
    /// <summary>
    /// Настройки кэширования данных в рамках текущего сервиса
    /// </summary>
    public class ExternalDataCacheOptions
    {
        /// <summary>
        /// Тип хранилища кэша
        /// </summary>
        public CacheType CacheType { get; set; }

        /// <summary>
        /// Учетные данные пользователя (по умолчанию: пустое значение)
        /// </summary>
        public ICredentials? Credentials { get; set; }

        /// <summary>
        /// Сервис операций iiko (по умолчанию: используется операция из ExternalDataService)
        /// </summary>
        public IOperationService? OperationService { get; set; }

        /// <summary>
        /// Опции определяющие время жизни записи в кэше
        /// </summary>
        public CacheExpirationOptions ExpirationOptions { get; set; } = new() { CacheExpiration = TimeSpan.FromHours(2) };
        
        /// <summary>
        /// Флаг, показывающий тип данных: публичные (true) или приватные (false) данные
        /// </summary>
        public bool IsPublic { get; set; } = true;
    }
}
