/*
 * Stores string values for orders and for the front's custom data store, and keeps retrying order
 * writes that fail. Custom data values are wrapped in a JSON DataEntry carrying creation time,
 * last access and expiry, and a one-minute timer removes expired entries. Order values go first to
 * the app cache or custom data and then to the order's external data. When the order is missing,
 * locked or rejects the write, the value is queued and a one-second timer retries it. Reads try
 * the app cache, then custom data, then the order itself.
 */
using LazyCache;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading;

using ILogger = Serilog.ILogger;

namespace Plugin.Sdk.Services
{
    /// <summary>
    /// Сервис для получения и сохранения данных во внешнем хранилище
    /// </summary>
    public sealed class ExternalDataService : IExternalDataService
    {
        /// <summary>
        /// Holds everything needed to repeat a failed order write, since the retry runs later on a
        /// timer thread with only the order id to find the order again.
        /// </summary>
        private class RetryOrderData
        {
            public RetryOrderData(string key, string data, Guid orderId, bool isPublic, ICredentials credentials)
            {
                Key = key;
                Data = data;
                OrderId = orderId;
                IsPublic = isPublic;
                Credentials = credentials;
            }

            public string Key { get; }

            public string Data { get; }

            public Guid OrderId { get; }

            public bool IsPublic { get; }

            public ICredentials Credentials { get; }
        }

        /// <summary>
        /// Envelope serialized as JSON into custom data; its UTC timestamps drive both expiry modes
        /// in CustomDataExpirationCheck.
        /// </summary>
        private class DataEntry
        {
            public DataEntry(string value)
            {
                Value = value;
                // Creation and last access start equal, so a sliding entry that is never read
                // expires at the same moment as a fixed one.
                CreatedAt = DateTime.UtcNow;
                LastAccessedAt = CreatedAt;
            }

            public string Value { get; }

            /// <summary>
            /// The attribute lets Newtonsoft.Json set CreatedAt through its private setter, so the
            /// creation time survives a round trip. Value has no setter and is restored through the
            /// constructor parameter of the same name.
            /// </summary>
            [Newtonsoft.Json.JsonProperty] public DateTime CreatedAt { get; private set; }

            public DateTime LastAccessedAt { get; set; }

            public TimeSpan Expiration { get; set; }

            public bool UseSlidingExpiration { get; set; }
        }

        /// <summary>
        /// Order writes waiting to be retried; this list is read and changed only under
        /// _externalDataLock, by SetOrderExternalData and the retry timer.
        /// </summary>
        private readonly List<RetryOrderData> _retryQueue;

        private readonly object _externalDataLock = new();
        /// <summary>
        /// Serializes the custom-data writes made by this service; reads and the expiry sweep take
        /// no lock.
        /// </summary>
        private readonly object _customDataLock = new();
        private readonly IDisposable _customDataCleanerSub;

        private readonly IOperationService _operationService;
        private readonly ICredentials _credentials;
        private readonly IAppCache _appCache;
        private readonly ILogger _logger;
        private readonly Timer _retryTimer;
        private readonly Timer _customDataExpirationTimer;

        /// <summary>
        /// Настройки по умолчанию для ExternalDataService
        /// </summary>
        public ExternalDataCacheOptions DefaultExternalDataCacheOptions { get; set; } = new();

