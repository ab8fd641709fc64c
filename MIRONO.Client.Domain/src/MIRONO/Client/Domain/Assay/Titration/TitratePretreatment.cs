namespace MIRONO.Client.Domain.Assay.Titration
{
    /// <summary>
    /// A titrated compound given as a pretreatment, before the assay runs.
    /// </summary>
    public class TitratePretreatment
    {
    }
}
