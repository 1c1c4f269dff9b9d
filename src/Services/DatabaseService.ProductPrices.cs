/*
 * Reads and saves a seller's active products, with one price for each of the seller's active
 * currencies, and lists the seller's active staff, all against Oracle tables. ReadProductServices
 * turns joined product × currency rows into TelService objects that carry a Prices list.
 * GetProductPriceInputs builds the per-currency price form for a new or existing product. Insert
 * and update both go through SaveSellerProductPrices, which uses one transaction to check the
 * submitted currencies, write the product row with its local-currency price and merge every
 * currency price. A product already referenced by invoice details is retired and re-inserted
 * rather than edited, and deletion only flips STATUS.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Oracle.ManagedDataAccess.Client;
using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Returns the seller's active products, newest ID first, each with the seller's active
        /// currencies and any active price in each. If offset is given, pageSize must also be
        /// non-null, or pageSize!.Value throws; without offset every matching product is returned.
        /// </summary>
        private List<TelService> ReadProductServices(string sellerId, string? search, int? offset, int? pageSize)
        {
            bool hasSearch = !string.IsNullOrWhiteSpace(search);
            // Besides text columns of the product, service and unit, a product matches when one of
            // the seller's active currencies matches by code, Arabic or English name, or by the
            // product's price in it as text. The LEFT JOIN lets currency names match even where
            // the product has no price row.
            string searchClause = hasSearch
                ? @"
      AND (UPPER(P.PRODUCT_NAME) LIKE :search
        OR UPPER(P.PRODUCT_CODE) LIKE :search
        OR UPPER(S.SERVICE_NAME) LIKE :search
        OR UPPER(P.LOCAL_NAME) LIKE :search
        OR UPPER(P.SPECIFICATION) LIKE :search
        OR UPPER(P.DESCRIPTION) LIKE :search
        OR UPPER(U.UNIT_NAME) LIKE :search
        OR EXISTS (
            SELECT 1 FROM TEL_SELLER_CURRENCY SC2
            JOIN TEL_CURRENCY C2 ON C2.ID = SC2.CURRENCY_ID AND C2.IS_ACTIVE = 'Y'
            LEFT JOIN TEL_PRODUCT_PRICE PP2
              ON PP2.PRODUCT_ID = P.ID AND PP2.CURRENCY_ID = C2.ID AND PP2.STATUS = 'Y'
            WHERE SC2.SELLER_ID = P.SELLER_ID
              AND (UPPER(C2.CURRENCY_CODE) LIKE :search
                OR UPPER(C2.NAME_AR) LIKE :search
                OR UPPER(C2.NAME_EN) LIKE :search
                OR TO_CHAR(PP2.PRICE) LIKE :search)))"
                : "";
            // Paging sits inside the PRODUCTS subquery, before the currency join, so offset and
            // pageSize count products rather than product-currency rows. For example, offset 20
            // and pageSize 10 give products 21–30 by descending ID, each with all its currency
            // rows.
            string pageClause = offset.HasValue ? " OFFSET :offset ROWS FETCH NEXT :pageSize ROWS ONLY" : "";
            // The outer ORDER BY keeps products in descending ID order and, within a product,
            // lists the local currency first and then the others by currency code; the Prices
            // lists keep that order.
            string sql = @"
WITH PRODUCTS AS (
    SELECT P.ID, P.SELLER_ID, P.CATEGORY_ID SERVICE_ID, S.SERVICE_NAME,
           P.PRODUCT_CODE, P.PRODUCT_NAME, P.LOCAL_NAME, P.SPECIFICATION,
           P.UNIT UNIT_ID, U.UNIT_NAME, P.DESCRIPTION, P.STATUS, S.CAT_TYPE
    FROM TEL_PRODUCT P
    JOIN TEL_SERVICE S ON S.ID = P.CATEGORY_ID
    LEFT JOIN TEL_MEASURING_UNIT U ON U.ID = P.UNIT
    WHERE P.SELLER_ID = :sellerId AND P.STATUS = 'Y'" + searchClause + @"
    ORDER BY P.ID DESC" + pageClause + @"
), CURRENCIES AS (
    SELECT SC.SELLER_ID, C.ID CURRENCY_ID, C.CURRENCY_CODE, C.NAME_AR, C.IS_LOCAL
    FROM TEL_SELLER_CURRENCY SC
    JOIN TEL_CURRENCY C ON C.ID = SC.CURRENCY_ID
    WHERE SC.SELLER_ID = :sellerId AND C.IS_ACTIVE = 'Y'
)
SELECT P.*, C.CURRENCY_ID, C.CURRENCY_CODE, C.NAME_AR, C.IS_LOCAL, PP.PRICE CURRENCY_PRICE
FROM PRODUCTS P
LEFT JOIN CURRENCIES C ON C.SELLER_ID = P.SELLER_ID
LEFT JOIN TEL_PRODUCT_PRICE PP
  ON PP.PRODUCT_ID = P.ID AND PP.CURRENCY_ID = C.CURRENCY_ID AND PP.STATUS = 'Y'
ORDER BY P.ID DESC, CASE WHEN C.IS_LOCAL = 'Y' THEN 0 ELSE 1 END, C.CURRENCY_CODE";

            var result = new List<TelService>();
            // One product arrives as several rows, one per currency; byId folds them into one
            // object while result keeps first-seen order.
            var byId = new Dictionary<int, TelService>();
            using var conn = new OracleConnection(ConnectionString);
            using var cmd = new OracleCommand(sql, conn) { BindByName = true };
            cmd.Parameters.Add("sellerId", OracleDbType.Varchar2).Value = sellerId;
            // The term is trimmed, uppercased and wrapped in wildcards to match the UPPER(...)
            // columns; " abc " becomes "%ABC%".
            if (hasSearch) cmd.Parameters.Add("search", OracleDbType.Varchar2).Value = $"%{search!.Trim().ToUpperInvariant()}%";
            if (offset.HasValue)
            {
                cmd.Parameters.Add("offset", OracleDbType.Int32).Value = offset.Value;
                cmd.Parameters.Add("pageSize", OracleDbType.Int32).Value = pageSize!.Value;
            }
            conn.Open();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                int id = Convert.ToInt32(reader["ID"]);
                if (!byId.TryGetValue(id, out var product))
                {
                    // Missing SERVICE_ID and UNIT_ID become 0 and a missing CAT_TYPE becomes 55;
                    // string columns that are NULL become empty strings through DBNull.ToString.
                    product = new TelService
                    {
                        ID = id,
                        SellerId = Convert.ToInt32(reader["SELLER_ID"]),
                        SERVICE_ID = reader["SERVICE_ID"] == DBNull.Value ? 0 : Convert.ToInt32(reader["SERVICE_ID"]),
                        SERVICE_NAME = reader["SERVICE_NAME"].ToString()!,
                        PRODUCT_CODE = reader["PRODUCT_CODE"].ToString()!,
                        PRODUCT_NAME = reader["PRODUCT_NAME"].ToString()!,
                        LOCAL_NAME = reader["LOCAL_NAME"].ToString()!,
                        SPECIFICATION = reader["SPECIFICATION"].ToString()!,
                        UNIT_ID = reader["UNIT_ID"] == DBNull.Value ? 0 : Convert.ToInt32(reader["UNIT_ID"]),
                        UNIT_NAME = reader["UNIT_NAME"].ToString()!,
                        DESCRIPTION = reader["DESCRIPTION"].ToString()!,
                        STATUS = reader["STATUS"].ToString()!,
                        CAT_TYPE = reader["CAT_TYPE"] == DBNull.Value ? 55 : Convert.ToInt32(reader["CAT_TYPE"])
                    };
                    byId.Add(id, product);
                    result.Add(product);
                }
                // CURRENCY_ID is NULL only when the seller has no active currency at all, from the
                // LEFT JOIN; such a product gets an empty Prices list and keeps its default PRICE.
                if (reader["CURRENCY_ID"] != DBNull.Value)
                {
                    var price = new ProductPriceInput
                    {
                        CurrencyId = Convert.ToInt64(reader["CURRENCY_ID"]),
                        CurrencyCode = reader["CURRENCY_CODE"].ToString()!,
                        CurrencyName = reader["NAME_AR"].ToString()!,
                        IsLocal = reader["IS_LOCAL"].ToString() == "Y",
                        Price = reader["CURRENCY_PRICE"] == DBNull.Value ? null : Convert.ToDecimal(reader["CURRENCY_PRICE"])
                    };
                    product.Prices.Add(price);
                    // The product's PRICE mirrors the local currency's price, or 0 when that
                    // currency has no active price row.
                    if (price.IsLocal) product.PRICE = price.Price ?? 0;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns one entry per active seller currency, local first, with the product's current
        /// price as text. With a productId, it first checks that the product is active and belongs
        /// to the seller and throws otherwise; with none, every PriceText is empty, which serves a
        /// new product.
        /// </summary>
        public List<ProductPriceInput> GetProductPriceInputs(int sellerId, int? productId = null)
        {
            using var conn = new OracleConnection(ConnectionString);
            conn.Open();
            if (productId.HasValue)
            {
                using var ownershipCmd = new OracleCommand("SELECT COUNT(*) FROM TEL_PRODUCT WHERE ID = :id AND SELLER_ID = :seller AND STATUS = 'Y'", conn) { BindByName = true };
                ownershipCmd.Parameters.Add("id", OracleDbType.Int32).Value = productId.Value;
                ownershipCmd.Parameters.Add("seller", OracleDbType.Int32).Value = sellerId;
                if (Convert.ToInt32(ownershipCmd.ExecuteScalar()) != 1)
                    throw new InvalidOperationException("المنتج غير نشط أو لا يتبع هذا البائع.");
            }

            using var cmd = new OracleCommand(@"
SELECT C.ID, C.CURRENCY_CODE, C.NAME_AR, C.IS_LOCAL, PP.PRICE
FROM TEL_SELLER_CURRENCY SC
JOIN TEL_CURRENCY C ON C.ID = SC.CURRENCY_ID AND C.IS_ACTIVE = 'Y'
LEFT JOIN TEL_PRODUCT_PRICE PP
  ON PP.CURRENCY_ID = C.ID AND PP.PRODUCT_ID = :productId AND PP.STATUS = 'Y'
WHERE SC.SELLER_ID = :seller
ORDER BY CASE WHEN C.IS_LOCAL = 'Y' THEN 0 ELSE 1 END, C.CURRENCY_CODE", conn) { BindByName = true };
            // Binding NULL makes PP.PRODUCT_ID = :productId never true, so the LEFT JOIN yields no
            // prices when no product is given.
            cmd.Parameters.Add("productId", OracleDbType.Int32).Value = productId.HasValue ? (object)productId.Value : DBNull.Value;
            cmd.Parameters.Add("seller", OracleDbType.Int32).Value = sellerId;
            var list = new List<ProductPriceInput>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Prices are shown with two decimals in invariant culture, so 12.5 becomes
                // "12.50"; a missing price gives an empty string.
                list.Add(new ProductPriceInput
                {
                    CurrencyId = Convert.ToInt64(reader["ID"]),
                    CurrencyCode = reader["CURRENCY_CODE"].ToString()!,
                    CurrencyName = reader["NAME_AR"].ToString()!,
                    IsLocal = reader["IS_LOCAL"].ToString() == "Y",
                    PriceText = reader["PRICE"] == DBNull.Value ? "" : Convert.ToDecimal(reader["PRICE"]).ToString("0.00", CultureInfo.InvariantCulture)
                });
            }
            return list;
        }

        public bool InsertProductWithPrices(TelProduct product, List<ProductPriceInput> prices)
            => SaveSellerProductPrices(product, prices, false);

        public bool UpdateProductWithPrices(TelProduct product, List<ProductPriceInput> prices)
            => SaveSellerProductPrices(product, prices, true);

        /// <summary>
        /// Every statement of a save runs on the shared connection and transaction; BindByName lets
        /// parameters be added in any order.
        /// </summary>
        private OracleCommand ProductPriceCommand(string sql, OracleConnection conn, OracleTransaction tx)
            => new OracleCommand(sql, conn) { BindByName = true, Transaction = tx };

        /// <summary>
        /// Returns true on success and otherwise throws; a failure inside the transaction rolls
        /// back every write before rethrowing. In update mode the product is locked with FOR UPDATE
        /// until commit.
        /// </summary>
        private bool SaveSellerProductPrices(TelProduct product, List<ProductPriceInput> prices, bool update)
        {
            if (product == null || prices == null || prices.Count == 0)
                throw new ArgumentException("يجب تحديد المنتج والأسعار.");
            // Each CurrencyId may appear once. A non-null price must be at least 0, below 10^16
            // and have at most two decimals: 12.345 rounds to 12.34, which differs, so it is
            // rejected. Null prices pass.
            if (prices.Select(x => x.CurrencyId).Distinct().Count() != prices.Count || prices.Any(x => x.Price.HasValue && (x.Price.Value < 0 || x.Price.Value >= 10000000000000000M || decimal.Round(x.Price.Value, 2) != x.Price.Value)))
                throw new ArgumentException("الأسعار مكررة أو غير صحيحة.");

            using var conn = new OracleConnection(ConnectionString);
            conn.Open();
            using var tx = conn.BeginTransaction();
            try
            {
                // The seller's active currencies are re-read inside the transaction so the check
                // below uses the same state that the writes will see.
                var active = new HashSet<long>();
                var local = new List<long>();
                using (var cmd = ProductPriceCommand(@"
SELECT C.ID, C.IS_LOCAL
FROM TEL_SELLER_CURRENCY SC
JOIN TEL_CURRENCY C ON C.ID = SC.CURRENCY_ID
WHERE SC.SELLER_ID = :seller AND C.IS_ACTIVE = 'Y'", conn, tx))
                {
                    cmd.Parameters.Add("seller", OracleDbType.Int32).Value = product.SELLER_ID;
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        long id = Convert.ToInt64(reader["ID"]);
                        active.Add(id);
                        if (reader["IS_LOCAL"].ToString() == "Y") local.Add(id);
                    }
                }
                // The submitted currencies must equal the active set exactly, neither missing nor
                // extra: a seller with currencies {1, 2} and prices for {1} fails. Exactly one
                // active currency must be local.
                if (local.Count != 1 || !active.SetEquals(prices.Select(x => x.CurrencyId)))
                    throw new InvalidOperationException("تغيرت عملات البائع أو لم يتم تعيين العملة المحلية. أغلق النافذة وافتحها مجدداً.");
                // Single cannot fail here, because the local currency is in the active set, which
                // equals the submitted set; the local price may still be null.
                decimal? localPrice = prices.Single(x => x.CurrencyId == local[0]).Price;
                bool insertMode = !update;
                if (update)
                {
                    // FOR UPDATE locks the product row until commit or rollback; a null result
                    // means the row is inactive, gone or not the seller's.
                    using (var cmd = ProductPriceCommand(@"
SELECT ID FROM TEL_PRODUCT WHERE ID = :id AND SELLER_ID = :seller AND STATUS = 'Y' FOR UPDATE", conn, tx))
                    {
                        cmd.Parameters.Add("id", OracleDbType.Int32).Value = product.ID;
                        cmd.Parameters.Add("seller", OracleDbType.Int32).Value = product.SELLER_ID;
                        if (cmd.ExecuteScalar() == null) throw new InvalidOperationException("المنتج غير نشط أو تم تعديله بواسطة مستخدم آخر.");
                    }
                    // If any invoice detail references the product, insertMode turns true: the old
                    // row is set to STATUS 'N' and a new row is inserted, so existing invoice
                    // details keep pointing at the unchanged old row.
                    using (var cmd = ProductPriceCommand("SELECT COUNT(*) FROM TEL_INVOICE_DETAIL WHERE PRODUCT_ID = :id", conn, tx))
                    {
                        cmd.Parameters.Add("id", OracleDbType.Int32).Value = product.ID;
                        insertMode = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                    }
                    if (insertMode)
                    {
                        using var cmd = ProductPriceCommand("UPDATE TEL_PRODUCT SET STATUS = 'N' WHERE ID = :id AND SELLER_ID = :seller", conn, tx);
                        cmd.Parameters.Add("id", OracleDbType.Int32).Value = product.ID;
                        cmd.Parameters.Add("seller", OracleDbType.Int32).Value = product.SELLER_ID;
                        cmd.ExecuteNonQuery();
                    }
                }

                // The insert returns the generated ID through RETURNING INTO; the update touches
                // only the seller's active row.
                string productSql = insertMode
                    ? @"
INSERT INTO TEL_PRODUCT
(CATEGORY_ID, PRODUCT_CODE, PRODUCT_NAME, LOCAL_NAME, SPECIFICATION, UNIT, PRICE, DESCRIPTION, SELLER_ID, STATUS)
VALUES (:cat, :code, :name, :localName, :spec, :unit, :localPrice, :description, :seller, 'Y')
RETURNING ID INTO :newId"
                    : @"
UPDATE TEL_PRODUCT SET CATEGORY_ID = :cat, PRODUCT_CODE = :code, PRODUCT_NAME = :name,
LOCAL_NAME = :localName, SPECIFICATION = :spec, UNIT = :unit, PRICE = :localPrice, DESCRIPTION = :description
WHERE ID = :id AND SELLER_ID = :seller AND STATUS = 'Y'";
                int productId = product.ID;
                using (var cmd = ProductPriceCommand(productSql, conn, tx))
                {
                    cmd.Parameters.Add("cat", OracleDbType.Int32).Value = product.SERVICE_ID;
                    cmd.Parameters.Add("code", OracleDbType.Varchar2).Value = (object?)product.PRODUCT_CODE ?? DBNull.Value;
                    cmd.Parameters.Add("name", OracleDbType.Varchar2).Value = (object?)product.PRODUCT_NAME ?? DBNull.Value;
                    cmd.Parameters.Add("localName", OracleDbType.Varchar2).Value = (object?)product.LOCAL_NAME ?? DBNull.Value;
                    cmd.Parameters.Add("spec", OracleDbType.Varchar2).Value = (object?)product.SPECIFICATION ?? DBNull.Value;
                    cmd.Parameters.Add("unit", OracleDbType.Varchar2).Value = (object?)product.UNIT_ID ?? DBNull.Value;
                    cmd.Parameters.Add("localPrice", OracleDbType.Decimal).Value = localPrice;
                    cmd.Parameters.Add("description", OracleDbType.Varchar2).Value = (object?)product.DESCRIPTION ?? DBNull.Value;
                    cmd.Parameters.Add("seller", OracleDbType.Int32).Value = product.SELLER_ID;
                    if (insertMode) cmd.Parameters.Add("newId", OracleDbType.Decimal).Direction = ParameterDirection.Output;
                    else cmd.Parameters.Add("id", OracleDbType.Int32).Value = product.ID;
                    // Exactly one affected row is required; anything else aborts and rolls back
                    // the whole save.
                    if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("لم يتم حفظ المنتج.");
                    // The RETURNING output comes back as OracleDecimal and is narrowed to int.
                    if (insertMode) productId = (int)((Oracle.ManagedDataAccess.Types.OracleDecimal)cmd.Parameters["newId"].Value).Value;
                }

                // MERGE updates and reactivates an existing price row for the product and
                // currency, or inserts one; after a re-insert the new product ID has no rows, so
                // every currency is inserted.
                foreach (var price in prices)
                {
                    using var cmd = ProductPriceCommand(@"
MERGE INTO TEL_PRODUCT_PRICE PP
USING (SELECT :productId PRODUCT_ID, :currencyId CURRENCY_ID, :price PRICE FROM DUAL) V
ON (PP.PRODUCT_ID = V.PRODUCT_ID AND PP.CURRENCY_ID = V.CURRENCY_ID)
WHEN MATCHED THEN UPDATE SET PP.PRICE = V.PRICE, PP.STATUS = 'Y', PP.UPDATE_DATE = CURRENT_TIMESTAMP
WHEN NOT MATCHED THEN INSERT (PRODUCT_ID, CURRENCY_ID, PRICE, STATUS, CREATE_DATE)
VALUES (V.PRODUCT_ID, V.CURRENCY_ID, V.PRICE, 'Y', CURRENT_TIMESTAMP)", conn, tx);
                    cmd.Parameters.Add("productId", OracleDbType.Int32).Value = productId;
                    cmd.Parameters.Add("currencyId", OracleDbType.Int64).Value = price.CurrencyId;
                    cmd.Parameters.Add("price", OracleDbType.Decimal).Value = price.Price;
                    cmd.ExecuteNonQuery();
                }
                // The product object gets its ID and local price only after commit, so a failed
                // save leaves it as it was.
                tx.Commit();
                product.ID = productId;
                product.PRICE = localPrice;
                return true;
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>
        /// Soft delete: returns false when the product is already inactive, missing or belongs to
        /// another seller. Price rows are left untouched.
        /// </summary>
        public bool DeleteSellerProduct(int productId, int sellerId)
        {
            using var conn = new OracleConnection(ConnectionString);
            conn.Open();
            using var cmd = new OracleCommand(@"
UPDATE TEL_PRODUCT SET STATUS = 'N'
WHERE ID = :id AND SELLER_ID = :seller AND STATUS = 'Y'", conn)
                { BindByName = true };
            cmd.Parameters.Add("id", OracleDbType.Int32).Value = productId;
            cmd.Parameters.Add("seller", OracleDbType.Int32).Value = sellerId;
            return cmd.ExecuteNonQuery() == 1;
        }

        /// <summary>
        /// Lists the seller's active users, newest first, with their role name and optional sale
        /// point. sellerId must parse as an integer, or Convert.ToInt32 throws before the query
        /// runs. The sale point join also requires the same seller, and SAILPOINT_NAME is empty
        /// when none matches.
        /// </summary>
        public List<StaffUser> GetAllUsers(string sellerId)
        {
            var users = new List<StaffUser>();
            using var conn = new OracleConnection(ConnectionString);
            using var cmd = new OracleCommand(@"
        SELECT U.ID, U.FULL_NAME, U.LOGIN_NAME, U.PHONE, U.EMAIL,
               R.ROLE_NAME_AR, U.SP_ID,
               SP.NAME_AR AS SAILPOINT_NAME
        FROM TEL_USER_INFO U
        JOIN TEL_USER_ROLE R ON R.ID = U.TEL_ROLE_ID
        LEFT JOIN TEL_SAILPOINT SP
          ON SP.ID = U.SP_ID AND SP.SELLER_ID = U.SELLER_ID
        WHERE U.SELLER_ID = :sellerId AND U.STATUS = 'Y'
        ORDER BY U.ID DESC", conn)
            { BindByName = true };
            cmd.Parameters.Add("sellerId", OracleDbType.Int32).Value = Convert.ToInt32(sellerId);

            conn.Open();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                users.Add(new StaffUser
                {
                    ID = Convert.ToInt32(reader["ID"]),
                    FULL_NAME = reader["FULL_NAME"]?.ToString(),
                    LOGIN_NAME = reader["LOGIN_NAME"]?.ToString(),
                    PHONE = reader["PHONE"]?.ToString(),
                    EMAIL = reader["EMAIL"]?.ToString(),
                    ROLE_NAME_AR = reader["ROLE_NAME_AR"]?.ToString(),
                    SP_ID = reader["SP_ID"] == DBNull.Value ? null : Convert.ToInt32(reader["SP_ID"]),
                    SAILPOINT_NAME = reader["SAILPOINT_NAME"] == DBNull.Value ? "" : reader["SAILPOINT_NAME"].ToString()
                });
            }
            return users;
        }
    }
}
