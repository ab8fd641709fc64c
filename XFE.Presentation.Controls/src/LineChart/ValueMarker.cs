/*
 * Describes a labelled range drawn on a line chart, each instance with a fresh Guid and read-only
 * properties. The one-axis constructor puts start and end on X for Horizontal or on Y otherwise,
 * fills the other axis with NaN, and classifies the range as Normal or Defective. The
 * four-coordinate constructor sets both axes and leaves Direction and RangeType at their type
 * defaults.
 */
using System;
using MIRONO.Infrastructure.Interfaces.ChartOptions;

namespace MIRONO.Presentation.Controls.LineChart
{
    public class ValueMarker : IValueMarker
    {
        public ValueMarker(double start, double end, string label, Direction direction, bool good)
        {
            // A new Guid per instance, so markers with equal values still have distinct Ids.
            Id = Guid.NewGuid();
            if (direction == Direction.Horizontal)
            {
                StartX = start;
                EndX = end;
                // NaN marks the axis this marker does not span.
                StartY = double.NaN;
                EndY = double.NaN;
            }
            else
            {
                StartX = double.NaN;
                EndX = double.NaN;
                StartY = start;
                EndY = end;
            }

            Label = label;
            Direction = direction;
            // true gives Normal, false gives Defective.
            RangeType = good ? RangeType.Normal : RangeType.Defective;
        }

        /// <summary>
        /// A warning range on one axis (outside a target), drawn as defective.
        /// </summary>
        public ValueMarker(double start, double end, string label, Direction direction)
            : this(start, end, label, direction, false)
        {
        }

        /// <summary>
        /// Sets a rectangle on both axes; Direction and RangeType are never assigned here.
        /// </summary>
        public ValueMarker(double startX, double endX, double startY, double endY, string label)
        {
            Id = Guid.NewGuid();
            StartX = startX;
            EndX = endX;
            StartY = startY;
            EndY = endY;
            Label = label;
        }

        public double StartX { get; private set; }

        public double EndX { get; private set; }

        public double StartY { get; private set; }

        public double EndY { get; private set; }

        public Direction Direction { get; private set; }

        public RangeType RangeType { get; private set; }

        public string Label { get; private set; }

        public Guid Id { get; private set; }
    }
}
