namespace MIRONO.Client.Domain.Assay.Titration
{
    /// <summary>
    /// A titrated compound delivered by a port injection.
    /// </summary>
    public class TitrateInjection
    {
    }
}
