/*
 * Property bag for one plate type definition. It covers geometry and volumes, O2 and pH correction
 * constants, agitation and mixing settings, OCR and ECAR target ranges, and switches for data QC,
 * instrument compatibility, push ring and silicone insert.
 */
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Model;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IXfePlate
    {
        /// <summary>
        /// The CO through ChamberVolume properties carry the same names as those in
        /// IO2PlateCorrectionData.
        /// </summary>
        double Version { get; set; }
         string Type { get; set; }
         int Offset { get; set; }
         double Volume { get; set; }
         int Rows { get; set; }
         int Columns { get; set; }
         double CO { get; set; }
         double COb { get; set; }
         double TauAC { get; set; }
         double TauAW { get; set; }
         double TauW { get; set; }
         double TauC { get; set; }
         double TauP { get; set; }
         double ChamberVolume { get; set; }

         /// <summary>
         /// ALams is a settable string, while aLams below is a read-only double array. The names
         /// differ only in case, so check which one is meant.
         /// </summary>
         string ALams { get; set; }
         double[] aLams { get; }
         /// <summary>
         /// CalFactor, DeltaT, StartTicks, StopTicks and Residues match the names in
         /// IO2LEAPPlateCorrectionData.
         /// </summary>
         double CalFactor { get; set; }
         double DeltaT { get; set; }
         int StartTicks { get; set; }
         int StopTicks { get; set; }
         List<Residue> Residues
         {
             get;
             set;
         }

         string Name { get; set; }
         int StrokeLength { get; set; }
         int AgitateSpeed { get; set; }
         int DwellTime { get; set; }
         int BottomMixOffset { get; set; }
		 double OcrMin { get; set; }
		 double OcrMax { get; set; }
         double EcarMin { get; set; }
         double EcarMax { get; set; }
         /// <summary>
         /// KVolume with StartTickspH and StopTickspH corresponds to IpHPlateCorrectionData. The pH
         /// suffix keeps these ticks apart from StartTicks and StopTicks above.
         /// </summary>
         double KVolume { get; set; }
         int StartTickspH { get; set; }
         int StopTickspH { get; set; }
         bool PerAvailability { get; set; }
        bool ValidForDataQC { get; set; }
        string InstrumentsCompatibility { get; set; }
        bool PushRing { get; set; }
        bool SiliconInsert { get; set; }
    }
}
