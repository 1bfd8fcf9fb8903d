// Stand-in for the POS front's plugin API: its operations, kept in memory and safe to call from
// the SDK's timer threads. The members past IOperationService are the host's part. See README.md.
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;

namespace Resto.Front.Api
{
    /// <summary>What a plugin asks the front to show, read or change.</summary>
    public interface IOperationService
    {
        void AddNotificationMessage(string message, string title, TimeSpan? timeout);

        void AddErrorMessage(string message, string title, TimeSpan? timeout);

        void AddWarningMessage(string message, string title, TimeSpan? timeout);

        [CanBeNull] IProduct? TryGetProductById(Guid id);

        IReadOnlyList<IProduct> GetActiveProducts();

        IReadOnlyList<IProduct> GetAllProducts();

        ITerminalsGroup GetHostTerminalsGroup();

        IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup group);

        void AddOrUpdateCustomData(string key, string value);

        [CanBeNull] string? TryGetCustomData(string key);

        IReadOnlyDictionary<string, string> GetAllCustomData();

        bool TryRemoveCustomData(string key);

        [CanBeNull] IOrder? TryGetOrderById(Guid id);

        void AddOrderExternalData(string key, ExternalDataItem item, IOrder order, ICredentials credentials);

        [CanBeNull] string? TryGetOrderExternalDataByKey(IOrder order, string key);

        ICredentials GetCredentials();

        IDisposable RegisterPaymentSystem(IPaymentProcessor processor);

        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
    }

    /// <summary>The front's operations in memory.</summary>
    public sealed class OperationService : IOperationService
    {
        private sealed class Credentials : ICredentials
        {
        }

        private readonly ICredentials _credentials = new Credentials();
        private readonly List<Product> _products = new();
        private readonly ConcurrentDictionary<Guid, IOrder> _orders = new();
        private readonly ConcurrentDictionary<string, string> _customData = new();
        private readonly ConcurrentDictionary<string, ExternalDataItem> _externalData = new();

        /// <summary>The toasts shown, in order.</summary>
        public ConcurrentQueue<(string Kind, string Message, string Title, TimeSpan? Timeout)> Messages { get; } = new();

        public List<IPaymentProcessor> PaymentSystems { get; } = new();

        public List<IChequeTaskProcessor> ChequeTaskProcessors { get; } = new();

        public TerminalsGroup HostTerminalsGroup { get; set; } = new("Host");

        public void AddProduct(Product product)
        {
            lock (_products)
                _products.Add(product);
        }

        public void AddOrder(IOrder order) => _orders[order.Id] = order;

        public void AddNotificationMessage(string message, string title, TimeSpan? timeout)
            => Messages.Enqueue(("Notification", message, title, timeout));

        public void AddErrorMessage(string message, string title, TimeSpan? timeout)
            => Messages.Enqueue(("Error", message, title, timeout));

        public void AddWarningMessage(string message, string title, TimeSpan? timeout)
            => Messages.Enqueue(("Warning", message, title, timeout));

        public IProduct? TryGetProductById(Guid id) => GetAllProducts().FirstOrDefault(p => p.Id == id);

        public IReadOnlyList<IProduct> GetActiveProducts() => GetAllProducts().Where(p => !((Product)p).IsDeleted).ToList();

        public IReadOnlyList<IProduct> GetAllProducts()
        {
            lock (_products)
                return _products.ToList();
        }

        public ITerminalsGroup GetHostTerminalsGroup() => HostTerminalsGroup;

        public IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup group)
            => ((TerminalsGroup)group).Sections;

        public void AddOrUpdateCustomData(string key, string value) => _customData[key] = value;

        public string? TryGetCustomData(string key) => _customData.TryGetValue(key, out var value) ? value : null;

        public IReadOnlyDictionary<string, string> GetAllCustomData() => new Dictionary<string, string>(_customData);

        public bool TryRemoveCustomData(string key) => _customData.TryRemove(key, out _);

        public IOrder? TryGetOrderById(Guid id) => _orders.TryGetValue(id, out var order) ? order : null;

        public void AddOrderExternalData(string key, ExternalDataItem item, IOrder order, ICredentials credentials)
            => _externalData[ExternalDataKey(order, key)] = item;

        public string? TryGetOrderExternalDataByKey(IOrder order, string key)
            => _externalData.TryGetValue(ExternalDataKey(order, key), out var item) ? item.Value : null;

        public ICredentials GetCredentials() => _credentials;

        public IDisposable RegisterPaymentSystem(IPaymentProcessor processor) => Register(PaymentSystems, processor);

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor) => Register(ChequeTaskProcessors, processor);

        private string ExternalDataKey(IOrder order, string key)
            => TryGetOrderById(order.Id) is null
                ? throw new EntityNotFoundException($"Order {order.Id} not found")
                : $"{order.Id}/{key}";

        /// <summary>Adds the item; disposing the result removes it.</summary>
        internal static IDisposable Register<T>(List<T> registered, T item)
        {
            lock (registered)
                registered.Add(item);
            return Disposable.Create(() => { lock (registered) registered.Remove(item); });
        }
    }
}
