#region Using Directives

using MIRONO.Infrastructure.Model;

#endregion // Using Directives

namespace MIRONO.Client.Domain.Consumables
{
	/// <summary>
	/// Contains information on using SDR data to fit offset to account for plate-to-plate variations.
	/// </summary> 
	public class O2PlateCorrectionData : IO2PlateCorrectionData
	{
		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="O2PlateCorrectionData"/> class.
		/// Default constructor used for xml serializer
		/// </summary>
		public O2PlateCorrectionData() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="O2PlateCorrectionData"/> class.
		/// </summary>
        public O2PlateCorrectionData(double CO, double COb, double TauAC, double TauAW, double TauW, double TauC, double TauP, double ChamberVolume)
        {
			this.CO = CO;
			this.COb = COb;
			this.TauAC = TauAC;
			this.TauAW = TauAW;
			this.TauW = TauW;
			this.TauC = TauC;
			this.TauP = TauP;
			this.ChamberVolume = ChamberVolume;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="O2PlateCorrectionData"/> class.
		/// sets the O2 plate correction element based upon supplied object
		/// </summary>
		/// <param name="O2PlateCorrectionData">The O2 plate correction element.</param>
		public O2PlateCorrectionData(O2PlateCorrectionData O2PlateCorrectionData)
		{
			CO = O2PlateCorrectionData.CO;
			COb = O2PlateCorrectionData.COb;
			TauAC = O2PlateCorrectionData.TauAC;
			TauAW = O2PlateCorrectionData.TauAW;
			TauW = O2PlateCorrectionData.TauW;
			TauC = O2PlateCorrectionData.TauC;
			TauP = O2PlateCorrectionData.TauP;
			ChamberVolume = O2PlateCorrectionData.ChamberVolume;
		}

		#endregion // Constructors

		#region IO2PlateCorrectionData

		/// <summary>
		/// The values are independent doubles, and the constructor does not order or link them.
		/// </summary>
		public double CO { get; set; }

		public double COb { get; set; }

		public double TauAC { get; set; }

		public double TauAW { get; set; }

		public double TauW { get; set; }

		public double TauC { get; set; }

		public double TauP { get; set; }

		public double ChamberVolume { get; set; }

		#endregion // IO2PlateCorrectionData
	}
}
