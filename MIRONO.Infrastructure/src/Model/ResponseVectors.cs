namespace MIRONO.Infrastructure.Model
{
    using System.Collections.Generic;

    /// <summary>
    /// This is the object which contains the points for drawing the (perfect) rectangular pulses and (imperfect) step-rises.  It contains two arrays (because we need to draw the left- and right-shifted versions).
    /// </summary>
    public class ResponseVectors
    {
        /// <summary>
        /// Public lists, each created empty in the constructor; callers fill them with the points
        /// to draw.
        /// </summary>
        public List<double> stepRise;

        public List<double> slopeRise;

        public List<double> quadRise;

        public List<double> cubicRise;

        public ResponseVectors()
        {
            stepRise = new List<double>();
            slopeRise = new List<double>();
            quadRise = new List<double>();
            cubicRise = new List<double>();
        }
    }
}
