namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>
    /// Enumerated positions a dialog may have on screen
    /// </summary>
    public enum DialogPosition
    {
        /// <summary>
        /// DialogPosition has no MiddleCenter member.
        /// </summary>
        TopLeft,
        TopCenter,
        TopRight,
        MiddleLeft,
        MiddleRight,
        BottomLeft,
        BottomCenter,
        BottomRight
    }
}
