namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Unknown is for plates whose orientation could not be read.
    /// </summary>
    public enum PlateOrientation
    {
        V = 0,
        K = 1,
        Unknown = 2,
        // Names the controller base (007) uses.
        KINETIC = K,
        VERTICAL = V,
    }
}
