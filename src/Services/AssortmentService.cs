/*
 * Looks up menu products for the front through a cache. Identifiers that parse as a GUID go
 * straight to the front by id. Anything else is treated as a product number and resolved through a
 * cached number-to-id dictionary built from the active products. A second cached list holds the
 * ids of products included in menu sections of the host terminal group's restaurant. Both are
 * built on the first request and reused until the cache drops them.
 */
using LazyCache;
using Microsoft.Extensions.Caching.Memory;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Sdk.Services
{
    /// <summary>
    /// Сервис для работы с ассортиментом блюд и напитков iiko
    /// </summary>
    public class AssortmentService : IAssortmentService
    {
        private readonly IOperationService _operationService;
        private readonly IAppCache _cache;
        private readonly ILogger _logger;

        /// <summary>Конструктор</summary>
        public AssortmentService(IOperationService operationService, IAppCache cache, ILogger logger)
        {
            _operationService = operationService;
            _cache = cache;
            _logger = logger;
        }

        /// <inheritdoc />
        public IProduct? GetProductByIdentifier(string identifier)
        {
            // For example, "3f2504e0-4f89-11d3-9a0c-0305e82c3301" parses and is looked up by id,
            // while "1024" fails to parse and falls through to the number lookup.
            if (Guid.TryParse(identifier, out Guid id))
                return _operationService.TryGetProductById(id);

            return GetProductByNumber(identifier);
        }

        /// <inheritdoc />
        public IProduct? GetProductByNumber(string number)
        {
            var productsDict = GetProductsDictionary();

            // Unknown numbers return null without calling the front.
            if (!productsDict.TryGetValue(number, out var id))
                return null;

            return _operationService.TryGetProductById(id);
        }

        /// <inheritdoc />
        public Dictionary<string, Guid> GetProductsDictionary()
        {
            return _cache.GetOrAdd("GetOrAddProductsDictionary", (ICacheEntry entry) =>
            {
                var stopwatch = Stopwatch.StartNew();
                int totalProcessed = 0;

                try
                {
                    // The entry expires 12 hours after it is built, so changes to product numbers
                    // in between are not seen by number lookups until it is rebuilt.
                    entry.AbsoluteExpiration = DateTimeOffset.Now.AddHours(12);

                    // Keys compare without case, so "ab12" and "AB12" name the same product.
                    var res = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);

                    foreach (var product in _operationService.GetActiveProducts())
                    {
                        if (string.IsNullOrEmpty(product.Number))
                            continue;

                        // When numbers are duplicated, the first product returned wins and later
                        // ones are skipped, so totalProcessed counts only inserted entries.
                        if (!res.ContainsKey(product.Number))
                        {
                            res[product.Number] = product.Id;
                            totalProcessed++;
                        }
                    }

                    stopwatch.Stop();

                    _logger.Information(
                        "Operation GetProductsDictionary took {ElapsedMs} ms. Processed {TotalCount} products. Final unique count: {UniqueCount}",
                        stopwatch.ElapsedMilliseconds, totalProcessed, res.Count);

                    return res;
                }
                catch (Exception ex)
                {
                    stopwatch.Stop();

                    _logger.Error(ex, "Failed to build products dictionary. Operation took {ElapsedMs} ms",
                        stopwatch.ElapsedMilliseconds);
                    // The failure is logged with its timing and then passed on to the caller.
                    throw;
                }
            })!;
        }

        /// <inheritdoc />
        public IReadOnlyList<Guid> GetProductIdsByHostRestraunt()
        {
            return _cache.GetOrAdd("GetProductIdsByHostRestraunt", (ICacheEntry entry) => {
                var sw = Stopwatch.StartNew();

                var currentGroup = _operationService.GetHostTerminalsGroup();

                // Получаем секции этого ресторана
                var allowedSections = _operationService.GetTerminalsGroupRestaurantSections(currentGroup);
                // A hash set turns each per-product section test into a lookup instead of a list
                // scan.
                var sectionsSet = new HashSet<IRestaurantSection>(allowedSections);

                // Параллельный проход
                var result = new ConcurrentBag<IProduct>();
                long itemCount = 0;

                // Products are checked in parallel. ConcurrentBag and Interlocked keep the shared
                // result and count consistent across threads, and the order of the resulting ids
                // can differ between builds.
                Parallel.ForEach(_operationService.GetAllProducts(), product =>
                {
                    var sections = product.GetIncludedInMenuSections();
                    // Products with no section list are excluded.
                    if (sections != null && ContainsAny(sections, sectionsSet))
                    {
                        result.Add(product);
                        Interlocked.Increment(ref itemCount);
                    }
                });

                sw.Stop();
                _logger.Information($"Operation GetProductIdsByHostRestraunt took {sw.ElapsedMilliseconds} ms. Found {itemCount} products.");

                return result.Select((item) => item.Id).ToList().AsReadOnly();
            })!;
        }

        /// <summary>
        /// Быстрая проверка наличия секций без создания новых объектов
        /// </summary>
        private bool ContainsAny(IEnumerable<IRestaurantSection> source, HashSet<IRestaurantSection> set)
        {
            // Stops at the first section found in the set; an empty source returns false.
            foreach (var item in source)
            {
                if (set.Contains(item))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
