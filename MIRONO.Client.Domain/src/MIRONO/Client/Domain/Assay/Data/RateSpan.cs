using System;

namespace MIRONO.Client.Domain.Assay.Data
{
    /// <summary>
    /// The ticks, first to last inclusive, over which one rate is measured.
    /// </summary>
    [Serializable]
    public class RateSpan
    {
        public RateSpan()
        {
            ValideRate = true;
        }

        public RateSpan(int startTickIndex, int endTickIndex, bool isUserDefined)
        {
            StartTickIndex = startTickIndex;
            EndTickIndex = endTickIndex;
            IsUserDefined = isUserDefined;
            ValideRate = true;
        }

        public int StartTickIndex { get; set; }

        public int EndTickIndex { get; set; }

        public bool IsUserDefined { get; set; }

        public bool ValideRate { get; set; }
    }
}
