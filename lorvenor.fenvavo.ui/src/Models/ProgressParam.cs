namespace lorvenor.fenvavo.ui.Models
{
    /// <summary>
    /// Progress shown by the progress window: a caption and Current done out of Count.
    /// </summary>
    public class ProgressParam
    {
        public string Text { get; set; }

        public int Count { get; set; }

        public int Current { get; set; }
    }
}
