/*
 * Runs the catalog calls of DatabaseService and the lookup cache against the database, one test at
 * a time in the "Database" collection. Most tests first make a seller of their own with
 * Db.NewSeller, so the paged lists and counts see only that test's rows. They then check what the
 * service returns, sometimes reading rows back with the Db.Scalar, Db.Int and Db.Text helpers.
 * Unit calls and the cache take the seller from the static UserSession, so those tests call
 * Db.SignIn before them.
 */
using System.Collections.ObjectModel;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.ViewModels;
using Xunit;

namespace taxpayer_terminal.Tests
{
    /// <summary>The lookup cache, products with prices per currency, units and the seller's
    /// currencies. Units are listed through GetUnitCount, the count of GetUnitPaged.</summary>
    [Collection("Database")]
    public class DatabaseCatalogTests
    {
        /// <summary>
        /// xUnit makes a new class instance for each test, so no service state carries from one
        /// test to the next.
        /// </summary>
        private readonly DatabaseService _db = new();

        /// <summary>
        /// The SDG input comes before the USD input; the edit test passes null for USD, and the
        /// edited product then lists only its SDG price.
        /// </summary>
        private static List<ProductPriceInput> Prices(decimal? sdg, decimal? usd) => new()
        {
            new ProductPriceInput { CurrencyId = Db.Sdg, Price = sdg },
            new ProductPriceInput { CurrencyId = Db.Usd, Price = usd }
        };

        [Fact]
        public void Product_with_a_price_per_currency_is_added_edited_and_retired()
        {
            var s = Db.NewSeller();
            // Six hex characters of a fresh GUID keep the name apart from names left by earlier
            // runs, so IsProductNameExists finds only this product.
            string name = "أرز " + Guid.NewGuid().ToString("N")[..6];
            // UNIT_ID "2" is the seed unit whose name the listed row is expected to carry.
            var product = new TelProduct { SERVICE_ID = Db.Food, PRODUCT_CODE = "R-1", PRODUCT_NAME = name, LOCAL_NAME = "Rice", UNIT_ID = "2", SELLER_ID = s.Seller };

            // Read before the insert and with no product id, the inputs give one row per seller
            // currency, local first, each with empty PriceText.
            var inputs = _db.GetProductPriceInputs(s.Seller);
            // The insert writes the new row's id back into product.ID, which later steps use.
            Assert.True(_db.InsertProductWithPrices(product, Prices(120, 0.25m)));
            int firstId = product.ID;
            var listed = Assert.Single(_db.GetServicesPaged(s.Seller.ToString(), 1, 10));

            Assert.Equal(new[] { ("SDG", true, ""), ("USD", false, "") }, inputs.Select(i => (i.CurrencyCode, i.IsLocal, i.PriceText)));
            Assert.True(_db.IsProductNameExists(name, s.Seller));
            // PRICE holds the price in the seller's local currency, SDG: 120, not the USD 0.25.
            Assert.Equal((firstId, "كرتونة", 120m), (listed.ID, listed.UNIT_NAME, listed.PRICE));
            Assert.Equal(new[] { ("SDG", 120m), ("USD", 0.25m) }, listed.Prices.Select(p => (p.CurrencyCode, p.Price ?? 0)));
            // Once read for a stored product, PriceText has two decimals: 120 becomes "120.00" and
            // 0.25 stays "0.25".
            Assert.Equal(new[] { "120.00", "0.25" }, _db.GetProductPriceInputs(s.Seller, firstId).Select(i => i.PriceText));

            // Once on an invoice the product is not edited in place: the old row is retired and a new one made.
            Db.Scalar("INSERT INTO tel_invoice_detail (invoice_id, product_id, quentity) VALUES (:p0, :p1, 1)", Db.AddInvoice(s.Seller, s.Issuer, 100, 17), firstId);
            product.PRODUCT_NAME = name + " فاخر";
            // The update still returns true, but it gives product a new ID because the old row is
            // on an invoice.
            Assert.True(_db.UpdateProductWithPrices(product, Prices(150, null)));
            Assert.NotEqual(firstId, product.ID);
            // The old row gets status 'N' and the count stays at 1, so the count leaves out
            // retired rows.
            Assert.Equal(("N", 1), (Db.Text("SELECT status FROM tel_product WHERE id = :p0", firstId), _db.GetTotalCount(s.Seller.ToString())));
            Assert.Equal(150m, Assert.Single(_db.GetAllServices(s.Seller.ToString())).PRICE);

            Assert.True(_db.DeleteSellerProduct(product.ID, s.Seller));
            // A second delete of the same product returns false, as the row is already gone from
            // the seller's active list.
            Assert.False(_db.DeleteSellerProduct(product.ID, s.Seller));
            Assert.Equal(0, _db.GetTotalCount(s.Seller.ToString()));
        }

