namespace MIRONO.Presentation.Controls.HeaderedContentControl
{
    /// <summary>
    /// available expanding directions
    /// </summary>

    public enum ExpandDirection
    {
        /// <summary>
        /// Members are named by side, so code that lays out headers must map each one itself.
        /// </summary>
        Left,
        Right,
        Up,
        Down
    }
}
