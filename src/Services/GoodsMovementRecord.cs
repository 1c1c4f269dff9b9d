/*
 * Holds three counts about goods movement: orders, sale-point destinations and cars.
 */
using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services
{
    public class GoodsMovementRecord
    {
        public int MovOrdCount { get; set; }
        public int ToSailpotinCount { get; set; }
        public int CarCount { get; set; }
    }

}