        [Fact]
        public void Product_count_applies_the_search_of_the_page()
        {
            var s = Db.NewSeller();
            foreach (var name in new[] { "شاي أخضر", "شاي أحمر", "بن" })
                Assert.True(_db.InsertProductWithPrices(new TelProduct { SERVICE_ID = Db.Food, PRODUCT_NAME = name, UNIT_ID = "1", SELLER_ID = s.Seller }, Prices(10, 1)));

            // The search text matches two of the three names, and GetTotalCount with that text
            // gives the same 2, which the page count needs.
            Assert.Equal(2, _db.GetServicesPaged(s.Seller.ToString(), 1, 10, "شاي").Count);
            Assert.Equal((2, 3), (_db.GetTotalCount(s.Seller.ToString(), "شاي"), _db.GetTotalCount(s.Seller.ToString())));
        }

        [Fact]
        public void Product_prices_must_match_the_sellers_currencies_and_have_two_decimals()
        {
            var s = Db.NewSeller();
            var product = new TelProduct { SERVICE_ID = Db.Food, PRODUCT_NAME = "ملح", UNIT_ID = "1", SELLER_ID = s.Seller };

            // 1.005 has three decimals, so the call throws ArgumentException before anything is
            // stored.
            Assert.Throws<ArgumentException>(() => _db.InsertProductWithPrices(product, Prices(1.005m, 1)));
            // A list with no USD price does not cover the seller's currencies and throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => _db.InsertProductWithPrices(product, new() { new ProductPriceInput { CurrencyId = Db.Sdg, Price = 5 } }));
            Assert.Equal(0, _db.GetTotalCount(s.Seller.ToString()));
        }

        [Fact]
        public void Units_are_added_renamed_and_deleted()
        {
            var s = Db.NewSeller();
            // InsertUnit takes no seller; the unit is stored under the signed-in seller, as the
            // later lookup by seller_id shows.
            Db.SignIn(s.Admin, s.Seller, "seller_admin");

            Assert.True(_db.InsertUnit(new UnitItem { UnitNameAr = "لتر", UnitNameEn = "Liter" }));
            int id = Db.Int("SELECT id FROM tel_measuring_unit WHERE seller_id = :p0", s.Seller);
            Assert.True(_db.IsUnitNameExists("لتر", s.Seller, false));
            // Given true and the unit's own id, the check returns false for the unit's own name.
            Assert.False(_db.IsUnitNameExists("لتر", s.Seller, true, id));
            Assert.True(_db.UpdateUnit(new UnitItem { Id = id, UnitNameAr = "جالون", UnitNameEn = "Gallon" }));
            Assert.Equal(("جالون", "Gallon"), (_db.GetUnitById(id).UnitNameAr, _db.GetUnitById(id).UnitNameEn));
            // "gal" finds the unit renamed "Gallon", so the count matches part of the English name
            // regardless of case.
            Assert.Equal(1, _db.GetUnitCount(s.Seller.ToString(), "gal"));

            Assert.True(_db.DeleteUnit(id));
            Assert.Equal(0, _db.GetUnitCount(s.Seller.ToString()));
            Assert.False(_db.IsUnitNameExists("جالون", s.Seller, false));
        }

        [Fact]
        public async Task Seller_currencies_are_listed_and_saved_keeping_the_local_one()
        {
            var s = Db.NewSeller();
            var items = await _db.GetCurrenciesForSellerAsync(s.Seller.ToString());
            // Every currency is listed; NewSeller assigned SDG as local and USD.
            Assert.Equal(new[] { ("SDG", true), ("EUR", false), ("USD", true) }, items.Select(i => (i.Currency.CurrencyCode, i.IsAssigned)));

            // Only EUR is ticked, so both SDG and USD are unticked.
            foreach (var i in items) i.IsAssigned = i.Currency.CurrencyCode == "EUR";
            await _db.SaveSellerCurrenciesAsync(s.Seller.ToString(), items);

            var saved = await _db.GetCurrenciesForSellerAsync(s.Seller.ToString());
            // SDG stays assigned although it was unticked, while USD is dropped, so the save keeps
            // the local currency.
            Assert.Equal(new[] { "SDG", "EUR" }, saved.Where(i => i.IsAssigned).Select(i => i.Currency.CurrencyCode));
        }

        /// <summary>After login the seller's lookups are cached. The last step of
        /// InitializeAsync (also under RefreshAsync) fills SessionService through InvoiceService, where a
        /// toast would throw in the tests; the four lists are loaded before it.</summary>
        [Fact]
        public async Task Lookup_cache_loads_the_sellers_sale_points_categories_products_and_units()
        {
            Db.SignIn(Db.Admin, Db.Seller, "seller_admin");
            var cache = DataCacheService.Instance;
            // Record.ExceptionAsync swallows the failure of the last refresh step, which comes
            // after the four lists are loaded.
            await Record.ExceptionAsync(cache.RefreshAsync);

            Assert.Equal(new[] { "HQ", "STOREHOUSE", "SALE_POINT" }, cache.Sailpoints.Select(p => p.SailpointType));
            Assert.Equal(new[] { "مواد غذائية" }, cache.Categories.Select(c => c.NameAr));
            Assert.Equal(new[] { "سكر", "صيانة مكيف" }, cache.Products.Select(p => p.ProductName));
            // The seed gives sugar only unit 2.
            Assert.Equal(new[] { 2 }, cache.GetUnitsByProduct(Db.Sugar).Select(u => u.Id));
        }
    }
}