        /// <summary>Конструктор</summary>
        public ExternalDataService(IOperationService operationService, INotificationService notificationService, ICredentials credentials, IAppCache appCache, ILogger logger)
        {
            _operationService = operationService;
            _credentials = credentials;
            _appCache = appCache;
            _logger = logger;
            // Replaces the property initializer so the defaults carry this instance's credentials
            // and operation service, with the default two-hour expiration and sliding enabled.
            DefaultExternalDataCacheOptions = new ExternalDataCacheOptions()
            {
                Credentials = _credentials,
                OperationService = _operationService
            };
            _retryQueue = new();
            // Both timers start immediately and run on thread-pool threads, so their callbacks can
            // overlap with each other and with calls on other threads; the locks coordinate the
            // shared queue and the custom-data writes.
            _retryTimer = new(RetrySetExternalData, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
            _customDataExpirationTimer = new(CustomDataExpirationCheck, null, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            _customDataCleanerSub = notificationService.BeforeCustomDataClear.Subscribe(OnCleanCustomData);
        }

        /// <inheritdoc />
        public void SetCustomData(string key, string value, IOrder? order = null,
            CacheExpirationOptions? cacheExpiration = null)
        {
            // Without explicit options the entry gets the defaults' expiration, which is two hours
            // sliding unless changed.
            cacheExpiration ??= DefaultExternalDataCacheOptions.ExpirationOptions;

            var operationService = DefaultExternalDataCacheOptions.OperationService ?? _operationService;

            var dataEntry = new DataEntry(value)
            {
                Expiration = cacheExpiration.CacheExpiration,
                UseSlidingExpiration = cacheExpiration.UseSlidingExpiration
            };

            // The stored string is the JSON envelope, not the raw value; TryGetCustomData unwraps
            // it.
            value = dataEntry.ToJson();

            // With an order the stored key becomes "key-orderId", so "promo" becomes "promo-<order
            // id>" and equal keys on different orders do not collide.
            if (order is not null)
                key = GetCacheKey(key, order);

            lock (_customDataLock)
                operationService.AddOrUpdateCustomData(key, value);
        }

        /// <inheritdoc />
        public string? TryGetCustomData(string key, IOrder? order = null)
        {
            var operationService = DefaultExternalDataCacheOptions.OperationService ?? _operationService;

            if (order is not null)
                key = GetCacheKey(key, order);

            var json = operationService.TryGetCustomData(key);

            // A missing key gives null json and so a null result.
            var dataEntry = json?.GetObjectFromJson<DataEntry>();

            if (dataEntry is null)
                return null;

            // A sliding read writes the entry back with a fresh LastAccessedAt, which pushes its
            // expiry forward by the full Expiration. A fixed entry is returned without a write.
            if (dataEntry.UseSlidingExpiration)
            {
                dataEntry.LastAccessedAt = DateTime.UtcNow;

                lock (_customDataLock)
                    operationService.AddOrUpdateCustomData(key, dataEntry.ToJson());
            }

            return dataEntry.Value;
        }

        /// <inheritdoc />
        public void SetOrderExternalData(string key, string value, IOrder order,
            ExternalDataCacheOptions? options = null) {
            // When options is omitted, the shared defaults object itself is used, so the two
            // assignments below write into DefaultExternalDataCacheOptions whenever those fields
            // are null.
            options ??= DefaultExternalDataCacheOptions;

            options.Credentials ??= _credentials;
            options.OperationService ??= DefaultExternalDataCacheOptions.OperationService ?? _operationService;

            var operationService = options.OperationService;

            // A null order is logged and ignored before anything is stored.
            if (order is null)
            {
                _logger.Information("[{ServiceName}] Установка в память заказа была вызвана для пустого заказа, установка будет пропущена.", nameof(ExternalDataService));
                return;
            }

            // The value is cached locally first: for four hours in the app cache, or in custom
            // data with the default expiration, because options are not passed on. Reads can find
            // it there while the order write is still queued.
            if (options.CacheType == CacheType.AppCache)
                _appCache.Add(GetCacheKey(key, order), value, TimeSpan.FromHours(4));
            else
                SetCustomData(key, value, order);

            lock (_externalDataLock)
            {
                try {
                    // The order is fetched again by id so the write goes to its current state
                    // rather than to the object passed in.
                    var currentOrder = operationService.TryGetOrderById(order.Id);

                    if (currentOrder is not null)
                        operationService.AddOrderExternalData(key, new ExternalDataItem(value, options.IsPublic), currentOrder, options.Credentials);
                    else
                        _retryQueue.Add(new RetryOrderData(key, value, order.Id, options.IsPublic, options.Credentials));
                }
                catch (ConstraintViolationException cex) {
                    // A constraint violation that mentions GuestsCount is not queued, so that
                    // value lives only in the local cache; any other violation is queued for
                    // retry.
                    if (!cex.Message.Contains("GuestsCount"))
                    {
                        _logger.Error(cex, "[{ServiceName}] При безопасной установке в ExtData произошла ошибка {ErMsg}, данные временно сохранены в памяти.", nameof(ExternalDataService), cex.Message);
                        _retryQueue.Add(new RetryOrderData(key, value, order.Id, options.IsPublic, options.Credentials));
                    }
                    else
                    {
                        _logger.Information(cex, "[{ServiceName}] При безопасной установке в ExtData произошла ошибка {ErMsg}, данные будут сохранены только в памяти.", nameof(ExternalDataService), cex.Message);
                    }
                    
                } catch (Exception ex) when (ex is EntityAlreadyInUseException or EntityModifiedException)
                {
                    // An order open for editing elsewhere is an expected case; the value is queued
                    // and written once the order is free.
                    _logger.Information("[{ServiceName}] Не удалось положить данные по ключу {Key} в память заказа [{Number}:{Id}] т.к. он редактируется, данные временно сохранены в памяти.", nameof(ExternalDataService), key, order.Number, order.Id);
                    _retryQueue.Add(new RetryOrderData(key, value, order.Id, options.IsPublic, options.Credentials));
                } catch (Exception ex)
                {
                    _logger.Error(ex, "[{ServiceName}] При безопасной установке в ExtData произошла ошибка {ErMsg}, данные временно сохранены в памяти.", nameof(ExternalDataService), ex.Message);
                    _retryQueue.Add(new RetryOrderData(key, value, order.Id, options.IsPublic, options.Credentials));
                }
            }
        }

        /// <inheritdoc />
        public string? TryGetOrderExternalData(string key, IOrder order) {
            var operationService = DefaultExternalDataCacheOptions.OperationService ?? _operationService;

            // The lookup order follows where SetOrderExternalData writes first: app cache, then
            // custom data, then the order's own external data.
            if (_appCache.TryGetValue(GetCacheKey(key, order), out string? data))
                return data;

            data = TryGetCustomData(key, order);
            if (data is not null)
                return data;

            string? externalData;
            try
            {
                externalData = operationService.TryGetOrderExternalDataByKey(order, key);
            }
            catch (EntityNotFoundException)
            {
                _logger.Debug("[{ServiceName}] Заказ [{OrderId}] не найден при попытке получить ExternalData по ключу {Key}", 
                    nameof(ExternalDataService), order?.Id, key);
                // A missing order and any other failure both give null, so callers cannot tell a
                // failure from an absent key.
                externalData = null;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[{ServiceName}] Ошибка при получении ExternalData по ключу {Key} для заказа [{OrderId}]: {ErrorMessage}",
                    nameof(ExternalDataService), key, order?.Id, ex.Message);
                externalData = null;
            }
            return externalData;
            }

        /// <summary>
        /// Runs every second under the same lock as SetOrderExternalData, so no item can be added
        /// to the queue during the loop.
        /// </summary>
        private void RetrySetExternalData(object? state)
        {
            var operationService = DefaultExternalDataCacheOptions.OperationService ?? _operationService;
            lock (_externalDataLock)
            {
                // Walking backwards lets RemoveAt(i) drop the current item without shifting the
                // items still to visit. For example, with three items, removing index 2 leaves
                // indexes 1 and 0 unchanged.
                for (int i = _retryQueue.Count - 1; i >= 0; i--)
                {
                    var retryData = _retryQueue[i];
                    var order = operationService.TryGetOrderById(retryData.OrderId);
                    try
                    {
                        // While the order is missing, the item stays queued; it leaves only on
                        // success, on deletion, or when public data meets a closed order.
                        if (order is null)
                        {
                            _logger.Debug("[{ServiceName}] Заказ {Id} пока не найден, данные по ключу {Key} будут положены в его память при следующей попытке.", nameof(ExternalDataService), retryData.OrderId, retryData.Key);
                            continue;
                        }

                        if (order.Status == OrderStatus.Deleted)
                        {
                            _logger.Information("[{ServiceName}] Данные по ключу {Key} не будут положены в память заказа [{Num}:{Id}] так как он был удален.", nameof(ExternalDataService), retryData.Key, order.Number, order.Id);
                            _retryQueue.RemoveAt(i);
                            continue;
                        }

                        // Private data is still written to a closed order; only public data is
                        // dropped.
                        if (order.Status == OrderStatus.Closed && retryData.IsPublic)
                        {
                            _logger.Information("[{ServiceName}] Публичные данные по ключу {Key} не будут положены в память заказа [{Num}:{Id}] так как он был закрыт.", nameof(ExternalDataService), retryData.Key, order.Number, order.Id);
                            _retryQueue.RemoveAt(i);
                            continue;
                        }

                        operationService.AddOrderExternalData(retryData.Key, new ExternalDataItem(retryData.Data, retryData.IsPublic), order, retryData.Credentials);
                        _logger.Information("[{ServiceName}] Данные по ключу {Key} успешно положены в память заказа [{Num}:{Id}]", nameof(ExternalDataService), retryData.Key, order.Number, order.Id);
                        _retryQueue.RemoveAt(i);                        
                    } catch (ConstraintViolationException cex) {
                        // A constraint violation leaves the item in the queue, so it is retried
                        // and logged every second until the order is deleted.
                        _logger.WithoutSentry().Error(cex, "[{ServiceName}] Не удалось положить данные по ключу {Key} в память заказа [{Num}:{Id}]", nameof(ExternalDataService), retryData.Key, order?.Number, order?.Id);
                    }
                    catch (EntityAlreadyInUseException) { }
                    catch (EntityModifiedException) { }
                    catch (Exception ex) { 
                        // Locked, modified and otherwise failed writes stay queued, and only this
                        // generic failure is logged, so a busy order is retried silently each
                        // second.
                        _logger.Error(ex, "[{ServiceName}] Не удалось положить данные по ключу {Key} в память заказа [{Num}:{Id}]: {ErMsg}", nameof(ExternalDataService), retryData.Key, order?.Number, order?.Id, ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Получить ключ кэширования
        /// </summary>
        private string GetCacheKey(string key, IOrder order)
            => $"{key}-{order.Id}";

        
        /// <summary>
        /// Runs once a minute over every custom-data entry in the store and removes those whose
        /// deadline has passed: LastAccessedAt + Expiration for sliding entries, CreatedAt +
        /// Expiration otherwise. For example, a sliding two-hour entry last read at 10:00 UTC is
        /// removed by the first sweep after 12:00 UTC.
        /// </summary>
        private void CustomDataExpirationCheck(object? state)
        {
            try
            {
                var operationService = DefaultExternalDataCacheOptions.OperationService ?? _operationService;
                var allData = operationService.GetAllCustomData();

                int removedCount = 0;
                // Проходимся по всем найденным записям
                foreach (var kvp in allData)
                {
                    var dataEntry = kvp.Value.GetObjectFromJson<DataEntry>();

                    if (dataEntry.UseSlidingExpiration)
                    {
                        // Скользящее время: отсчитываем от последнего обращения
                        if (DateTime.UtcNow > dataEntry.LastAccessedAt + dataEntry.Expiration)
                        {
                            operationService.TryRemoveCustomData(kvp.Key);
                            removedCount++;
                        }
                    }
                    else
                    {
                        // Время жизни: отсчитываем от создания
                        if (DateTime.UtcNow > dataEntry.CreatedAt + dataEntry.Expiration)
                        {
                            operationService.TryRemoveCustomData(kvp.Key);
                            removedCount++;
                        }
                    }
                }

                _logger.Debug("[CustomData] Всего записей: {Count}. Было удалено: {Removed}", allData.Count, removedCount);
            }
            catch (ExternalOperationFailedException eofex)
            {
                // A busy or timed-out front is only logged at debug level, and the next run a
                // minute later tries again.
                _logger.Debug(eofex, "[CustomData] Не удалось получить данные (таймаут/занятость фронта).");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[CustomData] Ошибка при очистке кэша.");
            }
        }

        private IReadOnlyCollection<string>? OnCleanCustomData(IDictionary<string, string> dictionary)
        {
            return null;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Disposing stops both timers and the custom-data subscription, so queued retries that
            // have not yet succeeded are no longer attempted.
            _retryTimer?.Dispose();
            _customDataExpirationTimer?.Dispose();
            _customDataCleanerSub?.Dispose();
        }
    }
}
