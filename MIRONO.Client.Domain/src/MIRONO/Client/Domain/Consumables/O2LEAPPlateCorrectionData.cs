#region Using Directives

using System.Collections.Generic;
using MIRONO.Infrastructure.Model;

#endregion // Using Directives

namespace MIRONO.Client.Domain.Consumables
{
	/// <summary>
	/// Contains information on using SDR data to fit offset to account for plate-to-plate variations.
	/// </summary>
	public class O2LEAPPlateCorrectionData : IO2LEAPPlateCorrectionData
	{
		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="O2LEAPPlateCorrectionData"/> class.
		/// Default constructor used for xml serializer
		/// </summary>
		public O2LEAPPlateCorrectionData() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="O2LEAPPlateCorrectionData"/> class.
		/// </summary>
		public O2LEAPPlateCorrectionData(double[] ALams, double CalFactor, double DeltaT, int StartTicks, int StopTicks, List<Residue> Residues)
		{
			// The array and list are stored by reference, so the caller keeps access to the same
			// objects.
			this.ALams = ALams;
			this.CalFactor = CalFactor;
			this.DeltaT = DeltaT;
			this.StartTicks = StartTicks;
			this.StopTicks = StopTicks;
			this.Residues = Residues;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="O2LEAPPlateCorrectionData"/> class.
		/// sets the O2LEAP plate correction element based upon supplied object
		/// </summary>
		/// <param name="O2LEAPPlateCorrectionData">The O2LEAP plate correction element.</param>
		public O2LEAPPlateCorrectionData(O2LEAPPlateCorrectionData O2LEAPPlateCorrectionData)
		{
			ALams = O2LEAPPlateCorrectionData.ALams;
			CalFactor = O2LEAPPlateCorrectionData.CalFactor;
			DeltaT = O2LEAPPlateCorrectionData.DeltaT;
			StartTicks = O2LEAPPlateCorrectionData.StartTicks;
			StopTicks = O2LEAPPlateCorrectionData.StopTicks;
			Residues = O2LEAPPlateCorrectionData.Residues;
		}

		#endregion // Constructors

		#region IO2LEAPPlateCorrectionData

		public double[] ALams { get; set; }

		public double CalFactor { get; set; }

		public double DeltaT { get; set; }

		/// <summary>
		/// StartTicks and StopTicks mark the tick window used for the fit. Nothing here checks that
		/// StartTicks is not after StopTicks.
		/// </summary>
		public int StartTicks { get; set; }

		public int StopTicks { get; set; }

		public List<Residue> Residues { get; set; }

		#endregion // IO2LEAPPlateCorrectionData
	}
}
