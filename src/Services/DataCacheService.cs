/*
 * Keeps one shared, in-memory copy of the session seller's sale points, categories, products and
 * units, and answers product and unit lookups from it without going back to the database.
 * InitializeAsync fills each list only while it is empty, then re-reads the seller TIN, services
 * and products into SessionService on every call. RefreshAsync empties everything and calls
 * InitializeAsync again. UserSession.SellerId must be set before either call, because every load
 * is keyed on it.
 */
using System.Threading.Tasks;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Helpers.taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services
{
    public class DataCacheService
    {
        private static DataCacheService _instance;
        /// <summary>
        /// The instance is created on first access and then reused, so every caller sees the same
        /// lists.
        /// </summary>
        public static DataCacheService Instance => _instance ??= new DataCacheService();

        public List<CategoryItem> Categories { get; private set; } = new();
        public List<SailpointItem> Sailpoints { get; private set; } = new();
        public List<Tel_product_Detail> Products { get; private set; } = new();
        public List<UnitItem> AllUnits { get; private set; } = new();

        private readonly DatabaseService _db = new();
        private readonly InvoiceService _db1 = new();

        public async Task InitializeAsync()
        {
            // A list that comes back empty from the database stays empty, so the next call queries
            // it again.
            if (Sailpoints.Count is 0)
            {
                // Runs the load on a thread-pool thread so the awaiting caller is not blocked
                // while it runs.
                Sailpoints = await Task.Run(() => _db.GetSailpointsBySeller(Convert.ToInt32(UserSession.SellerId)));

            }
            if (Categories.Count == 0)
            {

                Categories = await _db.GetAllCategoriesAsync(Convert.ToInt32(UserSession.SellerId));

            }


            if (Products.Count == 0)
            {
                Products = await _db.GetAllProductsAsync(Convert.ToInt32(UserSession.SellerId));
            }


            if (AllUnits.Count == 0)
            {

                AllUnits = await _db.GetAllUnitsAsync(Convert.ToInt32(UserSession.SellerId));
            }



            // These three reads run on every call, even when the lists above were already cached.
            SessionService.seller_tin = _db1.Get_seller_tin(UserSession.SellerId);
            SessionService.seller_services = _db1.Get_Services_Seller(UserSession.SellerId);
            SessionService.seller_products = _db1.GetProduct_by_seller(UserSession.SellerId);

        }


        public List<Tel_product_Detail> GetProductsByCategory(int categoryId)
        {
            return Products.Where(p => p.CategoryId == categoryId).ToList();
        }

      
        public List<UnitItem> GetUnitsByProduct(int productId)
        {
            return AllUnits.Where(u => u.ProductId == productId).ToList();
        }

        public async Task RefreshAsync()
        {
            Sailpoints.Clear();
            Categories.Clear();
            Products.Clear();
            AllUnits.Clear();

            // SessionService lists are emptied in place, so any code holding references to them
            // sees the empty lists until the reload fills them.
            SessionService.seller_services.Clear();
            SessionService.seller_products.Clear();
            await InitializeAsync();
        }
    }
}
