#region Using Directives

using MIRONO.Infrastructure.Model;

#endregion // Using Directives

namespace MIRONO.Client.Domain.Consumables
{
	/// <summary>
	/// Contains information on using pH data to fit offset to account for plate-to-plate variations.
	/// </summary>
	public class pHPlateCorrectionData : IpHPlateCorrectionData
	{
		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="pHPlateCorrectionData"/> class.
		/// Default constructor used for xml serializer
		/// </summary>
		public pHPlateCorrectionData() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="pHPlateCorrectionData"/> class.
		/// </summary>
		public pHPlateCorrectionData(double KVolume, int StartTicks, int StopTicks)
		{
			this.KVolume = KVolume;
			this.StartTicks = StartTicks;
			this.StopTicks = StopTicks;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="pHPlateCorrectionData"/> class.
		/// sets the pH plate correction element based upon supplied object
		/// </summary>
		/// <param name="pHPlateCorrectionData">The pH plate correction element.</param>
		public pHPlateCorrectionData(pHPlateCorrectionData pHPlateCorrectionData)
		{
			KVolume = pHPlateCorrectionData.KVolume;
			StartTicks = pHPlateCorrectionData.StartTicks;
			StopTicks = pHPlateCorrectionData.StopTicks;
		}

		#endregion // Constructors

		#region IpHPlateCorrectionData

		public double KVolume { get; set; }

		/// <summary>
		/// Neither the constructor nor the setter checks the order of StartTicks and StopTicks.
		/// </summary>
		public int StartTicks { get; set; }

		public int StopTicks { get; set; }

		#endregion // IpHPlateCorrectionData
	}
}
