/*
 * Pairs an optional item name with a double-precision quantity.
 */
namespace taxpayer_terminal.Services
{
    public class ItemQuantityModel
    {
        public string? ItemName { get; set; }
        public double Quantity { get; set; }
    }
}
