/*
 * Plain data holder pairing an integer Id with a NameAr string.
 */
namespace taxpayer_terminal.Models
{
    public class CategoryItem
    {
        public int Id { get; set; }
        public string NameAr { get; set; }
    }
}
