namespace MIRONO.Presentation.Infrastructure.Model
{
    /// <summary>
    /// A limit line of a data QC check (lower or upper range limit) drawn at its Start value
    /// among a chart's injection markers; its Description is its display name.
    /// </summary>
    public class RangeDisplayPeriod : DisplayPeriod
    {
        public override string Description
        {
            get { return DisplayName; }
        }
    }
}
