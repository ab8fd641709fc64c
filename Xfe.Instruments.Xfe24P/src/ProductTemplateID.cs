namespace Xfe.Instruments.Xfe24P
{
    /// <summary>
    /// Template ids of the templates an instrument type supplies; the blank design template has
    /// id -1, as the other instrument types give it.
    /// </summary>
    public enum ProductTemplateID
    {
        Blank = -1
    }
}
