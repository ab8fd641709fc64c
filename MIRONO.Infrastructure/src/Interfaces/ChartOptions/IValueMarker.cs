/*
 * Describes a labelled, identified marker spanning start to end on both axes, with a Direction and
 * a RangeType; RangeType values run 0 to 3.
 */
using System;

namespace MIRONO.Infrastructure.Interfaces.ChartOptions
{
    public enum Direction
    {
        Vertical,
        Horizontal
    }

    public enum RangeType
    {
        Positive,
        Negative,
        Defective = 2,
        Normal = 3
    }

    public interface IValueMarker
    {
        double StartX { get; }
        double EndX { get; }
        double StartY { get; }
        double EndY { get; }
        Direction Direction { get; }
        RangeType RangeType { get; }
        string Label { get; }
        Guid Id { get; }
    }
}
