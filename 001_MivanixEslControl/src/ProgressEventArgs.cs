namespace Mivanix.EslControl
{
    /// <summary>
    /// Image update progress: labels with an image pending, labels processed and labels in total.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        public int Pending { get; set; }
        public int Processed { get; set; }
        public int Total { get; set; }
    }
}
