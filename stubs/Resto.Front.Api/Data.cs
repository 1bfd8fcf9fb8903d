// Stand-in for the POS front's plugin API: the data types the SDK reads, with the plain classes
// that the host's part fills. See README.md.
using Resto.Front.Api.Data.Organization.Sections;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public sealed class LockScreen : IScreen
    {
    }

    public sealed class OrderEditScreen : IScreen
    {
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Common
{
    /// <summary>A value kept in an order's external data.</summary>
    public sealed class ExternalDataItem
    {
        public ExternalDataItem(string value, bool isPublic)
        {
            Value = value;
            IsPublic = isPublic;
        }

        public string Value { get; }

        public bool IsPublic { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Closed,
        Deleted
    }

    public interface IOrder
    {
        Guid Id { get; }

        int Number { get; }

        OrderStatus Status { get; }
    }

    public sealed class Order : IOrder
    {
        public Order(int number, OrderStatus status = OrderStatus.New)
        {
            Number = number;
            Status = status;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public int Number { get; }

        public OrderStatus Status { get; set; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        string Name { get; }
    }

    public sealed class RestaurantSection : IRestaurantSection
    {
        public RestaurantSection(string name) => Name = name;

        public string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminalsGroup
    {
        string Name { get; }
    }

    public sealed class TerminalsGroup : ITerminalsGroup
    {
        public TerminalsGroup(string name, params IRestaurantSection[] sections)
        {
            Name = name;
            Sections = sections;
        }

        public string Name { get; }

        public IReadOnlyList<IRestaurantSection> Sections { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }

        string Number { get; }

        IReadOnlyList<IRestaurantSection>? GetIncludedInMenuSections();
    }

    public sealed class Product : IProduct
    {
        private readonly IRestaurantSection[] _sections;

        public Product(string number, params IRestaurantSection[] sections)
        {
            Number = number;
            _sections = sections;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public string Number { get; }

        /// <summary>A deleted product is in the menu but not active.</summary>
        public bool IsDeleted { get; set; }

        public IReadOnlyList<IRestaurantSection>? GetIncludedInMenuSections() => _sections;
    }
}
