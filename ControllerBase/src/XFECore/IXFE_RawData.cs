/*
 * Declares an experiment's raw data store: identity strings, a start time, and lists of plate
 * ticks, rate ranges, injections and final cell counts. The Add methods fill these lists, while
 * Reset and RateIndexFromTick complete the contract.
 */
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces;

namespace XFECore
{
	public interface IXFE_RawData
	{
		string PlateBarcode { get; set; }
		string InstrumentSerialNumber { get; set; }
		string CartridgeBarcode { get; set; }
		DateTime ExperimentStartTime { get; set; }
		long NumTicks { get; }
		long NumRates { get; }
		long NumInjections { get; }
		/// <summary>
		/// The list properties are get-only, so callers cannot replace a list but can still change
		/// its contents.
		/// </summary>
		List<CXFE_PlateTickData> RawData { get; }
        List<CXFERateRange> RateRange { get; }
        List<CXFEInjectionInfo> InjectionList { get; }
        List<long> FinalCellCount { get; }

		long AddTick(CXFE_PlateTickData TickData, bool BeginningOfNewTick);
		long AddTickOnly(CXFE_PlateTickData TickData);
		long AddRateRange(CXFERateRange RateRange);
		long AddInjection(CXFEInjectionInfo InjectionInfo);

		void Reset();

		/// <summary>
		/// Takes and returns int indexes, while the counts above are long.
		/// </summary>
		int RateIndexFromTick(int TickIndex);
	}
}
