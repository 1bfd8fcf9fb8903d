/*
 * Checks the assortment service against products added to an in-memory front, with a new FrontHost
 * in each test that is disposed at its end. The tests cover lookup by Guid string or by article
 * number, the filtering of the number-to-id map, and the choice of products by the menu sections
 * of the host terminal group.
 */
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using System;
using Xunit;

namespace Plugin.Sdk.Tests
{
    public class AssortmentServiceTests
    {
        [Fact]
        public void ProductsAreFoundByIdAndByNumber()
        {
            using var front = new FrontHost();
            var tea = new Product("AB12");
            front.Operations.AddProduct(tea);

            Assert.Same(tea, front.Assortment.GetProductByIdentifier(tea.Id.ToString()));
            // The lowercase "ab12" is not a Guid, so the lookup has to fall back to the article
            // number and match it regardless of case.
            Assert.Same(tea, front.Assortment.GetProductByIdentifier("ab12"));
            // An unknown number is expected to give null, not an exception.
            Assert.Null(front.Assortment.GetProductByNumber("ZZ"));
        }

        [Fact]
        public void NumberMapSkipsUnnumberedAndInactiveProductsAndKeepsTheFirstDuplicate()
        {
            using var front = new FrontHost();
            var deleted = new Product("1") { IsDeleted = true };
            var first = new Product("2");
            // Of these four products, the deleted one is not active, the one with an empty number
            // has no key, and the second "2" duplicates the first.
            foreach (var product in new[] { deleted, new Product(""), first, new Product("2") })
                front.Operations.AddProduct(product);

            var map = front.Assortment.GetProductsDictionary();

            // Assert.Single requires exactly one entry, which is "2" mapped to the first product's
            // id, so the later duplicate must not overwrite it.
            Assert.Equal(first.Id, Assert.Single(map).Value);
        }

        [Fact]
        public void HostRestaurantProductsAreThoseInTheHostSectionsMenus()
        {
            using var front = new FrontHost();
            var hall = new RestaurantSection("Hall");
            var bar = new RestaurantSection("Bar");
            // Only the hall belongs to the host group, so products that are only in the bar must
            // be left out.
            front.Operations.HostTerminalsGroup = new TerminalsGroup("Host", hall);
            var soup = new Product("1", bar, hall);
            foreach (var product in new[] { soup, new Product("2", bar), new Product("3") })
                front.Operations.AddProduct(product);

            // Soup is in both the bar and the hall, but the hall alone qualifies it. Product "2"
            // is only in the bar and product "3" has no sections, so both are excluded.
            Assert.Equal(new[] { soup.Id }, front.Assortment.GetProductIdsByHostRestraunt());
        }
    }
}
