namespace lorvenor.fenvavo.ui.Models
{
    /// <summary>
    /// One entry of the arrange combo box: the grouping and its localized name.
    /// </summary>
    public class ArangeBy
    {
        public ArrangeType Id { get; set; }

        public string Name { get; set; }
    }
}
