using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Reflection;

using XfeInstrumentBase;

using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.FileCache;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Instruments.Xfe24
{
   /// <summary>
   ///   Instrument type to use for an XFe24 instrument.
   /// </summary>
   [Export(typeof(IInstrumentType))]
   public class Xfe24 : InstrumentBase, IInstrumentType
   {
      /// <summary>
      /// Name of the instrument.  Will be prefixed with "XFe" in the UI.
      /// </summary>
      internal const string InstrumentName = "XFe24";

      /// <summary>
      /// Description of the instrument (required by IXFENamesWithToolTip).  This is displayed in the Server App.
      /// </summary>
      internal const string InstrumentDescription = "XFe24 Extracellular Flux Analyzer";

      /// <summary>
      /// Tooltip for the instrument.  Will show up in the Workflow Panel as a tooltip.
      /// </summary>
      internal const string InstrumentTooltip =
         "XFe24 Analyzer simultaneously measures oxygen consumption\nrate (OCR), and extracellular acidification rate (ECAR)";

      /// <summary>
      /// Resource string that represents the icon to represent the instrument.
      /// </summary>
      internal const string InstrumentIcon = "XFE24_ICON";

      /// <summary>
      /// Name to suffix to various instrument specific parameters (i.e. Baud24, MaxWaitStates100, etc.)
      /// </summary>
      internal const string Suffix = "24";

      /// <summary>
      /// Analyte layout shared by every instance; the two sensor names and the two index values are
      /// kept in matching order, so a change to one list needs the same change to the other.
      /// </summary>
      private static readonly IXfeAnalyteConfiguration _AnalyteConfiguration =
         new XfeAnalyteConfiguration("24-2",
         2, 4,
         new List<string> { "pH", "O2" },
         new List<int> { 1, 3 });
      
      /// <summary>
      /// Suffix for parameter keys and settings (WaitTime24, MinWaitTime24, CalibrationCapacity24, etc.)
      /// </summary>
      public override string DeviceSuffix => Suffix;

      /// <summary>
      /// Defines the specific type of instrument this instrument type expects to talk to.
      /// </summary>
      public InstrumentTypeID Device => InstrumentTypeID.Xfe24;

      /// <summary>
      /// Analytes supported by the XFe24 as well as how they are arranged.  Used primarily by the client.
      /// </summary>
      public IXfeAnalyteConfiguration Analytes => _AnalyteConfiguration;

      /// <summary>
      /// Name of the instrument.  Will be prefixed with "XFe" in the UI.
      /// </summary>
      public string Name => InstrumentName;

      /// <summary>
      /// Description of the instrument (required by IXFENamesWithToolTip).  This is displayed in the Server App.
      /// </summary>
      public string Description => InstrumentDescription;

      /// <summary>
      /// Tooltip for the instrument.  Will show up in the Workflow Panel as a tooltip.
      /// </summary>
      public string Tooltip => InstrumentTooltip;

      /// <summary>
      /// Resource string that represents the icon to represent the instrument.
      /// </summary>
      public string DeviceIcon => InstrumentIcon;

      /// <summary>
      /// One EO board on a 4 by 6 plate, giving 24 wells; background-well indices used below must
      /// stay in the range 0 to 23.
      /// </summary>
      public int NumEOBoards { get { return 1; } }
      public int RowCount { get { return 4; } }
      public int ColumnCount { get { return 6; } }
      public int NumberOfWells { get { return RowCount * ColumnCount; } }

      /// <summary>
      /// Same identifier the options page assigns to itself, which ties the instrument and its
      /// options together.
      /// </summary>
      public Guid Id => AppAndInstrumentLocator.Xfe24Guid;

      /// <summary>
      /// Does associated instrument type stuff upon creation of a new assay of this type.
      /// </summary>
      /// <returns>Processed assay.</returns>
      public IXfeAssay CreateAssay()
      {
         // Blank design is turned on unless the DisableBlankDesign setting is true, so the flag is
         // negated before it is passed on.
         XfeAssay assay = AssayHelper.CreateNewAssay(this, !this.ConfigurationService.Get<bool>(ConfigurationSetting.DisableBlankDesign));
         assay.Instrument = this.Id;
         assay.Name = "New XFe24 Assay";
         // Ksv temperature correction is turned off for every new assay of this type.
         assay.AssayDataSet.O2DataModifiers.DoKsvTempCorrection = false;
         // A single baseline step using the device's defaults for cycle count, mix, wait and
         // measure time, so any change to those settings shows up in new assays.
         AssayHelper.AddMeasurementInstruction(assay, "Baseline", this.DefaultCycleCount, this.DefaultMixTime, this.DefaultWaitTime,
            this.DefaultMeasureTime, false, true);

         // Indices 0, 9, 14 and 23 mark four background wells spread across the 4 by 6 plate; the
         // QC assay uses the same set, so the two lists have to change together.
         AssayHelper.SetBackgroundWells(assay, new List<int> { 0, 9, 14, 23 });

         // Atmospheric pressure comes from configuration when the assay is created, so a later
         // change to the setting leaves assays already created unchanged.
         assay.AtmosphericPressure = this.ConfigurationService.Get<double>(ConfigurationSetting.AtmosphericPressure);

         return assay;
      }

      /// <summary>
      /// Gets an instance of an XFe assay that is intended primarily for a Blank Design.
      /// </summary>
      /// <param name="operatorName">Name of the logged in user.</param>
      /// <param name="notes">Any notes to go along with the assay.</param>
      /// <returns>XFe assay with logged in user and notes values set.</returns>
      public IXfeAssay GetTestAssay(string operatorName, string notes)
      {
         // Uses the same blank-design rule as CreateAssay, with the configuration flag negated.
         IXfeAssay result = AssayHelper.CreateDefaultTestAssay(this, operatorName, notes, !this.ConfigurationService.Get<bool>(ConfigurationSetting.DisableBlankDesign));

         return result;
      }

      /// <summary>
      /// Gets an instance of an XFe24 assay with logged in user, notes, calibration default measurement instructions, and a qc measurement instructions.
      /// </summary>
      /// <param name="operatorName">Name of the logged in user.</param>
      /// <param name="notes">Any notes to go along with the assay.</param>
      /// <returns>XFe24 assay with logged in user and notes values set.</returns>
      public IXfeAssay GetQCAssay(string operatorName, string notes)
      {
         // A QC assay takes the blank-design flag from configuration the same way, then gets the
         // same background wells as a normal assay.
         XfeAssay assay = AssayHelper.CreateQCAssay(this, operatorName, notes, !this.ConfigurationService.Get<bool>(ConfigurationSetting.DisableBlankDesign));
         AssayHelper.SetBackgroundWells(assay, new List<int> { 0, 9, 14, 23 });

         return assay;
      }

      /// <summary>
      /// Gets an instance of an IXFEAssayFileInfo for all the new assay templates.
      /// </summary>
      /// <returns>Returns a IXFEAssayFileInfo.</returns>
      public IXfeAssayFileInfo GetTemplate()
      {
         // Locked template with TemplateId -1; its change time is the write time of this assembly,
         // so it moves whenever the plug-in file is replaced.
         IXfeAssayFileInfo fileInfo = new XfeAssayFileInfo
         {
            IsTemplate = true,
            Name = "Blank",
            IsLocked = true,
            Instrument = this.Id,
            Device = this.Device,
            Description = "Blank design template for an XFe 24",
            LastChange = File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location),
            Icon = this.DeviceIcon,
            TemplateId = -1,
            Author = "Agilent Technologies"
         };

         return fileInfo;
      }

      /// <summary>
      /// Perform instrument specific actions for a given command.
      /// </summary>
      /// <param name="assay">Assay being run.</param>
      /// <param name="cmd">The command to be processed by the instrument.</param>
      /// <param name="recalculate">Determines if an assay needs to be recalculated.</param>
      /// <returns>Returns true if the command is completed without errors.</returns>
      public bool RunProtocolCommand(IXfeAssay assay, IInstrumentCommandBase cmd, out bool recalculate)
      {
         // No instrument-specific handling here; each command reports success and never asks for a
         // recalculation.
         bool result = true;
         recalculate = false;

         return result;
      }

      /// <summary>
      /// Performs instrument specific actions to close out the run.
      /// </summary>
      /// <param name="assay">Assay being run.</param>
      /// <param name="errorMessage">Message if an error occurs.</param>
      /// <returns>Returns true if the complete process is finished without errors.</returns>
      public bool CompleteAssayRun(IXfeAssay assay, out string errorMessage)
      {
         // Closing a run has no extra steps for this device and always succeeds with an empty
         // message.
         errorMessage = String.Empty;

         return true;
      }

      /// <summary>
      /// Performs instrument specific validation that mis-behaving instruments don't fool Server App
      /// into producing results.
      /// </summary>
      /// <param name="assay">Assay being run.</param>
      /// <param name="errorMessage">Description of failure if fails validation.</param>
      /// <returns>Returns false to for invalidating a dataset.</returns>
      public bool ValidateData(IXfeAssay assay, out string errorMessage)
      {
         // No extra data checks for this device; each dataset is accepted.
         errorMessage = "";
         return true;
      }

      /// <summary>
      /// Verifies the protocol of the assay for various compliance of instrument specific max/min/warning times.
      /// </summary>
      /// <param name="assay"> Assay being verified.</param>
      /// <param name="errors"> The result of all errors in the run. These errors invalidate the run.</param>
      /// <param name="warnings">The result all warnings. These do not fail the validation.</param>
      public void VerifyAssay(IXfeAssay assay, List<string> errors, List<string> warnings)
      {
         // Only the minimum measure and mix times, the recommended minimums and the maximum
         // measure time are passed; wait and port-fill limits take no part in this check.
         VerifyProtocol(assay, MinMeasureTime, MinMixTime, RecommendedMinMeasureTime, RecommendedMinMixTime, MaxMeasureTime, errors, warnings);
      }

      /// <summary>
      /// Perform any additional instrument specific validation of an assay when the "Validate assay" button is clicked.
      /// </summary>
      /// <param name="assay">Assay to validate.</param>
      /// <param name="errors">List of validation errors to return.  If return value is false, this parameter must be filled in.</param>
      /// <param name="warnings">List of validation warnings to return.  If an action should continue despite an error, it may be possible to
      /// recognize and indicate the danger via warnings.</param>
      /// <returns>True if validation passes, false if errors are detected.</returns>
      public bool ValidateAssay(IXfeAssay assay, out List<string> errors, out List<string> warnings)
      {
         // Callers get null lists here, not empty ones, so they have to check for null before they
         // read errors or warnings.
         errors = null;
         warnings = null;
         return true;
      }
   }
}
