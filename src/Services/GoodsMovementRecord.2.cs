/*
 * A plain holder of three goods movement counts, with no logic.
 */
namespace taxpayer_terminal.Services
{
    public class GoodsMovementRecord
    {
        public int MovOrdCount { get; set; }
        public int ToSailpotinCount { get; set; }
        public int CarCount { get; set; }
    }
}
