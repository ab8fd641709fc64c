using System.Collections.Generic;
using MIRONO.Infrastructure.Model;

namespace MIRONO.Client.Domain.Consumables
{
    /// <summary>
    /// Represents the correction data of an O2 Taber Plate.
    /// </summary>
    public class O2TaberPlateCorrectionData : IO2TaberPlateCorrectionData
    {
        #region [Constructors]

        /// <summary>
        /// Instantiates an instance of <see cref="O2TaberPlateCorrectionData"/>.
        /// </summary>
        public O2TaberPlateCorrectionData() { }

        /// <summary>
        /// Instantiates an instance of <see cref="O2TaberPlateCorrectionData"/>.
        /// </summary>
        public O2TaberPlateCorrectionData(double[] ALams, double CalFactor, double DeltaT, int StartTicks, int StopTicks, List<Residue> Residues)
        {
            // The array and list references are stored as given, so the caller's later changes to
            // them are seen through this instance. Nulls are accepted, and StartTicks and
            // StopTicks are taken without comparing them to each other.
            this.ALams = ALams;
            this.CalFactor = CalFactor;
            this.DeltaT = DeltaT;
            this.StartTicks = StartTicks;
            this.StopTicks = StopTicks;
            this.Residues = Residues;
        }

        /// <summary>
        /// Instantiates an instance of <see cref="O2TaberPlateCorrectionData"/>.
        /// </summary>
        public O2TaberPlateCorrectionData(O2TaberPlateCorrectionData O2TaberPlateCorrectionData)
        {
            // The array and the list are assigned by reference, not copied, so this instance
            // shares ALams and Residues with the source and any change to their elements shows in
            // both. A null argument throws NullReferenceException here before any property is set.
            this.ALams = O2TaberPlateCorrectionData.ALams;
            this.CalFactor = O2TaberPlateCorrectionData.CalFactor;
            this.DeltaT = O2TaberPlateCorrectionData.DeltaT;
            this.StartTicks = O2TaberPlateCorrectionData.StartTicks;
            this.StopTicks = O2TaberPlateCorrectionData.StopTicks;
            this.Residues = O2TaberPlateCorrectionData.Residues;
        }

        #endregion

        #region [Properties]

        /// <summary>
        /// Gets or Sets the ALams.
        /// </summary>
        public double[] ALams { get; set; }

        /// <summary>
        /// Gets or Sets the CalFactor.
        /// </summary>
        public double CalFactor { get; set; }

        /// <summary>
        /// Gets or Sets the DeltaT.
        /// </summary>
        public double DeltaT { get; set; }

        /// <summary>
        /// Gets or Sets the StartTicks.
        /// </summary>
        public int StartTicks { get; set; }

        /// <summary>
        /// Gets or Sets the StopTicks.
        /// </summary>
        public int StopTicks { get; set; }

        /// <summary>
        /// Gets or Sets the Residues.
        /// </summary>
        public List<Residue> Residues { get; set; }

        #endregion
    }
}
