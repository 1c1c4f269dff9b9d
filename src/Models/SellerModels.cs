/*
 * Property-only carriers for what the terminal reads and shows: login outputs, a monthly
 * movement-order quota and its usage, the result of saving an order, sale points, product and
 * service rows, a product price per currency, per-currency invoice totals, and two shapes of
 * currency record. They hold no logic and do no checking, so any rule on their values lives in the
 * code that fills or reads them. The only links between them are shared numbers such as SellerId
 * and currency ids.
 */
namespace taxpayer_terminal.Models
{
    /// <summary>Outputs of the terminal_login_V4 procedure, each as the text the procedure returned.</summary>
    public class LoginResult
    {
        /// <summary>
        /// Every output is kept as a string, including flags such as Success, ForcePasswordChange
        /// and HasCurrency, so callers compare text rather than test a bool.
        /// </summary>
        public string? Success { get; set; }
        public string? Message { get; set; }
        public string? UserId { get; set; }
        public string? FullName { get; set; }
        public string? RoleId { get; set; }
        public string? RoleName { get; set; }
        public string? SellerId { get; set; }
        public string? SellerName { get; set; }
        public string? Lang { get; set; }
        public string? ForcePasswordChange { get; set; }
        public string? InvoiceType { get; set; }
        public string? HasCurrency { get; set; }
    }

    public class MovementOrderQuota
    {
        public int MonthlyQuota { get; set; }
        public int Consumed { get; set; }
    }

    public class SaveMovementOrderResult
    {
        public bool Success { get; set; }
        public int OrderId { get; set; }
        public string? Message { get; set; }
    }

    public class SailpointItem
    {
        public int Id { get; set; }
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
        public int SellerId { get; set; }
        public string? SailpointType { get; set; }
    }

    public class Tel_product_Detail
    {
        public int Id { get; set; }
        public string? ProductName { get; set; }
        public string? ProductCode { get; set; }
        public int CategoryId { get; set; }
        public int SellerId { get; set; }
        /// <summary>
        /// price is a decimal, so money values keep exact decimal digits rather than binary
        /// floating-point rounding.
        /// </summary>
        public decimal price { get; set; }
        public int Unit { get; set; }
        public string? UnitName { get; set; }
        public int ProductCurrency { get; set; }
        /// <summary>
        /// status is a single char, while the product queries elsewhere in this code select active
        /// rows with STATUS = 'Y'.
        /// </summary>
        public char status { get; set; }
    }

    public class Tel_Service_Detail
    {
        public int ID { get; set; }
        public string? ServiceName { get; set; }
        public string? ServiceNameEn { get; set; }
        public int CAT_TYPE { get; set; }
        public int Rate_Id { get; set; }
        public decimal Rate_value { get; set; }
        public int Rate_div { get; set; }
        public int Rate_mult { get; set; }
        public int SellerId { get; set; }
        public int SUB_CAT_ID { get; set; }
        public int MAIN_CAT_ID { get; set; }
    }

    /// <summary>A product's price in one of the seller's currencies; PriceText is the text typed for it.</summary>
    public class ProductPriceInput
    {
        public long CurrencyId { get; set; }
        public string? CurrencyCode { get; set; }
        public string? CurrencyName { get; set; }
        public bool IsLocal { get; set; }
        /// <summary>
        /// Price is nullable so that a missing price can be told apart from a price of zero;
        /// PriceText keeps the typed text beside it.
        /// </summary>
        public decimal? Price { get; set; }
        public string? PriceText { get; set; }
    }

    public class TelInvoiceCurrencyTotal
    {
        public string? CurrencyCode { get; set; }
        public string? CurrencySymbol { get; set; }
        public string? CurrencyNameAr { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal TotalTax { get; set; }
    }

    public class Currency
    {
        public int CurrencyId { get; set; }
        public string? CurrencyCode { get; set; }
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
        public string? Symbol { get; set; }
        public bool IsLocal { get; set; }
    }

    public class CurrencyDataModel
    {
        /// <summary>
        /// Names mirror database column names, and is_local is a string here while Currency.IsLocal
        /// is a bool, so moving a record between the two shapes needs an explicit conversion.
        /// </summary>
        public int currency_id { get; set; }
        public string? name_ar { get; set; }
        public string? name_en { get; set; }
        public decimal exchange_rate { get; set; }
        public string? curr_code { get; set; }
        public string? is_local { get; set; }
        public string? sub_curr { get; set; }
    }
}
