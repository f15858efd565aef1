namespace Scribe.Data
{
    /// <summary>
    /// The input mode a document is in.
    /// </summary>
    public enum DocumentMode
    {
        /// <summary>
        /// The explicit values keep the numeric meaning stable if a mode is stored or sent as an
        /// integer.
        /// </summary>
        Text = 0,
        Pen = 1
    }
}
