/*
 * Keeps one shared, lazily created in-memory cache of the signed-in seller's sailpoints,
 * categories, products and units. InitializeAsync fills these lists from DatabaseService, and the
 * lookup methods then filter them in memory without touching the database. A list is fetched only
 * while it is empty, so RefreshAsync clears all four lists before calling InitializeAsync to force
 * a full reload. Every call to InitializeAsync also stores the seller's TIN in SessionService.
 */
using taxpayer_terminal.Helpers.taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace taxpayer_terminal.Services
{
    public class DataCacheService
    {
        private static DataCacheService? _instance;
        public static DataCacheService Instance => _instance ??= new DataCacheService();

        public List<CategoryItem> Categories { get; private set; } = new();
        public List<SailpointItem> Sailpoints { get; private set; } = new();
        public List<ProductItem> Products { get; private set; } = new();
        public List<UnitItem> AllUnits { get; private set; } = new();

        /// <summary>
        /// This is constructed together with the singleton, so the first access to Instance reads
        /// the connection string from configuration and throws if it is missing.
        /// </summary>
        private readonly DatabaseService _db = new();
        private readonly InvoiceService _db1 = new();

        public async Task InitializeAsync()
        {
            // If the database returns an empty list, the cache stays empty and the next call
            // queries again.
            if (Sailpoints.Count == 0)
                Sailpoints = await Task.Run(() => _db.GetSailpointsBySeller(Convert.ToInt32(UserSession.SellerId)));

            if (Categories.Count == 0)
                Categories = await _db.GetAllCategoriesAsync(Convert.ToInt32(UserSession.SellerId));

            if (Products.Count == 0)
                Products = await _db.GetAllProductsAsync(Convert.ToInt32(UserSession.SellerId));

            if (AllUnits.Count == 0)
                AllUnits = await _db.GetAllUnitsAsync(Convert.ToInt32(UserSession.SellerId));

            SessionService.seller_tin = _db1.Get_seller_tin(UserSession.SellerId);
        }

        public List<ProductItem> GetProductsByCategory(int categoryId)
            => Products.Where(p => p.CategoryId == categoryId).ToList();

        public List<UnitItem> GetUnitsByProduct(int productId)
            => AllUnits.Where(u => u.ProductId == productId).ToList();

        public async Task RefreshAsync()
        {
            Sailpoints.Clear();
            Categories.Clear();
            Products.Clear();
            AllUnits.Clear();
            await InitializeAsync();
        }
    }
}
