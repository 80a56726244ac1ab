namespace lorvenor.fenvavo.ui.Models
{
    /// <summary>
    /// How photos are grouped under date headers. The value is stored as an int in the arrange
    /// and sort settings.
    /// </summary>
    public enum ArrangeType
    {
        Year,
        Month,
        Day
    }
}
