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
        BottomRight,
        AboveTarget = 8,
        BelowTarget = 9,
        CenterMonitor = 10,
        LeftOfTarget = 11,
        Middle = 12,
        MidleTop = 13,
        NextToTarget = 14,
        None = 15
    }
}
