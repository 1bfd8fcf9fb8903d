using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api.Data.Orders;
using System;

namespace Plugin.Sdk.Interfaces
{
    /// <summary>
    /// Сервис для получения и сохранения данных во внешнем хранилище
    /// </summary>
    public interface IExternalDataService : IDisposable
    {
        /// <summary>
        /// Сохранить значение в CustomData (для заказа: по ключу "ключ-идентификатор заказа") со временем жизни
        /// </summary>
        void SetCustomData(string key, string value, IOrder? order = null, CacheExpirationOptions? cacheExpiration = null);

        /// <summary>
        /// Получить значение из CustomData (null, если записи нет)
        /// </summary>
        string? TryGetCustomData(string key, IOrder? order = null);

        /// <summary>
        /// Сохранить значение в память заказа, сохранив локальную копию; при неудаче запись повторяется
        /// </summary>
        void SetOrderExternalData(string key, string value, IOrder order, ExternalDataCacheOptions? options = null);

        /// <summary>
        /// Получить значение из локальной копии или из памяти заказа
        /// </summary>
        string? TryGetOrderExternalData(string key, IOrder order);
    }
}
