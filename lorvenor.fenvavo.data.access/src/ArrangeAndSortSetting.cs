
/*
 * Holds a sort key and its direction, an arrangement code and an optional zoom value.
 */
namespace lorvenor.fenvavo.data.access
{
    public class ArrangeAndSortSetting
    {
        public string SortBy { get; set; }
        public bool Ascending { get; set; }
        public int Arrange { get; set; }
        public int? ZoomValue { get; set; }
    }
}
