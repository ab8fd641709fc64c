/*
 * Payload describing a chart change: its kind, the new rectangle, a zoom factor and the sender's
 * name.
 */
using System.Windows;

namespace MIRONO.Infrastructure.Events
{
    public class NBQCChartChange
    {
        public NBQCChartChangeType Type { get; set; }
        public Rect NewRect { get; set; }
        public int ZoomFactor { get; set; }
        public string SenderName { get; set; }
    }
}
