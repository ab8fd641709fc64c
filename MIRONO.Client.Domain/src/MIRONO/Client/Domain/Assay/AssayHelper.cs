/*
 * Static helpers that build, edit, check and query XfeAssay objects. They create new, test and
 * QC-kit assays, insert, remove and renumber protocol instructions and custom-cycle commands,
 * assign wells to groups, and build media, cell-line and injection conditions. Wells sit in
 * Plate.Wells in row-major order, so a well index is RowIndex * ColumnCount + ColumnIndex.
 * Instruction Position values are 1-based while list indexes are 0-based, and the insert, remove
 * and index methods below depend on both conventions staying in step. Run data is read back
 * through rate spans, plate ticks and command history to count expected and valid rates, decide
 * whether a run stopped early and find T0. VerifyAssay runs CheckForErrors and CheckForWarnings,
 * which read instrument limits through the service locator; the only shared state is the lazily
 * loaded GroupColors list, which AddGroup indexes by group count.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Practices.Prism.Commands;
using CommonServiceLocator;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Client.Domain.Assay.Titration;
using MIRONO.Client.Domain.Library;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Model;

namespace MIRONO.Client.Domain.Assay
{
    /// <summary>A helper class for an assay.</summary>
    public class AssayHelper : IPartImportsSatisfiedNotification
    {
        #region Constants

        /// <summary>
        /// Tags that identify special well groups.
        /// </summary>
        public enum GroupId
        {
            Background = 0,
            Hypoxia = 1,
            /// <summary>
            /// Has the same value as Hypoxia (1), so either name matches a group whose Tag was set
            /// to GroupId.Hypoxia by AddHypoxiaGroup.
            /// </summary>
            HypoxiaWellGroupTag = Hypoxia,
        }

        /// <summary>The base line name.</summary>
        public const string BasalName = "Baseline";

        #endregion Constants

        #region StaticData

        /// <summary>The group wells.</summary>
        private static readonly List<int> Group1Wells = new List<int>()
                                                            {
                                                                1,
                                                                2,
                                                                3,
                                                                4,
                                                                5,
                                                                12,
                                                                13,
                                                                14,
                                                                15,
                                                                16,
                                                                17,
                                                                24,
                                                                25,
                                                                26,
                                                                27,
                                                                28,
                                                                29,
                                                                36,
                                                                37,
                                                                38,
                                                                39,
                                                                40,
                                                                41
                                                            };

        /// <summary>The group 2 wells.</summary>
        private static readonly List<int> Group2Wells = new List<int>()
                                                            {
                                                                6,
                                                                7,
                                                                8,
                                                                9,
                                                                10,
                                                                18,
                                                                19,
                                                                20,
                                                                21,
                                                                22,
                                                                23,
                                                                30,
                                                                31,
                                                                32,
                                                                33,
                                                                34,
                                                                35,
                                                                42,
                                                                43,
                                                                44,
                                                                45,
                                                                46,
                                                                47
                                                            };

        /// <summary>The group 3 wells.</summary>
        private static readonly List<int> Group3Wells = new List<int>()
                                                            {
                                                                48,
                                                                49,
                                                                50,
                                                                51,
                                                                52,
                                                                53,
                                                                60,
                                                                61,
                                                                62,
                                                                63,
                                                                64,
                                                                65,
                                                                72,
                                                                73,
                                                                74,
                                                                75,
                                                                76,
                                                                77,
                                                                85,
                                                                86,
                                                                87,
                                                                88,
                                                                89
                                                            };

        /// <summary>The group 4 wells.</summary>
        private static readonly List<int> Group4Wells = new List<int>()
                                                            {
                                                                54,
                                                                55,
                                                                56,
                                                                57,
                                                                58,
                                                                59,
                                                                66,
                                                                67,
                                                                68,
                                                                69,
                                                                70,
                                                                71,
                                                                78,
                                                                79,
                                                                80,
                                                                81,
                                                                82,
                                                                83,
                                                                90,
                                                                91,
                                                                92,
                                                                93,
                                                                94
                                                            };
        /// <summary>
        /// Stays null until the first read of GroupColors; after that it holds one three-byte R, G,
        /// B array per parsed line of the group colour file, in file order.
        /// </summary>
        private static List<byte[]> _groupColors = null;
        /// <summary>
        /// Return an array of colors defining group colors
        /// </summary>
        public static List<byte[]> GroupColors
        {
            // Lazy load: the file is read only on the first access, and later reads return the
            // same list object, so edits made by callers are seen by every later reader.
            get
            {
                if (_groupColors == null)
                {
                    // The empty list is assigned before InitializeGroupColors runs because that
                    // method adds straight into _groupColors rather than returning a list.
                    _groupColors = new List<byte[]>();

                    InitializeGroupColors();
                }

                // Can be empty if the file has no parsable lines; AddGroup then fails on its first
                // index into this list.
                return _groupColors;
            }
        }

        /// <summary>
        /// A new list is built on each read; each entry is an "R, G, B" text triple with padding
        /// spaces, which byte.Parse accepts because its default style allows leading and trailing
        /// white space.
        /// </summary>
        private static List<string> DefaultColors
        {
            get
            {
                // These strings are written to the colour file only when that file is missing, so
                // once it exists, edits to the file win over this list.
                return new List<string>()
                           {
                               " 56, 89, 255 ",
                               " 44, 153, 23 ",
                               " 127, 17, 204 ",
                               " 255, 211, 66 ",
                               " 173, 42, 22 ",
                               " 0, 204, 255 ",
                               " 208, 42, 203 ",
                               " 203, 255, 0 ",
                               " 153, 103, 0 ",
                               " 153, 5, 110 ",
                               " 255, 125, 0 ",
                               " 16, 157, 138 ",
                               " 153, 103, 255 ",
                               " 255, 0, 0 ",
                               " 70, 231, 39 ",
                               " 220, 152, 49 ",
                               " 181, 216, 65 ",
                               " 62, 86, 173 ",
                               " 92, 74, 11 ",
                               " 126, 0, 122 ",
                               " 208, 78, 78 ",
                               " 255, 247, 0 ",
                               " 0, 255, 255 ",
                               " 255, 88, 250 ",
                               " 157, 134, 126 ",
                               " 206, 162, 0 ",
                               " 76, 8, 14 ",
                               " 127, 71, 111 ",
                               " 80, 88, 53 ",
                               " 171, 173, 82 ",
                               " 123, 156, 198 ",
                               " 255, 219, 200 ",
                               " 33, 149, 204 ",
                               " 0, 216, 114 ",
                               " 30, 61, 95 ",
                               " 118, 0, 0 ",
                               " 57, 89, 255 ",
                               " 45, 153, 23 ",
                               " 128, 17, 204 ",
                               " 255, 212, 66 ",
                               " 174, 42, 22 ",
                               " 1, 204, 255 ",
                               " 209, 42, 203 ",
                               " 204, 255, 0 ",
                               " 154, 103, 0 ",
                               " 154, 5, 110 ",
                               " 255, 126, 0 ",
                               " 17, 157, 138 ",
                               " 154, 103, 255 ",
                               " 255, 1, 0 ",
                               " 71, 231, 39 ",
                               " 221, 152, 49 ",
                               " 182, 216, 65 ",
                               " 63, 86, 173 ",
                               " 93, 74, 11 ",
                               " 127, 0, 122 ",
                               " 209, 78, 78 ",
                               " 255, 248, 0 ",
                               " 1, 255, 255 ",
                               " 255, 89, 250 ",
                               " 158, 134, 126 ",
                               " 207, 162, 0 ",
                               " 77, 8, 14 ",
                               " 128, 71, 111 ",
                               " 81, 88, 53 ",
                               " 172, 173, 82 ",
                               " 124, 156, 198 ",
                               " 255, 220, 200 ",
                               " 34, 149, 204 ",
                               " 1, 216, 114 ",
                               " 31, 61, 95 ",
                               " 119, 0, 0 ",
                               " 58, 89, 255 ",
                               " 46, 153, 23 ",
                               " 129, 17, 204 ",
                               " 255, 215, 66 ",
                               " 175, 42, 22 ",
                               " 2, 204, 255 ",
                               " 210, 42, 203 ",
                               " 205, 255, 0 ",
                               " 155, 103, 0 ",
                               " 155, 5, 110 ",
                               " 255, 127, 0 ",
                               " 18, 157, 138 ",
                               " 155, 103, 255 ",
                               " 255, 4, 0 ",
                               " 72, 231, 39 ",
                               " 222, 152, 49 ",
                               " 183, 216, 65 ",
                               " 64, 86, 173 ",
                               " 94, 74, 11 ",
                               " 128, 0, 122 ",
                               " 210, 78, 78 ",
                               " 255, 249, 0 ",
                               " 4, 255, 255 ",
                               " 255, 90, 250 ",
                               " 122, 10, 122 ",
                               " 218, 178, 78 ",
                               " 251, 249, 110 "
                           };
            }
        }
        #endregion StaticData

        #region Static Methods

        /// <summary>
        /// Initialize the GroupColors cache from a file (and create one with the DefaultColors if it doesn't exist)
        /// </summary>
        private static void InitializeGroupColors()
        {
            // Creates the colour file from DefaultColors on first use so the read below always has
            // a file to parse.
            if (!File.Exists(XfeSettings.GroupColorFile))
            {
                File.WriteAllLines(XfeSettings.GroupColorFile, DefaultColors);
            }

            
            // Every line of the file is parsed, whether it came from DefaultColors or was edited
            // by hand.
            foreach (var line in File.ReadAllLines(XfeSettings.GroupColorFile))
            {
                try
                {
                    // Splits on commas only; for example " 56, 89, 255 " gives " 56", " 89" and "
                    // 255 ", which parse to the bytes 56, 89 and 255.
                    var parts = line.Split(',');
                    // Only the first three parts are read, so extra fields on a line are dropped;
                    // fewer than three parts, non-numbers or values above 255 throw.
                    _groupColors.Add(new byte[] { byte.Parse(parts[0]), byte.Parse(parts[1]), byte.Parse(parts[2]) });
                }
                catch (Exception ex)
                {
                    // A line that throws is skipped, so GroupColors can hold fewer entries than
                    // the file has lines, and later entries move up one index.
                    ExceptionHelper.Ignore(ex);
                }
            }
        }

        /// <summary>
        /// Builds the warning CheckForWarnings shows on a device when the cell target temperature
        /// is not exactly 37.0.
        /// </summary>
        private static string GetCalibrationDelayText(IInstrumentType instrument)
        {
            IXFECalibrationPreSteps preSteps = instrument.PreCalibrationSteps;
            // Treats the two waits as seconds and uses integer division; for example 600 + 300
            // gives 15, and 30 + 0 gives 0.
            int minutes = (preSteps.WaitAfterLoading + preSteps.WaitAfterLoadingTempAdjustment) / 60;

            string plurality = "minutes";
            // Only a result of exactly 1 uses the singular, so 0 gives "0 minutes".
            if (minutes == 1)
            {
                plurality = "minute";
            }

            return string.Format("Calibration will be delayed {0} {1} when the Target Temperature is not 37.0 C.", minutes, plurality);

        }

        /// <summary>Creates a new assay.</summary>
        /// <param name="assayInstrument">The assay instrument.</param>
        /// <returns>.</returns>
        public static XfeAssay CreateNewAssay(IInstrumentType assayInstrument, bool leapSelected)
        {
            // Checked first because every property set below reads from the instrument type.
            if (assayInstrument == null)
            {
                throw new ArgumentNullException("assayInstrument");
            }

            leapSelected = true; // Always LEAP

            // Buffer capacity and calibration pH defaults come from the instrument type; the
            // assay's own constructor supplies Protocol, Plate, Cartridge and AssayDataSet, which
            // are used below without null checks.
            var assay = new XfeAssay
                            {
                                Instrument = assayInstrument.Id,
                                DefaultBufferCapacity = assayInstrument.DefaultBufferCapacity,
                                DefaultCalibrationPH = assayInstrument.DefaultCalibrationPH,
                            };

            // Clearing first guarantees the calibration instruction lands at list index 0 with
            // Position 1, which CreateDefaultTestAssay, CreateQCAssay and ClearAssay look for at
            // Instructions[0].
            assay.Protocol.Instructions.Clear();
            assay.Protocol.Instructions.Add(
                new CalibrationInstruction()
                    {
                        Position = 1,
                        EqualibrateAfterCalibrate = true,
                        GetTargetsFromBarcode = true,
                        LoadPlateAfterCalibration = true,
                        LoopCount = assayInstrument.DefaultEquilibrateCycleCount,
                        MixTime = assayInstrument.DefaultEquilibrateMixTime,
                        WaitTime = assayInstrument.DefaultEquilibrateWaitTime,
                        MeasureTime = TimeSpan.FromMinutes(0),
                        IsLocked = false,
                        IsEnabled = true,
                        InstructionName = "Calibrate"
                    });

            // Rows are the outer loop, so wells are added in row-major order; for example with 12
            // columns the well at row 1, column 3 lands at index 1 * 12 + 3 = 15, which matches
            // every index formula in this class.
            assay.Plate.RowCount = assayInstrument.RowCount;
            assay.Plate.ColumnCount = assayInstrument.ColumnCount;
            for (int rowIndex = 0; rowIndex < assayInstrument.RowCount; rowIndex++)
            {
                for (int columnIndex = 0; columnIndex < assayInstrument.ColumnCount; columnIndex++)
                {
                    Well well = new Well { RowIndex = rowIndex, ColumnIndex = columnIndex };
                    assay.Plate.Wells.Add(well);
                }
            }

            assay.WellVolume = assayInstrument.WellVolume;
            var portVolume = assayInstrument.PortVolume;

            // Four ports A to D are always created with the instrument's single port volume,
            // replacing any ports the cartridge already had.
            assay.Cartridge.Ports.Clear();
            assay.Cartridge.Ports.Add(new PortInfo() { PortLocation = PortLocations.A, PortVolume = portVolume });
            assay.Cartridge.Ports.Add(new PortInfo() { PortLocation = PortLocations.B, PortVolume = portVolume });
            assay.Cartridge.Ports.Add(new PortInfo() { PortLocation = PortLocations.C, PortVolume = portVolume });
            assay.Cartridge.Ports.Add(new PortInfo() { PortLocation = PortLocations.D, PortVolume = portVolume });

            // The 7-point Savitzky-Golay weights the O2 calculation reads (O2Calculator.CalculateSavitzkyGolay), oldest
            // tick first, as the XFD importers give them: first derivative of O2 and of time, second derivative, smoothing.
            O2DataModifiers o2 = assay.AssayDataSet.O2DataModifiers;
            // The seven first-derivative weights sum to zero, so a constant O2 or time series
            // gives a zero slope.
            double[] firstDerivative = { 3 / 28.0, 2 / 28.0, 1 / 28.0, 0, -1 / 28.0, -2 / 28.0, -3 / 28.0 };
            o2.SGA1 = new List<double>(firstDerivative);
            o2.SGB1 = new List<double>(firstDerivative);
            o2.SGB2 = new List<double>(firstDerivative);
            // These weights also sum to zero: 5 + 0 - 3 - 4 - 3 + 0 + 5 = 0.
            o2.SGA2 = new List<double> { 5 / 84.0, 0, -3 / 84.0, -4 / 84.0, -3 / 84.0, 0, 5 / 84.0 };
            // The smoothing weights sum to one (-2 + 3 + 6 + 7 + 6 + 3 - 2 = 21, over 21), so a
            // constant signal is left unchanged.
            o2.Smoothing = new List<double> { -2 / 21.0, 3 / 21.0, 6 / 21.0, 7 / 21.0, 6 / 21.0, 3 / 21.0, -2 / 21.0 };

            return assay;
        }

        /// <summary>Creates a generic assay.</summary>
        /// <param name="assayInstrument">The assay instrument.</param>
        /// <returns>.</returns>
        public static XfeAssay CreateDefaultTestAssay(IInstrumentType assayInstrument, string operatorName, string notes, bool leapSelected)
        {
            // Starts from the same plate, ports, calibration and O2 weights as a new assay, then
            // adds a short fixed protocol and one group holding every well.
            var assay = CreateNewAssay(assayInstrument, leapSelected);

            assay.TemplateId = XfeSettings.TestAssayTemplateID;
            assay.Instrument = assayInstrument.Id;

            // Index 0 holds the calibration instruction CreateNewAssay just added, so the cast
            // succeeds here.
            var calibrateInstruction = assay.Protocol.Instructions[0] as CalibrationInstruction;


            if (null != calibrateInstruction)
            {
                // Turns off equilibration, plate loading and precalibration so the test run goes
                // straight from calibration to the injections.
                calibrateInstruction.EqualibrateAfterCalibrate = false;
                calibrateInstruction.LoadPlateAfterCalibration = false;
                calibrateInstruction.SkipPrecalibration = true;
            }


            // Four single-port injections with no measurement after them, unlocked and enabled,
            // with the measurement lock cleared; each gets the next 1-based Position.
            AddInjectionInstruction(assay, "Port A", new List<PortLocations>() { PortLocations.A }, false, 1, TimeSpan.FromMinutes(0), TimeSpan.FromMinutes(0), TimeSpan.FromMinutes(0), false, true, false);
            AddInjectionInstruction(assay, "Port B", new List<PortLocations>() { PortLocations.B }, false, 1, TimeSpan.FromMinutes(0), TimeSpan.FromMinutes(0), TimeSpan.FromMinutes(0), false, true, false);
            AddInjectionInstruction(assay, "Port C", new List<PortLocations>() { PortLocations.C }, false, 1, TimeSpan.FromMinutes(0), TimeSpan.FromMinutes(0), TimeSpan.FromMinutes(0), false, true, false);
            AddInjectionInstruction(assay, "Port D", new List<PortLocations>() { PortLocations.D }, false, 1, TimeSpan.FromMinutes(0), TimeSpan.FromMinutes(0), TimeSpan.FromMinutes(0), false, true, false);
            // One unlocked five-minute measurement loop follows the injections, giving the
            // protocol a single expected rate.
            AddMeasurementInstruction(assay, "Measure", 1, TimeSpan.FromMinutes(0), TimeSpan.FromMinutes(0), TimeSpan.FromMinutes(5), false, true);

            // Ordinal 2 is used for this group; GetWellsByGroup and the group-by-ordinal lookups
            // key on that value.
            WellGroup group = new WellGroup { GroupName = "Test Group", IsLocked = false, Ordinal = 2 };
            Color color = Color.Indigo;
            group.GroupColor[0] = color.R;
            group.GroupColor[1] = color.G;
            group.GroupColor[2] = color.B;
            assay.Groups.Add(group);
            // Every well is moved into the test group, replacing any ParentGroup it had.
            foreach (var well in assay.Plate.Wells)
            {
                well.ParentGroup = group;
            }

            assay.Name = "Test Assay";
            assay.CreatedBy = operatorName;
            assay.CreatedOn = DateTime.Now;
            assay.CreatedOnOffset = DateTimeOffset.Now;
            assay.Notes = notes;
            assay.PrincipalInvestigator = operatorName;
            assay.NotificationList = string.Empty;

            return assay;
        }


        /// <summary>Creates the QC Kit Assay.</summary>
        /// <param name="assayInstrument">The assay instrument.</param>
        /// <returns>XfeAssay.</returns>
        public static XfeAssay CreateQCAssay(IInstrumentType assayInstrument, string operatorName, string notes, bool leapSelected)
        {
            // Builds the QC-kit assay: a basal measurement, one injection of all four ports, a
            // locked group holding every well, and a locked injection condition naming the port
            // reagents.
            var assay = CreateNewAssay(assayInstrument, leapSelected);

            assay.TemplateId = XfeSettings.TestAssayTemplateID;
            assay.Instrument = assayInstrument.Id;

            var calibrateInstruction = assay.Protocol.Instructions[0] as CalibrationInstruction;


            if (null != calibrateInstruction)
            {
                // In simulation mode precalibration and equilibration are skipped; on an
                // instrument both run, and the plate is loaded after calibration either way.
                if (XfeSettings.IsSimulationMode)
                {
                    calibrateInstruction.EqualibrateAfterCalibrate = false;
                    calibrateInstruction.SkipPrecalibration = true;
                }
                else
                {
                    calibrateInstruction.EqualibrateAfterCalibrate = true;
                    calibrateInstruction.SkipPrecalibration = false;
                }
                
                calibrateInstruction.LoadPlateAfterCalibration = true;
            }

            // The two branches differ only in mix time: 1 minute in simulation mode against 3
            // minutes on an instrument, both with 3 loops and 3-minute measurements.
            if (XfeSettings.IsSimulationMode)
            {
                AddMeasurementInstruction(assay, "Basal", 3, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(0), TimeSpan.FromMinutes(3), true, true);
                AddInjectionInstruction(assay, "Injections 1&2", new List<PortLocations>() { PortLocations.A, PortLocations.B, PortLocations.C, PortLocations.D }, true, 3, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(0), TimeSpan.FromMinutes(3), true, true, false); 
            }
            else
            {
                AddMeasurementInstruction(assay, "Basal", 3, TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(0), TimeSpan.FromMinutes(3), true, true);
                AddInjectionInstruction(assay, "Injections 1&2", new List<PortLocations>() { PortLocations.A, PortLocations.B, PortLocations.C, PortLocations.D }, true, 3, TimeSpan.FromMinutes(03), TimeSpan.FromMinutes(0), TimeSpan.FromMinutes(3), true, true, false);

            }

            // The group is locked and takes ordinal 2; it is added to the assay only after its
            // injection condition is attached below.
            WellGroup group = new WellGroup { GroupName = "Test Group", IsLocked = true, Ordinal = 2 };
            Color color = Color.Teal;
            group.GroupColor[0] = color.R;
            group.GroupColor[1] = color.G;
            group.GroupColor[2] = color.B;

            // Marks the assay as a QC kit, which makes IsAssayCancelled return false and lets
            // CheckForWarnings skip the background-wells and equilibration warnings.
            assay.AssayType = AssayType.QCKitAssay;

            assay.Name = "QC Kit Assay" ;
            assay.CreatedBy = operatorName;
            assay.CreatedOn = DateTime.Now;
            assay.CreatedOnOffset = DateTimeOffset.Now;
            assay.Notes = notes;
            assay.PrincipalInvestigator = operatorName;
            assay.NotificationList = string.Empty;

            // One condition holds all four port injections, each with a single locked content
            // entry and no concentration, unit or solvent.
            InjectionCondition injCondition = new InjectionCondition () { ConditionName = "QC Assay Injection Strategy ", IsLocked = true };
           
            PortInjection portInjection = new PortInjection(PortLocations.A);
            PortContent portContent = new PortContent { PortConcentration = 0, PortConcentrationUnit = "", PortLocation = PortLocations.A, ReagentName ="Glucose", Solvent = "", SolventPercentage = 0, IsLocked = true };
            portInjection.PortContents.Add(portContent);
            injCondition.Injections.Add(portInjection);

            portInjection = new PortInjection(PortLocations.B);
            portContent = new PortContent { PortConcentration = 0, PortConcentrationUnit = "", PortLocation = PortLocations.B, ReagentName = "Glucose", Solvent = "", SolventPercentage = 0, IsLocked = true };
            portInjection.PortContents.Add(portContent);
            injCondition.Injections.Add(portInjection);

            portInjection = new PortInjection (PortLocations.C);
            portContent = new PortContent { PortConcentration = 0, PortConcentrationUnit = "", PortLocation = PortLocations.C, ReagentName ="Sorenson", Solvent = "", SolventPercentage = 0, IsLocked = true };
            portInjection.PortContents.Add(portContent);
            injCondition.Injections.Add(portInjection);

            portInjection = new PortInjection(PortLocations.D);
            portContent = new PortContent { PortConcentration = 0, PortConcentrationUnit = "", PortLocation = PortLocations.D, ReagentName = "Sorenson", Solvent = "", SolventPercentage = 0, IsLocked = true };
            portInjection.PortContents.Add(portContent);
            injCondition.Injections.Add(portInjection);

            // The strategy is renamed and locked and given the condition, and the same condition
            // object is shared with the group so both refer to one instance.
            assay.AssayStrategies.InjectionStrategy.Name = "QC Assay Injections";
            assay.AssayStrategies.InjectionStrategy.IsLocked = true;
            assay.AssayStrategies.InjectionStrategy.Conditions.Add(injCondition);
            group.InjectionCondition = injCondition;

            // Every well is then assigned to this group, replacing any earlier ParentGroup.
            assay.Groups.Add(group);
            foreach (var well in assay.Plate.Wells)
            {
                well.ParentGroup = group;
            }
            return assay;
        }

        /// <summary>
        ///  Clear the in memory analyte calibrations and plate datasets. 
        ///  And clear out the file name as well
        /// </summary>
        public static void ClearAssay(XfeAssay assay, bool ForceCalibrationClear = false, bool ForceFileNameClear = true)
        {
            // Plate ticks and rate spans are always cleared, so every rate-based method below sees
            // an empty run until new data arrives.
            assay.AssayDataSet.PlateTickDataSets.Clear();

            // Calibrations are dropped when the protocol starts with a calibration (a new
            // calibration will replace them) or when the caller forces it; otherwise the stored
            // calibration is kept for reuse.
            if ((assay.Protocol.Instructions.Count() > 0 && assay.Protocol.Instructions[0] is CalibrationInstruction) == true || (ForceCalibrationClear == true))
            {
                assay.AssayDataSet.AnalyteCalibrationsByAnalyteName.Clear();
            }

            assay.AssayDataSet.RateSpans.Clear();

            // By default the command history is cleared and the file name becomes a fresh GUID
            // string, so a later save does not overwrite the earlier file.
            if (ForceFileNameClear)
            {
                assay.AssayDataSet.CommandHistory.Clear();

                assay.FileName = Guid.NewGuid().ToString();
            }

        }

        /// <summary>Determines if we can display the command history.</summary>
        /// <param name="Instruction">.</param>
        /// <returns>true if we can display command history, false if not.</returns>
        public static bool IsCommandInHistory(XfeAssay assay, InstructionBase Instruction)
        {
            // Matches on InstructionName only, so two instructions with the same name both report
            // as present once either has run.
            foreach (var comand in assay.AssayDataSet.CommandHistory)
            {
                if ((comand.InstructionName == Instruction.InstructionName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reports a run that did not finish: never for an assay that has not run or for a QC kit,
        /// otherwise when the valid-rate count differs from the full expected count or the last
        /// rate span is shorter than the last measurement.
        /// </summary>
        public static bool IsAssayCancelled(XfeAssay assay)
        {
            bool cancelled = false;

            // Returning early keeps the rate-span reads below from running on an assay with no
            // data.
            if (!assay.HasRun())
            {
                return cancelled;
            }
            if (assay.AssayType == AssayType.QCKitAssay)
            {
                return cancelled;
            }

            int numValidRate = GetNumValidRate(assay);

            // Passing -1 counts the expected rates of the whole protocol, disabled instructions
            // included.
            var numExpectedRates = FindNumExpectedRates(assay, -1);
            if (numValidRate != numExpectedRates)
            {
                cancelled = true;
            }

            if(!cancelled)
            {
                // Elapsed time of the first rate span, from the time stamp of its start tick to
                // that of its end tick.
                var rateSpan = assay.AssayDataSet.PlateTickDataSets[assay.AssayDataSet.RateSpans.First().EndTickIndex].TimeStamp -  assay.AssayDataSet.PlateTickDataSets[assay.AssayDataSet.RateSpans.First().StartTickIndex].TimeStamp;
                // Average seconds per tick step in the first span; for example ticks 0 to 10
                // spanning 100 seconds give 10.
                var tickPerSeconds = (rateSpan.TotalSeconds)/(assay.AssayDataSet.RateSpans.First().EndTickIndex - assay.AssayDataSet.RateSpans.First().StartTickIndex);
                // The measure time of the last instruction that measures, used as the expected
                // length of the final rate span.
                var durations = GetLastMeasureDuration(assay);
                var rateSpan2 = assay.AssayDataSet.PlateTickDataSets[assay.AssayDataSet.RateSpans.Last().EndTickIndex].TimeStamp - assay.AssayDataSet.PlateTickDataSets[assay.AssayDataSet.RateSpans.Last().StartTickIndex].TimeStamp;

                var durationsInMiliseconds = durations.TotalSeconds;
                var rateSpan2InMiliSeconds = rateSpan2.TotalSeconds;
                // Cancelled when the last span falls short of the planned measure time by more
                // than one tick step; for example 180 s planned, a 165 s span and 10 s per tick
                // gives 15 > 10.
                if(durationsInMiliseconds - rateSpan2InMiliSeconds > tickPerSeconds)
                {
                    cancelled = true;
                }
            }

            if (!cancelled)
            {
                var numInst = assay.Protocol.Instructions.Count;

                // Checks each leading run of instructions; any prefix expecting more rates than
                // were valid marks the assay cancelled.
                for(int i = 0; i< numInst; i++)
                {
                    var numOfRatesInCompleted = FindNumExpectedRates(assay, i);
                    if(numOfRatesInCompleted > numValidRate)
                    {
                        cancelled = true;
                        break;
                    }
                }
            }
            return cancelled;
        }

        /// <summary>
        /// A command counts as complete when the valid rates cover every rate expected by the
        /// instructions up to and including cmdIndex.
        /// </summary>
        public static bool IsCommandCompleted(XfeAssay assay, int cmdIndex)
        {
            bool complete = true;
            int numValidRate = GetNumValidRate(assay);
            var numOfRatesInCompleted = FindNumExpectedRates(assay, cmdIndex);
            
            // For example with [Calibrate, Measure x3, Inject x3] and 4 valid rates, index 1
            // expects 3 and is complete, while index 2 expects 6 and is not.
            if (numOfRatesInCompleted > numValidRate)
            {
                complete = false;
            }

            return complete;
        }

        /// <summary>
        /// FindNumExpectedRates
        /// 
        /// </summary>
        /// <param name="assay"></param>
        /// <param name="commandIndex">-1 = all, zero based index to find subset</param>
        /// <returns></returns>
        public static int FindNumExpectedRates(XfeAssay assay, int commandIndex = -1)
        {
            // Sums LoopCount of measurement instructions and of injections that measure
            // afterwards; calibration and custom-cycle instructions add nothing, and IsEnabled is
            // not checked.
            int numExpectedRates = 0;

            int currentlyProcessing = 0;
            foreach (var instruction in assay.Protocol.Instructions)
            {
                // With an index, counting stops after list index commandIndex, inclusive; for
                // [Calibrate, Measure x3, Inject x3] index 1 gives 3 and -1 gives 6, while any
                // other negative index breaks at once and gives 0.
                if (currentlyProcessing > commandIndex && commandIndex != -1)
                {
                    break;
                }

                if (instruction is MeasurementInstruction)
                {
                    numExpectedRates += (instruction as MeasurementInstruction).LoopCount;
                }

                if (instruction is InjectionInstruction)
                {
                    if((instruction as InjectionInstruction).MeasureAfterInjection)
                    {
                        numExpectedRates += (instruction as InjectionInstruction).LoopCount;
                    }
                }

                currentlyProcessing++;
            }

            return numExpectedRates;
        }

        /// <summary>
        /// Keeps overwriting with each measuring instruction's MeasureTime, so the result is the
        /// last one in list order, or zero when nothing measures.
        /// </summary>
        public static TimeSpan GetLastMeasureDuration(XfeAssay assay)
        {
            var durations = TimeSpan.Zero;

            foreach (var instruction in assay.Protocol.Instructions)
            {
                if (instruction is MeasurementInstruction)
                {
                    durations = (instruction as MeasurementInstruction).MeasureTime;
                     
                }

                if (instruction is InjectionInstruction)
                {
                    if ((instruction as InjectionInstruction).MeasureAfterInjection)
                    {
                        durations = (instruction as InjectionInstruction).MeasureTime;
                    }
                }
            }
            return durations;
        }


        /// <summary>Rates indices from tick.  Get the rate index from the tick index.</summary>
        /// <param name="Tick">The tick.</param>
        /// <returns>rate index.</returns>
        public static int RateIndexFromTick(XfeAssay assay, int Tick)
        {
            // Starts at -1 and is incremented before each test, so the first span is index 0.
            int rateIndex = -1;
            foreach (RateSpan Rate in assay.AssayDataSet.RateSpans)
            {
                rateIndex++;

                // Both ends are inclusive; if spans share a boundary tick the earlier span wins.
                if ((Tick >= Rate.StartTickIndex) && (Tick <= Rate.EndTickIndex))
                {
                    return rateIndex;
                }
            }

            // When no span holds the tick the result is the last span's index (Count - 1), or -1
            // when there are no spans.
            return rateIndex;
        }

        /// <summary>
        /// Moves the given well indexes into the background group, creating it if needed, after
        /// first taking every current background well out of any group.
        /// </summary>
        public static void SetBackgroundWells(XfeAssay assay, List<int> wellIndexes)
        {
            // Only the first group flagged IsBackground is used.
            WellGroup bgGroup = assay.Groups.FirstOrDefault(g => g.IsBackground);
            if (bgGroup == null)
            {
                // A new background group always gets ordinal 1 and a localized name with
                // "Background" as the fallback text.
                bgGroup = new WellGroup
                {
                    GroupName = LocalizationHelper.GetUIString("group_name_background", "Background"),
                    IsBackground = true,
                    Ordinal = 1
                };

                // The new background group gets the fixed colour 22, 22, 22 rather than an entry
                // from GroupColors.
                bgGroup.GroupColor[0] = 22;
                bgGroup.GroupColor[1] = 22;
                bgGroup.GroupColor[2] = 22;
                assay.Groups.Add(bgGroup);
            }

            // first remove old background wells
            foreach (var well in assay.Plate.Wells)
            {
                // Uses the well's own IsBackground flag; the index is rebuilt from row and column
                // so it points back into the row-major Wells list.
                if (well.IsBackground)
                {
                    int idx = well.RowIndex * assay.Plate.ColumnCount + well.ColumnIndex;
                    // Cleared wells become unassigned, so any index not in wellIndexes stays out
                    // of every group.
                    assay.Plate.Wells[idx].ParentGroup = null;
                }
            }

            foreach (var idx in wellIndexes)
            {
                // Indexes at or past the well count are skipped without error.
                if (idx < assay.Plate.Wells.Count)
                {
                    assay.Plate.Wells[idx].ParentGroup = bgGroup;
                }
            }
        }


        #region CustomCycles

        /// <summary>Adds the custom cycle instruction.</summary>
        /// <param name="name">The name.</param>
        /// <param name="isLocked">if set to <c>true</c> [is locked].</param>
        /// <param name="isEnabled">if set to <c>true</c> [is enabled].</param>
        public static void AddCustomCycleInstruction(XfeAssay assay, string name, bool isLocked = true, bool isEnabled = true)
        {
            // Appends with Position Count + 1, which keeps Positions equal to list index + 1 as
            // long as they already ran 1..Count.
            assay.Protocol.Instructions.Add(new CustomCycleInstruction() { IsEnabled = isEnabled, InstructionName = name, IsLocked = isLocked, Position = assay.Protocol.Instructions.Count + 1 });
        }
        #endregion

        #region ProtocolCommands

        /// <summary>Removes the instruction from the protocol group.</summary>
        /// <param name="position">The position.</param>
        public static void RemoveInstruction(XfeAssay assay, int position)
        {
            // position is a 0-based list index here; the removed instruction had Position position
            // + 1, so every instruction after it moves down one.
            assay.Protocol.Instructions.RemoveAt(position);
            foreach (InstructionBase CommandItem in assay.Protocol.Instructions)
            {
                // For example Positions 1, 2, 3, 4 with position 1 removed leave 1, 3, 4, which
                // become 1, 2, 3.
                if (CommandItem.Position >= position + 1)
                {
                    CommandItem.Position--;
                }
            }
        }

        /// <summary>Inserts the instruction.</summary>
        /// <param name="position">The position.</param>
        /// <param name="NewInstruction">The new instruction.</param>
        public static void InsertInstruction(XfeAssay assay, int position, InstructionBase NewInstruction)
        {
            // position is 1-based here, unlike RemoveInstruction; every instruction at or after it
            // moves up one to make room.
            foreach (InstructionBase CommandItem in assay.Protocol.Instructions)
            {
                if (CommandItem.Position >= position)
                {
                    CommandItem.Position++;
                }
            }

            // NewInstruction.Position is not set here, so the caller must set it to position
            // beforehand for Positions to stay in step with list order.
            assay.Protocol.Instructions.Insert(position - 1, NewInstruction);
        }

        /// <summary>Determines whether this instance [can insert injection instruction] the specified assay.</summary>
        /// <param name="assay">The assay.</param>
        /// <param name="NewInstruction">The new instruction.</param>
        /// <returns><c>true</c> if this instance [can insert injection instruction] the specified assay; otherwise, <c>false</c>.</returns>
        public static bool CanInsertInjectionInstruction(XfeAssay assay, InstructionBase NewInstruction)
        {
            // Only injections are checked; any other instruction type can always be inserted.
            if (NewInstruction is InjectionInstruction)
            {
                foreach (InstructionBase CommandItem in assay.Protocol.Instructions)
                {
                    // Compares against every other injection by Position, so the instruction being
                    // edited (same Position) is not compared with itself.
                    if ((CommandItem is InjectionInstruction) && (CommandItem.Position != NewInstruction.Position))
                    {
                        // Returns false as soon as any port of the new injection is already used
                        // by another injection, so each port is injected by at most one
                        // instruction.
                        foreach (PortLocations NewPort in (NewInstruction as InjectionInstruction).AssociatedPorts)
                        {
                            if ((CommandItem as InjectionInstruction).AssociatedPorts.Contains(NewPort))
                            {
                                return false;
                            }
                        }
                    }
                }
            }

            return true;
        }


        /// <summary>Inserts the custom cycle instruction.</summary>
        /// <param name="position">The position.</param>
        /// <param name="name">The name.</param>
        /// <param name="isLocked">if set to <c>true</c> [is locked].</param>
        /// <param name="isEnabled">if set to <c>true</c> [is enabled].</param>
        public static void InsertCustomCycleInstruction(XfeAssay assay, int position, string name, bool isLocked = true, bool isEnabled = true)
        {
            // position is a 0-based list index; instructions already at Position position + 1 or
            // later move up one.
            foreach (InstructionBase CommandItem in assay.Protocol.Instructions)
            {
                if (CommandItem.Position >= position + 1)
                {
                    CommandItem.Position++;
                }
            }

            // For example Positions 1, 2, 3 with position 1 become 1, 3, 4, and the new custom
            // cycle goes to list index 1 with Position 2.
            assay.Protocol.Instructions.Insert(position, new CustomCycleInstruction() { IsEnabled = isEnabled, InstructionName = name, IsLocked = isLocked, Position = position + 1 });
        }

        /// <summary>Inserts the command into custom cycle instruction.</summary>
        /// <param name="InstructionPosition">The instruction position.</param>
        /// <param name="CommandPosition">The command position.</param>
        /// <param name="NewCommand">The new command.</param>
        public static void InsertCommandInCustomCycleInstruction(XfeAssay assay, int InstructionPosition, int CommandPosition, InstrumentCommandBase NewCommand)
        {
            // Only the assay is checked; InstructionPosition must point (1-based) at a
            // CustomCycleInstruction, or the 'as' cast gives null and the member access throws.
            if (assay == null)
            {
                throw new ArgumentException();
            }

            // A CommandPosition at or past the end appends, and IndexPosition is set to the old
            // count so command indexes stay 0..Count-1.
            if (CommandPosition >= (assay.Protocol.Instructions[InstructionPosition - 1] as CustomCycleInstruction).InstrumentCommands.Count)
            {
                NewCommand.IndexPosition = (assay.Protocol.Instructions[InstructionPosition - 1] as CustomCycleInstruction).InstrumentCommands.Count;
                (assay.Protocol.Instructions[InstructionPosition - 1] as CustomCycleInstruction).InstrumentCommands.Add(NewCommand);
                return;
            }

            // CommandPosition is a 0-based index here; commands at or after it move up one before
            // the new command goes into that slot.
            foreach (InstrumentCommandBase CommandItem in (assay.Protocol.Instructions[InstructionPosition - 1] as CustomCycleInstruction).InstrumentCommands)
            {
                if (CommandItem.IndexPosition >= CommandPosition)
                {
                    CommandItem.IndexPosition++;
                }
            }

            (assay.Protocol.Instructions[InstructionPosition - 1] as CustomCycleInstruction).InstrumentCommands.Insert(CommandPosition, NewCommand);
        }

        /// <summary>Deletes the command in custom cycle instruction.</summary>
        /// <param name="InstructionPosition">The instruction position.</param>
        /// <param name="CommandPosition">The command position.</param>
        public static void DeleteCommandInCustomCycleInstruction(XfeAssay assay, int InstructionPosition, int CommandPosition)
        {
            // Only the assay is checked; CommandPosition is the 0-based list index of the command
            // to remove.
            if (assay == null)
            {
                throw new ArgumentException();
            }

            foreach (InstrumentCommandBase CommandItem in (assay.Protocol.Instructions[InstructionPosition - 1] as CustomCycleInstruction).InstrumentCommands)
            {
                // Commands after the removed one move down one; the removed command itself is not
                // touched because its IndexPosition equals CommandPosition.
                if (CommandItem.IndexPosition > CommandPosition)
                {
                    CommandItem.IndexPosition--;
                }
            }

            (assay.Protocol.Instructions[InstructionPosition - 1] as CustomCycleInstruction).InstrumentCommands.RemoveAt(CommandPosition);
        }

        /// <summary>Changes the position of command in instruction.</summary>
        /// <param name="InstructionPosition">The instruction position.</param>
        /// <param name="OldCommandPosition">The old command position.</param>
        /// <param name="NewCommandPosition">The new command position.</param>
        public static void ChangePositionOfCommandInInstruction(XfeAssay assay, int InstructionPosition, int OldCommandPosition, int NewCommandPosition)
        {
            // Only the assay is checked; both command positions are 0-based list indexes into the
            // custom cycle at 1-based InstructionPosition.
            if (assay == null)
            {
                throw new ArgumentException();
            }

            // For example, moving the command at 1 to 3 shifts 2 and 3 down to 1 and 2, removes
            // the command at 1 and reinserts it at list index 3. Moving it back from 3 to 1 shifts
            // 1 and 2 up and reinserts it at index 1.
            foreach (InstrumentCommandBase CommandItem in (assay.Protocol.Instructions[InstructionPosition - 1] as CustomCycleInstruction).InstrumentCommands)
            {
                // The moving command is never changed by this loop: the forward branch needs an
                // index above OldCommandPosition and the backward branch one below it.
                if (NewCommandPosition > OldCommandPosition)
                {
                    if (CommandItem.IndexPosition > OldCommandPosition)
                    {
                        if (CommandItem.IndexPosition <= NewCommandPosition)
                        {
                            CommandItem.IndexPosition--;
                        }
                    }
                }
                else
                {
                    if (CommandItem.IndexPosition >= NewCommandPosition)
                    {
                        if (CommandItem.IndexPosition < OldCommandPosition)
                        {
                            CommandItem.IndexPosition++;
                        }
                    }
                }
            }

            // The list order has not changed yet (only IndexPosition values have), so
            // OldCommandPosition still finds the command being moved.
            InstrumentCommandBase TempCommand = (assay.Protocol.Instructions[InstructionPosition - 1] as CustomCycleInstruction).InstrumentCommands[OldCommandPosition];

            (assay.Protocol.Instructions[InstructionPosition - 1] as CustomCycleInstruction).InstrumentCommands.RemoveAt(OldCommandPosition);
            // The moved command takes its new index directly, which the loop above left free.
            TempCommand.IndexPosition = NewCommandPosition;

            if (NewCommandPosition > OldCommandPosition)
            {
                (assay.Protocol.Instructions[InstructionPosition - 1] as CustomCycleInstruction).InstrumentCommands.Insert(NewCommandPosition, TempCommand);
            }
            else
            {
                (assay.Protocol.Instructions[InstructionPosition - 1] as CustomCycleInstruction).InstrumentCommands.Insert(NewCommandPosition, TempCommand);
            }
        }
        #endregion

        /// <summary>Modifies the instruction.</summary>
        /// <param name="NewInstruction">The new instruction.</param>
        public static void ModifyInstruction(XfeAssay assay, InstructionBase NewInstruction)
        {
            // Position is 1-based, and the instruction at that slot must be of the same type as
            // NewInstruction, or the 'as' cast gives null and the assignment throws.
            int InstPos = NewInstruction.Position;
            // Only the equilibrate flag is copied for a calibration; loop, timing and name stay as
            // they were.
            if (NewInstruction is CalibrationInstruction)
            {
                (assay.Protocol.Instructions[InstPos - 1] as CalibrationInstruction).EqualibrateAfterCalibrate =
                    (NewInstruction as CalibrationInstruction).EqualibrateAfterCalibrate;
                return;
            }

            // Loop count, the three times and the name are copied; enabled and lock state are not.
            if (NewInstruction is MeasurementInstruction)
            {
                (assay.Protocol.Instructions[InstPos - 1] as MeasurementInstruction).LoopCount = (NewInstruction as MeasurementInstruction).LoopCount;
                (assay.Protocol.Instructions[InstPos - 1] as MeasurementInstruction).MeasureTime = (NewInstruction as MeasurementInstruction).MeasureTime;
                (assay.Protocol.Instructions[InstPos - 1] as MeasurementInstruction).MixTime = (NewInstruction as MeasurementInstruction).MixTime;
                (assay.Protocol.Instructions[InstPos - 1] as MeasurementInstruction).WaitTime = (NewInstruction as MeasurementInstruction).WaitTime;
                (assay.Protocol.Instructions[InstPos - 1] as MeasurementInstruction).InstructionName = (NewInstruction as MeasurementInstruction).InstructionName;
                return;
            }

            // Same fields as a measurement plus MeasureAfterInjection; ports are not copied, so
            // port changes need CanInsertInjectionInstruction and a remove and insert.
            if (NewInstruction is InjectionInstruction)
            {
                (assay.Protocol.Instructions[InstPos - 1] as InjectionInstruction).MeasureAfterInjection =
                    (NewInstruction as InjectionInstruction).MeasureAfterInjection;
                (assay.Protocol.Instructions[InstPos - 1] as InjectionInstruction).LoopCount = (NewInstruction as InjectionInstruction).LoopCount;
                (assay.Protocol.Instructions[InstPos - 1] as InjectionInstruction).MeasureTime = (NewInstruction as InjectionInstruction).MeasureTime;
                (assay.Protocol.Instructions[InstPos - 1] as InjectionInstruction).MixTime = (NewInstruction as InjectionInstruction).MixTime;
                (assay.Protocol.Instructions[InstPos - 1] as InjectionInstruction).WaitTime = (NewInstruction as InjectionInstruction).WaitTime;
                (assay.Protocol.Instructions[InstPos - 1] as InjectionInstruction).InstructionName = (NewInstruction as InjectionInstruction).InstructionName;
            }
        }

        /// <summary> Inserts the calibrate instruction.</summary>
        /// <param name="DoEquilibrate">if set to <c>true</c> [do equilibrate].</param>
        public static void InsertCalibrateInstruction(XfeAssay assay, bool DoEquilibrate, bool LoadPlate = true, bool isLocked = true, bool isEnabled = true)
        {
            // Every instruction with Position 1 or more moves up one so the new calibration can
            // take Position 1; no check is made for an existing calibration.
            foreach (InstructionBase eachInstruction in assay.Protocol.Instructions)
            {
                if (eachInstruction.Position >= 1)
                {
                    eachInstruction.Position++;
                }
            }

            // The new calibration reads targets from the barcode; its loop and timing values are
            // left at their defaults, unlike the one CreateNewAssay builds.
            assay.Protocol.Instructions.Insert(0, new CalibrationInstruction() { Position = 1, EqualibrateAfterCalibrate = DoEquilibrate, LoadPlateAfterCalibration = LoadPlate, GetTargetsFromBarcode = true, IsLocked = isLocked, IsEnabled = isEnabled });
        }

        /// <summary>Adds the measurement instruction.</summary>
        /// <param name="name">The name.</param>
        /// <param name="mix">The mix.</param>
        /// <param name="wait">The wait.</param>
        /// <param name="measure">The measure.</param>
        /// <param name="isLocked">if set to <c>true</c> [is locked].</param>
        /// <param name="isEnabled">if set to <c>true</c> [is enabled].</param>
        public static void AddMeasurementInstruction(XfeAssay assay, string name, int loop, TimeSpan mix, TimeSpan wait, TimeSpan measure, bool isLocked = true, bool isEnabled = true)
        {
            // Appends with Position Count + 1, read before Add, so the new instruction's 1-based
            // Position equals the new count.
            assay.Protocol.Instructions.Add(new MeasurementInstruction() { LoopCount = loop, MixTime = mix, WaitTime = wait, MeasureTime = measure, InstructionName = name, IsLocked = isLocked, IsEnabled = isEnabled, Position = assay.Protocol.Instructions.Count + 1 });
        }

        /// <summary>Inserts the measurement instruction.</summary>
        /// <param name="position">The position.</param>
        /// <param name="name">The name.</param>
        /// <param name="mix">The mix.</param>
        /// <param name="wait">The wait.</param>
        /// <param name="measure">The measure.</param>
        /// <param name="isLocked">if set to <c>true</c> [is locked].</param>
        /// <param name="isEnabled">if set to <c>true</c> [is enabled].</param>
        public static void InsertMeasurementInstruction(XfeAssay assay, int position, string name, int loop, TimeSpan mix, TimeSpan wait, TimeSpan measure, bool isLocked = true, bool isEnabled = true)
        {
            foreach (InstructionBase CommandItem in assay.Protocol.Instructions)
            {
                if (CommandItem.Position >= position + 1)
                {
                    CommandItem.Position++;
                }
            }

            assay.Protocol.Instructions.Insert(position, new MeasurementInstruction() { LoopCount = loop, MixTime = mix, WaitTime = wait, MeasureTime = measure, InstructionName = name, IsLocked = isLocked, IsEnabled = isEnabled, Position = position + 1 });
        }

        /// <summary>Adds the injection instruction.</summary>
        /// <param name="name">The name.</param>
        /// <param name="port">The port.</param>
        /// <param name="mix">The mix.</param>
        /// <param name="wait">The wait.</param>
        /// <param name="measure">The measure.</param>
        /// <param name="isLocked">if set to <c>true</c> [is locked].</param>
        /// <param name="isEnabled">if set to <c>true</c> [is enabled].</param>
        public static void AddInjectionInstruction(XfeAssay assay, string name, PortLocations port, int loop, TimeSpan mix, TimeSpan wait, TimeSpan measure, bool isLocked = true, bool isEnabled = true)
        {
            InjectionInstruction NewInstruction;
            // This single-port overload always measures after the injection, and
            // IsMeasurementLocked keeps its default.
            NewInstruction = new InjectionInstruction() { InstructionName = name, Position = assay.Protocol.Instructions.Count + 1, MeasureAfterInjection = true, IsLocked = isLocked, IsEnabled = isEnabled, LoopCount = loop, MixTime = mix, WaitTime = wait, MeasureTime = measure };
            NewInstruction.AssociatedPorts.Add(port);
            assay.Protocol.Instructions.Add(NewInstruction);
        }

        /// <summary>Adds the injection instruction.</summary>
        /// <param name="name">The name.</param>
        /// <param name="ports">The ports.</param>
        /// <param name="doMeasure">if set to <c>true</c> [do measure].</param>
        /// <param name="mix">The mix.</param>
        /// <param name="wait">The wait.</param>
        /// <param name="measure">The measure.</param>
        /// <param name="isLocked">if set to <c>true</c> [is locked].</param>
        /// <param name="isEnabled">if set to <c>true</c> [is enabled].</param>
        public static void AddInjectionInstruction(
            XfeAssay assay,
            string name,
            List<PortLocations> ports,
            bool doMeasure,
            int loop,
            TimeSpan mix,
            TimeSpan wait,
            TimeSpan measure,
            bool isLocked = true,
            bool isEnabled = true,
            bool isMeasurementLocked = true)
        {
            InjectionInstruction newInstruction;
            // Position is Count + 1, read before the Add below, so the injection goes at the end
            // with a 1-based position.
            newInstruction = new InjectionInstruction()
                                 {
                                     InstructionName = name,
                                     Position = assay.Protocol.Instructions.Count + 1,
                                     MeasureAfterInjection = doMeasure,
                                     IsLocked = isLocked,
                                     IsEnabled = isEnabled,
                                     LoopCount = loop,
                                     MixTime = mix,
                                     WaitTime = wait,
                                     MeasureTime = measure,
                                     IsMeasurementLocked = isMeasurementLocked
                                 };
            // Ports are added as given, with no check against other injections; callers that need
            // each port used once use CanInsertInjectionInstruction.
            newInstruction.AssociatedPorts.AddRange(ports);
            assay.Protocol.Instructions.Add(newInstruction);
        }

        /// <summary>Inserts the injection instruction.</summary>
        /// <param name="position">The position.</param>
        /// <param name="name">The name.</param>
        /// <param name="port">The port.</param>
        /// <param name="mix">The mix.</param>
        /// <param name="wait">The wait.</param>
        /// <param name="measure">The measure.</param>
        /// <param name="isLocked">if set to <c>true</c> [is locked].</param>
        /// <param name="isEnabled">if set to <c>true</c> [is enabled].</param>
        public static void InsertInjectionInstruction(XfeAssay assay, int position, string name, PortLocations port, int loop, TimeSpan mix, TimeSpan wait, TimeSpan measure, bool isLocked = true, bool isEnabled = true)
        {
            // position is a 0-based list index; later instructions move up one and the new
            // injection gets Position position + 1.
            foreach (InstructionBase CommandItem in assay.Protocol.Instructions)
            {
                if (CommandItem.Position >= position + 1)
                {
                    CommandItem.Position++;
                }
            }

            InjectionInstruction NewInstruction;
            // Always measures after injection; IsMeasurementLocked keeps its default here.
            NewInstruction = new InjectionInstruction() { InstructionName = name, Position = position + 1, MeasureAfterInjection = true, IsLocked = isLocked, IsEnabled = isEnabled, LoopCount = loop, MixTime = mix, WaitTime = wait, MeasureTime = measure };
            NewInstruction.AssociatedPorts.Add(port);
            assay.Protocol.Instructions.Insert(position, NewInstruction);
        }

        /// <summary>Inserts the injection instruction.</summary>
        /// <param name="position">The position.</param>
        /// <param name="name">The name.</param>
        /// <param name="ports">The ports.</param>
        /// <param name="doMeasure">if set to <c>true</c> [do measure].</param>
        /// <param name="mix">The mix.</param>
        /// <param name="wait">The wait.</param>
        /// <param name="measure">The measure.</param>
        /// <param name="isLocked">if set to <c>true</c> [is locked].</param>
        /// <param name="isEnabled">if set to <c>true</c> [is enabled].</param>
        public static void InsertInjectionInstruction(XfeAssay assay, int position, string name, List<PortLocations> ports, bool doMeasure, int loop, TimeSpan mix, TimeSpan wait, TimeSpan measure, bool isLocked = true, bool isEnabled = true)
        {
            // Same shifting as the single-port overload: 0-based list index in, Position position
            // + 1 for the new injection.
            foreach (InstructionBase CommandItem in assay.Protocol.Instructions)
            {
                if (CommandItem.Position >= position + 1)
                {
                    CommandItem.Position++;
                }
            }

            InjectionInstruction NewInstruction;
            // Unlike AddInjectionInstruction, this overload does not set IsMeasurementLocked.
            NewInstruction = new InjectionInstruction() { InstructionName = name, Position = position + 1, MeasureAfterInjection = doMeasure, IsLocked = isLocked, IsEnabled = isEnabled, LoopCount = loop, MixTime = mix, WaitTime = wait, MeasureTime = measure };
            NewInstruction.AssociatedPorts.AddRange(ports);
            assay.Protocol.Instructions.Insert(position, NewInstruction);
        }

        /// <summary>Get a hash code for the Instructions to see if two protocols are the same or not</summary>
        /// <returns>Hash Code</returns>
        public static string GetProtocolHash(XfeAssay assay)
        {
            try
            {
                // An empty or missing protocol gives null rather than an empty string, so two
                // empty protocols compare equal as null.
                if (assay.Protocol == null || assay.Protocol.Instructions == null || !assay.Protocol.Instructions.Any())
                {
                    return null;
                }

                // Builds a plain text signature rather than a numeric hash; two protocols compare
                // equal when their strings match.
                var result = new StringBuilder();
                foreach (var instruction in assay.Protocol.Instructions)
                {
                    if (instruction is CalibrationInstruction)
                    {
                        var ci = instruction as CalibrationInstruction;
                        // For example an enabled calibration that equilibrates adds "ctt";
                        // IsEnabled is written only for calibrations.
                        result.Append("c");
                        result.Append(ci.EqualibrateAfterCalibrate ? "t" : "f");
                        result.Append(ci.IsEnabled ? "t" : "f");
                    }
                    else if (instruction is MeasurementInstruction)
                    {
                        var mi = instruction as MeasurementInstruction;
                        result.Append("m");
                        result.Append(mi.LoopCount);
                        // "mmss" writes only the minutes and seconds parts of the TimeSpan, so
                        // hours are not in the text; a 3-loop measurement of 3 min measure, 0 wait
                        // and 3 min mix adds "m3030000000300".
                        result.Append(mi.MeasureTime.ToString("mmss"));
                        result.Append(mi.WaitTime.ToString("mmss"));
                        result.Append(mi.MixTime.ToString("mmss"));
                    }
                    else if (instruction is InjectionInstruction)
                    {
                        var ji = instruction as InjectionInstruction;
                        result.Append("i");
                        result.Append(ji.LoopCount);
                        result.Append(ji.MeasureTime.ToString("mmss"));
                        result.Append(ji.WaitTime.ToString("mmss"));
                        result.Append(ji.MixTime.ToString("mmss"));
                        result.Append(ji.MeasureAfterInjection ? "t" : "f");
                    }
                    else if (instruction is CustomCycleInstruction)
                    {
                        var ci = instruction as CustomCycleInstruction;
                        result.Append("x");
                        // Commands are taken in IndexPosition order so list order does not change
                        // the text; only mix and wait commands add characters.
                        foreach (var command in ci.InstrumentCommands.OrderBy(x => x.IndexPosition).ToList())
                        {
                            if (command is MixCommand)
                            {
                                result.Append("m");
                                result.Append(command.Duration.ToString("mmss"));
                            }
                            else if (command is WaitCommand)
                            {
                                result.Append("w");
                                result.Append(command.Duration.ToString("mmss"));
                            }
                        }
                    }
                }

                return result.ToString();
            }
            catch (Exception e)
            {
                // Any exception is shown to the user and the method returns null, the same as for
                // an empty protocol.
                ExceptionHelper.ShowException(e);
                return null;
            }
        }
        #endregion

        #region Group Methods

        /// <summary>
        /// Row-major index of every well whose group is a background group, less any index in
        /// exclusionList.
        /// </summary>
        public static List<int> GetBackgroundWells(XfeAssay assay, List<int> exclusionList = null)
        {
            List<int> result = new List<int>();
            foreach (var well in assay.Plate.Wells)
            {
                if (well.ParentGroup != null && well.ParentGroup.IsBackground)
                {
                    // The exclusion test uses the same ColumnIndex + RowIndex * ColumnCount index
                    // that is returned.
                    if (exclusionList == null || !exclusionList.Contains(well.ColumnIndex + (well.RowIndex * assay.Plate.ColumnCount)))
                    {
                        result.Add(well.ColumnIndex + (well.RowIndex * assay.Plate.ColumnCount));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Row-major indexes of wells with no ParentGroup, in Wells list order.
        /// </summary>
        public static List<int> GetUnassignedWells(XfeAssay assay)
        {
            List<int> result = new List<int>();
            foreach (var well in assay.Plate.Wells)
            {
                if (well.ParentGroup == null)
                {
                    result.Add(well.ColumnIndex + (well.RowIndex * assay.Plate.ColumnCount));
                }
            }

            return result;
        }

        /// <summary>Gets the well indexes of each group that has wells.</summary>
        /// <param name="assay">The assay.</param>
        /// <param name="exclusionList">Well indexes to leave out.</param>
        public static Dictionary<int, List<int>> GetWellsByGroup(XfeAssay assay, List<int> exclusionList = null)
        {
            // Keys are group ordinals; two groups sharing an ordinal make Dictionary.Add throw.
            Dictionary<int, List<int>> result = new Dictionary<int, List<int>>();
            foreach (var group in assay.Groups)
            {
                // Each group starts with an empty list so wells can be appended by ordinal without
                // a key check.
                result.Add(group.Ordinal, new List<int>());
            }

            
            foreach (var well in assay.Plate.Wells)
            {
                if(well == null)
                {
                    continue;
                }
                
                if (well.ParentGroup != null)
                {
                    if (exclusionList == null ||
                        !exclusionList.Contains(well.RowIndex * assay.Plate.ColumnCount + well.ColumnIndex))
                    {
                        // A well whose ParentGroup ordinal is not among assay.Groups has no key
                        // and makes the indexer throw.
                        result[well.ParentGroup.Ordinal].Add(well.RowIndex * assay.Plate.ColumnCount + well.ColumnIndex);
                    }
                }
            }

            // Groups that ended with no wells are dropped, so only groups holding wells appear in
            // the result.
            Dictionary<int, List<int>> retList = new Dictionary<int, List<int>>();
            foreach (var keyval in result)
            {
                if (keyval.Value.Count > 0)
                {
                    retList.Add(keyval.Key, keyval.Value);
                }
            }

            return retList;
        }

        /// <summary>
        /// Filters wellsByGroup down to wells with a Good calibration for the analyte the
        /// calculation type reads, optionally dropping wells whose normalization value is zero.
        /// </summary>
        public static Dictionary<int, List<int>> GetWellsByGroupForCalculation(XfeAssay assay, CalculationType calculationType, Dictionary<int, List<int>> wellsByGroup, List<double> normalizationValues = null)
        {
            // Every key of the input gets a list, so unlike GetWellsByGroup the result can hold
            // groups with no wells.
            Dictionary<int, List<int>> result = new Dictionary<int, List<int>>();
            foreach (var keyval in wellsByGroup)
            {
                result.Add(keyval.Key, new List<int>());
            }

            AnalyteCalibration ac = null;
            // pH, ECAR, PPR and PER read the pH calibration, O2 and OCR the O2 calibration;
            // Rotenone and any other type leave ac null.
            switch (calculationType)
            {
                case CalculationType.pH:
                case CalculationType.Ecar:
                case CalculationType.Ppr:
                case CalculationType.Per:
                    ac = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"];
                    break;
                case CalculationType.O2:
                case CalculationType.Ocr:
                    ac = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"];
                    break;
                case CalculationType.Rotenone:
                    break;
            }


            // With ac null (Rotenone) every list stays empty, so no well is used.
            foreach (var keyval in wellsByGroup)
            {
                if (ac != null)
                {
                    foreach (var wellindex in keyval.Value)
                    {
                        int rowIndex = AssayHelper.RowIndexFromWellIndex(assay, wellindex);
                        int colIndex = AssayHelper.ColumnIndexFromWellIndex(assay, wellindex);

                        if (ac.LedStatusValues[rowIndex][colIndex] == CalibrationQuality.Good)
                        {
                            bool includeWell = true;
                            // Group key 1 (the ordinal SetBackgroundWells gives a new background
                            // group) keeps its wells even when their normalization value is zero;
                            // normalizationValues is indexed by row-major well index.
                            if (keyval.Key != 1 && normalizationValues != null && normalizationValues.Count > 0 && normalizationValues[wellindex] == 0)
                                includeWell = false;

                            if (includeWell)
                                result[keyval.Key].Add(wellindex);
                        }
                    }
                }
            }

            // Copies every entry, empty lists included, into a fresh dictionary.
            Dictionary<int, List<int>> retList = new Dictionary<int, List<int>>();
            foreach (var keyval in result)
            {
                retList.Add(keyval.Key, keyval.Value);
            }

            return retList;
        }

        /// <summary>Gets a list of the Wells for the specified group number.</summary>
        /// <param name="idx">The group ordinal.</param>
        /// <returns>List of Wells for the specified group.</returns>
        public static List<Well> GetWellsForGroup(XfeAssay assay, int idx)
        {
            // Null wells and unassigned wells are skipped; every well whose group has the given
            // ordinal is returned in Wells order.
            return assay.Plate.Wells.Where(well => well != null && well.ParentGroup != null && well.ParentGroup.Ordinal == idx).ToList();
        }

        /// <summary>Gets a list of the Wells for the specified group name.</summary>
        /// <param name="groupName">Name of the group.</param>
        /// <returns>List of Wells for the specified group.</returns>
        public static List<Well> GetWellsForGroup(XfeAssay assay, string groupName)
        {
            // Name match is exact and case-sensitive; wells of every group sharing that name are
            // returned.
            return assay.Plate.Wells.Where(well => well != null && well.ParentGroup != null && well.ParentGroup.GroupName == groupName).ToList();
        }

        public static List<Well> GetWellsForBackground(XfeAssay assay)
        {
            // Uses the well's own IsBackground flag but still needs a ParentGroup, so an
            // unassigned well is never returned.
            return assay.Plate.Wells.Where(well => well != null && well.ParentGroup != null && well.IsBackground).ToList();
        }
        #endregion

        #region WellsForGroups

        /// <summary>
        /// The plate's volume constant that the proton efflux rates use and the export reports: the
        /// stored KVolume when positive, else the plate service's value for the plate type (the first
        /// character of the barcode, or "" when there is none), else the default 1.41 when that lookup
        /// fails. The plate service is asked for only when the lookup is needed.
        /// </summary>
        public static double GetKVolume(XfeAssay assay, Func<IXfePlateService> plateService)
        {
            // A positive stored KVolume wins; zero or negative triggers the plate-type lookup.
            var kvol = assay.AssayDataSet.pHDataModifiers.Plate.KVolume;
            if (kvol <= 0)
            {
                // The Length < 1 test adds nothing once IsNullOrWhiteSpace is false; any non-blank
                // barcode yields its first character.
                var plateType = string.IsNullOrWhiteSpace(assay.PlateBarcode) || assay.PlateBarcode.Length < 1
                    ? "" : assay.PlateBarcode.Substring(0, 1);
                try
                {
                    kvol = plateService().KVolumeFromPlateType(plateType);
                }
                catch
                {
                    // Covers a failing plate-service factory as well as a failing lookup, since
                    // both calls sit inside the try.
                    kvol = 1.41;
                }
            }

            return kvol;
        }

        /// <summary>Determines if the, in memory AnalyteCalibration,  for the analyte indicated is valid for the well by indicated row/column.</summary>
        /// <param name="analyte">The analyte.</param>
        /// <param name="column">The column.</param>
        /// <param name="row">The row.</param>
        /// <returns>true if valid, false if not.</returns>
        public static bool ValidateCalibration(XfeAssay assay, string analyte, int row, int column)
        {
            // LedStatusValues is indexed row first, then column; a missing analyte key or
            // out-of-range row or column throws from the indexers.
            return assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[analyte].LedStatusValues[row][column] == CalibrationQuality.Good;
        }

        /// <summary>Determines if the, in memory AnalyteCalibration, for the specified analyte is valid for the well.</summary>
        /// <param name="analyte">The analyte.</param>
        /// <param name="wellIndex">Index of the well.</param>
        /// <returns>true if valid, false if not.</returns>
        public static bool ValidateCalibration(XfeAssay assay, string analyte, int wellIndex)
        {
            // Converts a row-major index back to row and column; for example index 27 with 12
            // columns is row 2, column 3.
            int rowIndex = RowIndexFromWellIndex(assay, wellIndex);
            int colIndex = ColumnIndexFromWellIndex(assay, wellIndex);

            return ValidateCalibration(assay, analyte, rowIndex, colIndex);
        }

        /// <summary>Given the specified Analyte, validate each.  Returning a list of bool used later to enable/disable UI, each indicating if the corresponding well is valid.</summary>
        /// <param name="Analyte">The analyte.</param>
        /// <returns>.</returns>
        public static List<bool> ValidateCalibration(XfeAssay assay, string analyte)
        {
            List<bool> result = new List<bool>();

            // Results come out in row-major order, so entry i belongs to the well with index i.
            for (int RowIndex = 0; RowIndex < assay.Plate.RowCount; RowIndex++)
            {
                for (int ColumnIndex = 0; ColumnIndex < assay.Plate.ColumnCount; ColumnIndex++)
                {
                    result.Add(ValidateCalibration(assay, analyte, RowIndex, ColumnIndex));
                }
            }

            return result;
        }

        /// <summary>
        /// Adds blocking problems to errorMessages; an empty list after the call means the assay
        /// passed the error checks.
        /// </summary>
        private static void CheckForErrors(
        XfeAssay assay,
        List<string> errorMessages,
        IXFEServiceProxy instrumentController)
        {
            if (assay == null)
            {
                throw new ArgumentException();
            }

            // The first three device states each add one message and return, so only one of them
            // is reported and later checks are skipped.
            if (XfeSettings.IsRunningOnDevice && instrumentController.IsInitializing)
            {
                errorMessages.Add("The Instrument is initializing");
                return;
            }

            if (XfeSettings.IsRunningOnDevice && !instrumentController.IsConnectedToInstrument)
            {
                errorMessages.Add("The instrument is not connected");
                return;
            }

            if (XfeSettings.IsRunningOnDevice && instrumentController.IsOffline)
            {
                errorMessages.Add("The Instrument is offline");
                return;
            }


            // Checks from here on all run, so several messages can be added in one call.
            if (string.IsNullOrWhiteSpace(assay.Name))
            {
                errorMessages.Add("An assay name is required");
            }

            // Templates skip the compatibility check so they can be edited for other devices.
            if (XfeSettings.IsRunningOnDevice && !assay.IsTemplate && !instrumentController.IsAssayCompatible(assay))
            {
                errorMessages.Add("This assay is not designed for this device");
            }

            // Only enabled instructions count toward the instruction, measurement,
            // long-measurement and empty-custom-cycle checks below.
            var enabledInstructions = assay.Protocol.Instructions
                .Where(instruction => instruction.IsEnabled).ToList();

            // Fewer than two enabled instructions is an error, for example a protocol holding only
            // a calibration.
            if (enabledInstructions.Count < 2)
            {
                errorMessages.Add("Missing protocol instructions");
            }

            int numberOfMeasurements = 0;
            int numberOfMeasurementsToLong = 0;
            int numberOfEmptyCustomcommands = 0;


            // The instrument type is found by the assay's Instrument id; its MaxMeasureTime limits
            // each measurement.
            var instrumentType = ServiceLocator.Current.GetInstance<IAppAndInstrumentLocator>().GetInstrument(assay.Instrument);
            double maxMeasurementTime = instrumentType.MaxMeasureTime.TotalMinutes;
           
            foreach (var instruction in enabledInstructions)
            {
                
                if (instruction is MeasurementInstruction)
                {
                    
                    // Measurements add their loop count; injections add theirs only when they
                    // measure afterwards, matching FindNumExpectedRates but over enabled
                    // instructions only.
                    numberOfMeasurements += (instruction as MeasurementInstruction).LoopCount;
                    if ((instruction as MeasurementInstruction).MeasureTime.TotalMinutes > maxMeasurementTime)
                    {
                        ++numberOfMeasurementsToLong;
                    }
                }
                else if (instruction is InjectionInstruction)
                {
                    if ((instruction as InjectionInstruction).MeasureAfterInjection)
                    {
                        numberOfMeasurements += (instruction as InjectionInstruction).LoopCount;
                    }

                    // An injection's measure time is checked against the maximum even when it does
                    // not measure afterwards.
                    if ((instruction as InjectionInstruction).MeasureTime.TotalMinutes > maxMeasurementTime)
                    {
                        ++numberOfMeasurementsToLong;
                    }
                }
                else if (instruction is CustomCycleInstruction)
                {
                    // A custom cycle with no commands is counted here and reported once below.
                    if ((instruction as CustomCycleInstruction).InstrumentCommands.Count == 0)
                    {
                        ++numberOfEmptyCustomcommands;
                    }
                }
            }

            // The limit is shown truncated to whole minutes, for example 12.5 shows as 12.
            if (numberOfMeasurementsToLong > 0)
            {
                errorMessages.Add(
                    string.Format(
                        "This assay cannot be run due to one or more measurements exceeding the {0} minute maximum duration.",
                        (int)maxMeasurementTime));
            }
            

            if (numberOfMeasurements == 0)
            {
                errorMessages.Add("No measurements in protocol instructions");
            }

            if (numberOfEmptyCustomcommands == 1)
            {
                errorMessages.Add("One Custom instruction has no commands in it");
            }
            else if (numberOfEmptyCustomcommands >= 2)
            {
                errorMessages.Add("One or More Custom instruction has no commands in it");
            }

            var backgroundGroupExists = false;
            int groupParentCount = 0;

            // Non-background groups are counted, and every pair of groups with different ordinals
            // is compared by name.
            foreach (var firstGroup in assay.Groups)
            {
                if (!firstGroup.IsBackground)
                {
                    groupParentCount++;
                }

                foreach (var secondGroup in assay.Groups)
                {
                    if (firstGroup.Ordinal == secondGroup.Ordinal)
                    {
                        continue;
                    }

                    // Exact, case-sensitive match; one pair with equal names is enough to flag the
                    // duplicate-name error.
                    if (string.Equals(firstGroup.GroupName, secondGroup.GroupName))
                    {
                        backgroundGroupExists = true;
                        break;
                    }
                }
            }

            if (groupParentCount == 0)
            {
                errorMessages.Add("At least one group must be defined");
            }

            if (backgroundGroupExists)
            {
                errorMessages.Add("Some groups have the same name");
            }

            // Only wells in non-background groups count, so a plate with background wells alone
            // still fails this check.
            var numberOfWells = 0;
            foreach (var well in assay.Plate.Wells)
            {
                if (well.ParentGroup != null && well.ParentGroup.IsBackground == false)
                {
                    numberOfWells += 1;
                }
            }

            if (numberOfWells == 0)
            {
                errorMessages.Add("At least one well must be assigned to a group");
            }

            // Total duration covers every instruction, enabled or not, as
            // GetAssayTotalTimeDuration sums the whole list.
            TimeSpan duration = AssayHelper.GetAssayTotalTimeDuration(assay);

           var configService = ServiceLocator.Current.GetInstance<IConfigurationService>();
            var maximumDurationInHours = instrumentType.AssayDurationLimitInHours;

            // For example a 30-hour protocol against a 24-hour limit adds this message, with the
            // limit written in hours.
            if (duration.TotalHours > maximumDurationInHours)
            {

                errorMessages.Add(
                    "Please modify the Instrument Protocol to reduce the total time for this assay. The maximum total time for an assay is " + maximumDurationInHours.ToString() + " hours.");
            }

            // Templates skip the connection and running-protocol checks so they can be edited
            // without an instrument.
            if (XfeSettings.IsRunningOnDevice && !assay.IsTemplate)
            {
                if (instrumentController != null && !instrumentController.IsConnectedToInstrument)
                {
                    errorMessages.Add("There is no connection to the Instrument");
                }

                if (instrumentController != null && instrumentController.IsProtocolRunning)
                {
                    errorMessages.Add("A protocol is already running");
                }
            }

            string totalMemory;
            string availableMemory;
            ExceptionHelper.GetMemoryStatus(out totalMemory, out availableMemory);
            var index = availableMemory.Length - 2;

            int availMemory;
            int.TryParse(availableMemory.Substring(0, index), out availMemory);
            var totMemory = totalMemory.Substring(0, totalMemory.Length - 2);
            var managedMemory = System.Diagnostics.Process.GetCurrentProcess().PrivateMemorySize64 / 1000000;



            // A busy controller is reported instead of the cartridge check; only when it is not
            // busy is a loaded cartridge reported.
            if (XfeSettings.IsRunningOnDevice && instrumentController.IsControllerBusy)
            {
                errorMessages.Add("The Controller is busy.");
            }
            else if (XfeSettings.IsRunningOnDevice && instrumentController.CanLoadCartridge == false)
            {
                // An 8-well plate gets the Diagnostics/Maintenance eject text; every other plate
                // size gets the Probes-widget text.
                if (assay.Plate.Wells.Count == 8)
                {
                    errorMessages.Add(
                        "A cartridge has been detected in the analyzer already, please " +
                        "remove the cartridge before starting the assay. Go to Diagnostics/Maintenance and press Eject Cartridge.");
                }
                else
                {
                    errorMessages.Add(
                        "A cartridge has been detected in the analyzer already, please " +
                        "remove the cartridge before starting the assay. Press the Probes widget > Unload Cartridge to unload the Cartridge.");
                }
            }

            // A hypoxia assay needs a target O2 of at least 1 %; values from 1 to 3 % are warned
            // about in CheckForWarnings.
            if (IsHypoxiaAssay(assay))
            {
                if (assay.AssayDataSet.O2DataModifiers.TargetO2 < 1.0)
                {
                    errorMessages.Add("The O2 % is not valid. It must be >= 1 %");
                }
            }
        }

        /// <summary>Checks for warning.</summary>
        private static void CheckForWarnings(XfeAssay assay, List<string> warningMessages, IXFEServiceProxy instrumentController)
        {
            // Adds advisory messages to warningMessages; VerifyAssay treats any warning as a
            // failed check.
            var numberOfWellsInBackgroundGroup = 0;

            var numberOfWells = 0;
            bool backgroundWellMustBeSeeded = false;
            var assayInstrument = ServiceLocator.Current.GetInstance<IAppAndInstrumentLocator>().GetInstrument(assay.Instrument);
            foreach (var wellGroup in assay.Groups)
            {
                if (!wellGroup.IsBackground)
                {
                    continue;
                }

                // The well tallies run inside the loop over background groups: with no background
                // group both stay zero, so the unassigned-wells and seeding warnings cannot fire
                // and the no-background warning does.
                foreach (var well in assay.Plate.Wells)
                {
                    if (well.ParentGroup == null)
                    {
                        numberOfWells += 1;
                    }
                    else if (well.IsBackground)
                    {
                        numberOfWellsInBackgroundGroup += 1;

                        // Flags the two fixed wells checked by ShouldNotBeBackgroundWell when they
                        // are background wells.
                        if (ShouldNotBeBackgroundWell(well, assayInstrument.NumberOfWells))
                        {
                            backgroundWellMustBeSeeded = true;
                        }
                    }
                }
            }

            // The message names the wells for the 96-well layout; the 24-well message follows.
            if (backgroundWellMustBeSeeded && assayInstrument.NumberOfWells == 96)
            {
                warningMessages.Add("Well D5 and E8 must be seeded and cannot be background wells if you are using the Cytation and the Cell Counting and Normalization application.");
            }

            if (backgroundWellMustBeSeeded && assayInstrument.NumberOfWells == 24)
            {
                warningMessages.Add("Well B3 and C4 must be seeded and cannot be background wells if you are using the Cytation and the Cell Counting and Normalization application.");
            }

            // QC-kit assays are exempt, as CreateQCAssay gives them no background group.
            if (numberOfWellsInBackgroundGroup == 0 && assay.AssayType != AssayType.QCKitAssay)
            {
                warningMessages.Add("No background wells are defined.");
            }

            if (numberOfWells > 0)
            {
                warningMessages.Add("Some wells are not assigned to a group.");
            }

            // Duplicate injection strategy name check
            var injectionStrategyNames = 
                from strategy in assay.AssayStrategies.InjectionStrategy.Conditions
                select strategy.ConditionName;
                
            // Distinct uses default string equality, so names differing only in case count as
            // unique.
            if (injectionStrategyNames.Distinct().Count() != injectionStrategyNames.Count())
            {
                warningMessages.Add("All injection strategies must have unique names.");
            }

            // Duplicate pretreatment names check
            var pretreatmentNames =
                from pretreatment in assay.AssayStrategies.PretreatmentStrategy.Conditions
                select pretreatment.ConditionName;

            if (pretreatmentNames.Distinct().Count() != pretreatmentNames.Count())
            {
                warningMessages.Add("All pretreatments must have unique names.");
            }

            // Duplicate media names check
            var mediaNames =
                from mediaInfo in assay.AssayStrategies.RunningMediaStrategy.Conditions
                select mediaInfo.ConditionName;

            if (mediaNames.Distinct().Count() != mediaNames.Count())
            {
                warningMessages.Add("All assay media must have unique names.");
            }

            // Duplicate cell type names check
            var cellLineNames =
                from mediaInfo in assay.AssayStrategies.BioMaterialStrategy.Conditions
                select mediaInfo.ConditionName;

            if (cellLineNames.Distinct().Count() != cellLineNames.Count())
            {
                warningMessages.Add("All cell types must have unique names.");
            }

            // Each calibration with status data is scanned, and one message per analyte reports
            // its count.
            if (assay.AssayDataSet != null && assay.AssayDataSet.AnalyteCalibrationsByAnalyteName != null)
            {

                foreach (var calibration in assay.AssayDataSet.AnalyteCalibrationsByAnalyteName.Values)
                {
                    if (calibration.LedStatusValues != null && calibration.LedStatusValues.Count > 0)
                    {
                        int numWellHasBadStatus = 0;
                        for (int i = 0; i < calibration.LedStatusValues.Count; i++)
                        {
                            // Counts outer entries of LedStatusValues that hold at least one Bad
                            // value.
                            if (calibration.LedStatusValues[i].Any(v => v == CalibrationQuality.Bad))
                                ++numWellHasBadStatus;
                        }

                        if (numWellHasBadStatus > 0)
                            warningMessages.Add(numWellHasBadStatus.ToString() + " wells in the " + calibration.AnalyteName + " Calibration have a bad status");
                    }
                }
            }

            // Only devices with a non-blank notification list are checked for mail configuration.
            if (XfeSettings.IsRunningOnDevice && !string.IsNullOrWhiteSpace(assay.NotificationList))
            {
                if (!SendMail.IsConfigured)
                {
                    warningMessages.Add("This device is not configured for email notification");
                }
            }
            
            int numInjections = 0;
            if (assay.Protocol.Instructions.Count > 0)
            {
                foreach (var commandItem in assay.Protocol.Instructions)
                {
                    if (commandItem is InjectionInstruction)
                    {
                        numInjections++;
                    }
                }
            }
            // Warns when injection conditions are defined but no injection instruction, enabled or
            // not, is in the protocol.
            if (assay.AssayStrategies.InjectionStrategy.Conditions.Count > 0 && numInjections < 1)
            {
                warningMessages.Add("No injection ports were included in the assay protocol.");
            }

            if (IsHypoxiaAssay(assay))
            {
                // Target O2 from 1 % to 3 % inclusive is allowed but warned about; below 1 % is
                // already an error in CheckForErrors.
                if (assay.AssayDataSet.O2DataModifiers.TargetO2 >= 1.0 && assay.AssayDataSet.O2DataModifiers.TargetO2 <= 3.0)
                {
                    warningMessages.Add("It is not recommended to run XF assays at less than 3% oxygen");
                }
            }

            // Check protocol with methodology....
            IInstrumentType instrument = null;
            // Scans the locator's instruments for a matching Id; with no match the timing checks
            // below are skipped.
            foreach (IInstrumentType instrumentType in ServiceLocator.Current.GetInstance<IAppAndInstrumentLocator>().Instruments)
            {
                if (instrumentType.Id == assay.Instrument)
                {
                    instrument = instrumentType;
                    break;
                }
            }

            if (instrument == null)
            {
                return;
            }

            // Recommended minimum mix and measure times and the maximum measure time, all in
            // minutes, come from the instrument type.
            double minMixTimeInMinutes = instrument.RecommendedMinMixTime.TotalMinutes;
            double minMeasureTimeInMinutes = instrument.RecommendedMinMeasureTime.TotalMinutes;
            double maxMeasureTimeInMinutes = instrument.MaxMeasureTime.TotalMinutes;

            IInstructionBase previousInstruction = null;
            bool mixTimeWarningAdded = false;
            bool measureTimeWarningAdded = false;
            bool maxTimeWarningAdded = false;

            foreach (var instruction in assay.Protocol.Instructions)
            {
                // Disabled instructions are skipped and do not become previousInstruction.
                if (instruction.IsEnabled)
                {
                    if (instruction is CalibrationInstruction)
                    {
                        // Non-QC assays whose calibration does not equilibrate get a
                        // recommendation to equilibrate.
                        if (!(((CalibrationInstruction)instruction).EqualibrateAfterCalibrate) && assay.AssayType != AssayType.QCKitAssay)
                            warningMessages.Add("Agilent recommends Equilibrating after the calibration.");

                        if (XfeSettings.IsRunningOnDevice)
                        {
                            var instrumentService = ServiceLocator.Current.GetInstance<IXFEServiceProxy>();
                            var config = ServiceLocator.Current.GetInstance<IConfigurationService>();
                            double targetTemperature = config.Get<double>(ConfigurationSetting.CellTargetTemperature);

                            // Any difference from 37.0, however small, adds the calibration delay
                            // text.
                            if (Math.Abs(targetTemperature - 37.0) > 0)
                            {
                                warningMessages.Add(GetCalibrationDelayText(instrument));
                            }
                        }
                    }

                    // Each of the low and high measure-time warnings is added at most once for the
                    // whole protocol, through its flag.
                    if (instruction is MeasurementInstruction)
                    {
                        if (((MeasurementInstruction)instruction).MeasureTime.TotalMinutes < minMeasureTimeInMinutes)
                        {
                            if (!measureTimeWarningAdded)
                            {
                                warningMessages.Add(
                                    "Data quality may be compromised at measurement times below " + minMeasureTimeInMinutes.ToString("F2") + " minutes.");
                                measureTimeWarningAdded = true;
                            }
                        }

                        if (((MeasurementInstruction)instruction).MeasureTime.TotalMinutes > maxMeasureTimeInMinutes)
                        {
                            if (!maxTimeWarningAdded)
                            {
                                warningMessages.Add(
                                    "Data quality may be compromised at measurement times above " + maxMeasureTimeInMinutes.ToString("F2") + " minutes.");
                                maxTimeWarningAdded = true;
                            }
                        }
                    }

                    if (instruction is MeasurementInstruction)
                    {
                        // With more than one loop, a low mix time is warned about directly, since
                        // later loops get no extra mixing.
                        if (((MeasurementInstruction)instruction).MixTime.TotalMinutes < minMixTimeInMinutes)
                        {
                            if (((MeasurementInstruction)instruction).LoopCount > 1)
                            {
                                if (!mixTimeWarningAdded)
                                {
                                    warningMessages.Add(
                                        "Data quality may be compromised at mix times below " + minMixTimeInMinutes.ToString("F2") + " minutes.");
                                    mixTimeWarningAdded = true;
                                }
                            }
                        }

                        // With one loop, mixing from a preceding custom cycle may make up the
                        // shortfall, so it is added in before deciding.
                        if (((MeasurementInstruction)instruction).MixTime.TotalMinutes < minMixTimeInMinutes)
                        {
                            if (((MeasurementInstruction)instruction).LoopCount == 1)
                            {

                                // The first enabled instruction has nothing before it to add
                                // mixing, so a low single-loop mix time is warned about at once.
                                if (previousInstruction == null && mixTimeWarningAdded == false)
                                {
                                    warningMessages.Add(
                                        "Data quality may be compromised at mix times below " + minMixTimeInMinutes.ToString("F2") + " minutes.");
                                    mixTimeWarningAdded = true;
                                }

                                // For example a 3-minute minimum, a 0-minute mix and a preceding
                                // custom cycle with mix commands of 2 and 1 minutes sum to 3, so
                                // no warning is added.
                                double previousCommandTime = ((MeasurementInstruction)instruction).MixTime.TotalMinutes;

                                // Only mix commands of an immediately preceding custom cycle
                                // count; any other kind of previous instruction adds nothing.
                                if (previousInstruction is CustomCycleInstruction)
                                {
                                    foreach (var command in ((CustomCycleInstruction)previousInstruction).InstrumentCommands)
                                    {
                                        if (command is MixCommand)
                                        {
                                            previousCommandTime += ((MixCommand)command).Duration.TotalMinutes;
                                        }
                                    }
                                }

                                // Warns when the combined mix time is still below the minimum,
                                // unless a mix warning was already added.
                                if (previousCommandTime < minMixTimeInMinutes)
                                {
                                    if (!mixTimeWarningAdded)
                                    {
                                        warningMessages.Add(
                                            "Data quality may be compromised at mix times below " + minMixTimeInMinutes.ToString("F") + " minutes.");
                                        mixTimeWarningAdded = true;
                                    }
                                }
                            }
                        }
                    }

                    if (instruction is InjectionInstruction)
                    {
                        if (((InjectionInstruction)instruction).MeasureTime.TotalMinutes < minMeasureTimeInMinutes)
                        {
                            if (!measureTimeWarningAdded)
                            {
                                warningMessages.Add(
                                    "Data quality may be compromised at measurement times below " + minMeasureTimeInMinutes.ToString("F2") + " minutes.");
                                measureTimeWarningAdded = true;
                            }
                        }

                        if (((InjectionInstruction)instruction).MeasureTime.TotalMinutes > maxMeasureTimeInMinutes)
                        {
                            if (!maxTimeWarningAdded)
                            {
                                warningMessages.Add(
                                    "Data quality may be compromised at measurement times above " + maxMeasureTimeInMinutes.ToString("F2") + " minutes.");
                                maxTimeWarningAdded = true;
                            }
                        }

                        // Mix time checks apply only to injections that measure afterwards,
                        // following the same loop-count rules as measurements.
                        if (((InjectionInstruction)instruction).MeasureAfterInjection)
                        {
                            if (((InjectionInstruction)instruction).MixTime.TotalMinutes < minMixTimeInMinutes)
                            {
                                if (((InjectionInstruction)instruction).LoopCount > 1)
                                {
                                    if (!mixTimeWarningAdded)
                                    {
                                        warningMessages.Add(
                                            "Data quality may be compromised at mix times below " + minMixTimeInMinutes.ToString("F") + " minutes.");
                                        mixTimeWarningAdded = true;
                                    }
                                }
                            }
                        }

                        if (((InjectionInstruction)instruction).MeasureAfterInjection)
                        {
                            if (((InjectionInstruction)instruction).MixTime.TotalMinutes < minMixTimeInMinutes)
                            {
                                if (((InjectionInstruction)instruction).LoopCount == 1)
                                {
                                    if (previousInstruction == null && mixTimeWarningAdded == false)
                                    {
                                        warningMessages.Add(
                                            "Data quality may be compromised at mix times below " + minMixTimeInMinutes.ToString("F") + " minutes.");
                                        mixTimeWarningAdded = true;
                                    }

                                    double previousCommandTime = ((InjectionInstruction)instruction).MixTime.TotalMinutes;

                                    if (previousInstruction is CustomCycleInstruction)
                                    {
                                        foreach (var command in ((CustomCycleInstruction)previousInstruction).InstrumentCommands)
                                        {
                                            if (command is MixCommand)
                                            {
                                                previousCommandTime += ((MixCommand)command).Duration.TotalMinutes;
                                            }
                                        }
                                    }

                                    if (previousCommandTime < minMixTimeInMinutes)
                                    {
                                        if (!mixTimeWarningAdded)
                                        {
                                            warningMessages.Add(
                                                "Data quality may be compromised at mix times below " + minMixTimeInMinutes.ToString("F") + " minutes.");
                                            mixTimeWarningAdded = true;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Set only for enabled instructions, so a disabled custom cycle between two
                    // instructions is passed over.
                    previousInstruction = instruction;
                }
            }
        }

        /// <summary>
        /// Tests zero-based row and column: on a 96-well plate row 3, column 4 and row 4, column 7;
        /// on a 24-well plate row 1, column 2 and row 2, column 3; other plate sizes never match.
        /// </summary>
        private static Boolean ShouldNotBeBackgroundWell(Well well, int numberOfWells)
        {
            if(numberOfWells == 96)
            {
                if (well.RowIndex  == 3 && well.ColumnIndex == 4)
                {
                    return true;
                }

                if (well.RowIndex  == 4 && well.ColumnIndex == 7)
                {
                    return true;
                }

                //Default
                return false;
            }

            if (numberOfWells == 24)
            {
                if (well.RowIndex == 1 && well.ColumnIndex == 2)
                {
                    return true;
                }

                if (well.RowIndex == 2 && well.ColumnIndex == 3)
                {
                    return true;
                }

                //Default
                return false;
            }

            return false;
        }

        #region Get Duration Methods

        /// <summary>
        /// Planned length of one instruction; types not handled below give zero.
        /// </summary>
        public static TimeSpan GetTotalDuration(IInstructionBase instruction)
        {
            TimeSpan result = new TimeSpan();
            try
            {
                if (instruction is InjectionInstruction)
                {
                    var injectInstruction = (InjectionInstruction)instruction;
                    if (injectInstruction.MeasureAfterInjection)
                    {
                        // An injection that does not measure afterwards contributes zero time.
                        var oneLoop = injectInstruction.MeasureTime + injectInstruction.MixTime + injectInstruction.WaitTime;
                        var minNeeded = oneLoop.TotalMinutes * injectInstruction.LoopCount;

                        // For each cycle listed in PauseBeforeCycles, 12 minutes are added when
                        // its matching EquilibrateAfterPauses entry is true; pause entries at or
                        // beyond LoopCount are never reached.
                        for (int i = 0; i < injectInstruction.LoopCount; i++)
                        {
                            if (injectInstruction.PauseBeforeCycles.Contains(i))
                            {
                                int count = 0;
                               
                                foreach (var pauseCycle in injectInstruction.PauseBeforeCycles)
                                {
                                    if (pauseCycle == i)
                                    {
                                        // The flag is read at the position of the first
                                        // PauseBeforeCycles entry equal to the cycle, so the two
                                        // lists must stay in step.
                                        if (injectInstruction.EquilibrateAfterPauses[count])
                                        {
                                            minNeeded += 12;
                                        }

                                        break;
                                    }

                                    ++count;
                                }
                            }
                        }

                        // For example measure 3, mix 3, wait 0 and 3 loops give 18 minutes; a
                        // pause before cycle 2 with equilibration adds 12 for 30 minutes.
                        result = TimeSpan.FromMinutes(minNeeded); 
                    }

                    return result;
                }

                // A calibration counts only its equilibration loops; without equilibration it adds
                // nothing.
                if (instruction is CalibrationInstruction)
                {
                    var calibInstruction = (CalibrationInstruction)instruction;
                    if (calibInstruction.EqualibrateAfterCalibrate)
                    {
                        // For example mix 3, wait 0, measure 0 and 3 loops give 9 minutes.
                        return TimeSpan.FromMinutes((calibInstruction.MixTime + calibInstruction.WaitTime + calibInstruction.MeasureTime).TotalMinutes * calibInstruction.LoopCount);
                    }

                    return result;
                }

                // A MeasurementPeriod is timed like a measuring injection, pauses included, with
                // no measure-after flag to check.
                if (instruction is MeasurementPeriod)
                {
                    var measuP = (MeasurementPeriod)instruction;

                    var oneLoop = measuP.MeasureTime + measuP.MixTime + measuP.WaitTime;
                    var minNeeded = oneLoop.TotalMinutes * measuP.LoopCount;

                    for (int i = 0; i < measuP.LoopCount; i++)
                    {
                        if (measuP.PauseBeforeCycles.Contains(i))
                        {
                            int count = 0;

                            foreach (var pauseCycle in measuP.PauseBeforeCycles)
                            {
                                if (pauseCycle == i)
                                {
                                    if (measuP.EquilibrateAfterPauses[count])
                                    {
                                        minNeeded += 12;
                                    }

                                    break;
                                }

                                ++count;
                            }
                        }
                    }

                    result = TimeSpan.FromMinutes(minNeeded);
                    return result;
                }

                if (instruction is CustomCycleInstruction)
                {
                    var customCycleInstruction = (CustomCycleInstruction)instruction;

                    // A custom cycle's length is the sum of every command's Duration.
                    result = customCycleInstruction.InstrumentCommands.Aggregate(result, (current, cmd) => current.Add(cmd.Duration));
                    return result;
                }
            }
            catch (Exception e)
            {
                // Any exception is handled and the starting zero TimeSpan is returned, since
                // result is assigned only after each computation completes.
                ExceptionHelper.HandleException(e);
            }

            return result;
        }

        public static TimeSpan GetAssayTotalTimeDuration(XfeAssay assay)
        {
            TimeSpan result = new TimeSpan();

            // Sums GetTotalDuration over every instruction in the list, enabled or not.
            result = assay.Protocol.Instructions.Aggregate(result, (current, item) => current + GetTotalDuration(item));

            return result;
        }
        #endregion

        #region Assay Validation

        /// <summary>Verifies the assay.</summary>
        /// <param name="errorMessage">The error message.</param>
        /// <returns>.</returns>
        public static bool ValidateAssay(IAppAndInstrumentLocator appAndInstrumentLocator, IXfeAssay assay, out string errorMessage)
        {
            // Starts empty so callers see a defined message even when the method returns false
            // early.
            errorMessage = "";
            try
            {
                TraceHelper.WriteDebug("VerifyAssay; Validating data with the instrument");

                XfeAssay xfeAssay = assay as XfeAssay;
                if (null == xfeAssay)
                {
                    return false;
                }

                if (null == appAndInstrumentLocator)
                {
                    return false;
                }

                TraceHelper.WriteDebug("VerifyAssay; Calling device Validate Data");
                // The instrument type for the assay's Instrument id does the check and fills
                // errorMessage; exceptions are logged and yield false.
                return appAndInstrumentLocator.GetInstrument(xfeAssay.Instrument).CompleteAssayRun(assay, out errorMessage);
            }
            catch (Exception excpt)
            {
                TraceHelper.WriteError("VerifyAssay; EXCEPTION {0}", excpt.Message);
                ExceptionHelper.HandleException(excpt);
            }

            return false;
        }

        /// <summary>
        /// Verifies the assay for errors and warnings.
        /// </summary>
        /// <param name="instrumentController">Instrument controller/proxy.</param>
        /// <param name="assay">The assay.</param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="warnings">The warnings.</param>
        /// <returns><c>true</c> if the specified assay is valid for execution; otherwise, <c>false</c>.</returns>
        public static bool VerifyAssay(IAppAndInstrumentLocator appAndInstrumentLocator, IXFEServiceProxy instrumentController, IXfeAssay assay, out List<string> errorMessage, out List<string> warnings)
        {
            // Both lists are created before anything else, so callers get non-null lists on every
            // return path.
            errorMessage = new List<string>();
            warnings = new List<string>();
            try
            {
                TraceHelper.WriteDebug("VerifyAssay; Validating data with the instrument");

                XfeAssay xfeAssay = assay as XfeAssay;
                if (null == xfeAssay)
                {
                    return false;
                }

                if (null == appAndInstrumentLocator)
                {
                    return false;
                }

                TraceHelper.WriteDebug("VerifyAssay; Calling device Validate Data");
                // Errors are collected first; warnings are collected even when errors were found.
                CheckForErrors(xfeAssay, errorMessage,  instrumentController);
                CheckForWarnings(xfeAssay, warnings, instrumentController);
            }
            catch (Exception excpt)
            {
                TraceHelper.WriteError("VerifyAssay; EXCEPTION {0}", excpt.Message);
                ExceptionHelper.HandleException(excpt);
                return false;
            }

            // Returns true only when there are neither errors nor warnings, so a warning alone
            // makes the assay fail verification.
            return warnings.Count <= 0 && errorMessage.Count <= 0;
        }

        #endregion

        /// <summary>Validates the data.</summary>
        /// <param name="errorMessage">The error message.</param>
        /// <returns>.</returns>
        public static bool ValidateData(IAppAndInstrumentLocator appAndInstrumentLocator, IXfeAssay assay, out string errorMessage)
        {
            errorMessage = "";
            try
            {
                TraceHelper.WriteDebug("ValidateData; Validating data with the instrument");

                XfeAssay xfeAssay = assay as XfeAssay;
                if(null == xfeAssay)
                {
                    return false;
                }

                if (null == appAndInstrumentLocator)
                {
                    return false;
                }

                TraceHelper.WriteDebug("ValidateData; Calling device Validate Data");
                // The instrument type for the assay's Instrument id validates the data and fills
                // errorMessage.
                return appAndInstrumentLocator.GetInstrument(xfeAssay.Instrument).ValidateData(assay, out errorMessage);
            }
            catch (Exception excpt)
            {
                TraceHelper.WriteError("ValidateData; EXCEPTION {0}", excpt.Message);
                ExceptionHelper.HandleException(excpt);
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Check the calculations and update as necessary; should be called only once per run
        /// </summary>
        /// <param name="appAndInstrumentLocator"></param>
        /// <param name="assay"></param>
        public static void CheckCalculations(IAppAndInstrumentLocator appAndInstrumentLocator, IXfeAssay assay)
        {
            try
            {
                TraceHelper.WriteDebug("CheckCalculations; Checking to see if we need to update the calculations");

                XfeAssay xfeAssay = assay as XfeAssay;
                if (null == xfeAssay)
                {
                    return ;
                }

                // Walks every custom cycle, enabled or not, and sends each calculation command to
                // the instrument type to run against the assay.
                foreach (var instruction in xfeAssay.Protocol.Instructions)
                {
                    var ccInstruction = instruction as CustomCycleInstruction;
                    if (ccInstruction != null)
                    {
                        foreach (var command in ccInstruction.InstrumentCommands)
                        {
                            var calcCommand = command as CalculationCommand;
                            if (calcCommand != null && null != appAndInstrumentLocator)
                            {
                                TraceHelper.WriteDebug("CheckCalculations; Calling device command");
                                bool succeeded = false;
                                // Nothing runs when the locator is null, since the loop tests it
                                // before each call.
                                appAndInstrumentLocator.GetInstrument(xfeAssay.Instrument).RunProtocolCommand(assay, calcCommand, out succeeded);
                            }
                        }
                    }
                }
            }
            catch(Exception excpt)
            {
                TraceHelper.WriteError("CheckCalculations; Exception Caught {0}", excpt.Message);
                ExceptionHelper.HandleException(excpt);
            }
        }

        public static TimeSpan GetT0(XfeAssay assay)
        {
            // Commands are matched by substring, case-sensitive, and the first of each kind in
            // history order is used.
            List<CommandHistory> injections = assay.AssayDataSet.CommandHistory.Where(c => c.CommandName.Contains("Inject")).ToList();
            List<CommandHistory> measurements = assay.AssayDataSet.CommandHistory.Where(c => c.CommandName.Contains("Measure")).ToList();

            // Needs at least one plate tick; the first tick's time stamp is the default T0.
            TimeSpan firstTick = assay.AssayDataSet.PlateTickDataSets[0].TimeStamp;

            if (injections != null && injections.Count > 0)
            {
                CommandHistory inject = injections[0];
                if (measurements != null && measurements.Count > 0)
                {
                    CommandHistory measure = measurements[0];
                    // Only when the first injection ends before the first measurement starts is T0
                    // shifted.
                    if (inject.EndTime < measure.StartTime)
                    {
                        // For example first tick 00:10:00, injection start 00:05:00 and
                        // measurement start 00:08:00 give a 3-minute gap and T0 of 00:07:00.
                        TimeSpan diff = measure.StartTime - inject.StartTime;
                        return firstTick - diff;
                    }
                }
            }

            return assay.AssayDataSet.PlateTickDataSets[0].TimeStamp;
        }

        /// <summary>
        /// Determine if the assay is marked as being a hypoxia reaction
        /// </summary>
        /// <returns>True if the assay is a hypoxia run</returns>
        public static bool IsHypoxiaAssay(XfeAssay  assay)
        {
            // True whenever a group is tagged Hypoxia, even one with no wells, since the lookup
            // then returns an empty list rather than null.
            bool retVal = false;
            var wellGroup = GetWellsForGroupByTag(assay, GroupId.Hypoxia);
            if(wellGroup != null)
            {
                retVal = true;
            }
            return retVal;
        }

        /// <summary>Gets the wells for group by tag.</summary>
        /// <param name="tag">The tag of the group.</param>
        /// <returns>.</returns>
        public static List<Well> GetWellsForGroupByTag(XfeAssay assay, object tag)
        {
            // Unboxes each non-null Tag to int, so a GroupId tag matches its int value; the first
            // matching group's wells are returned by ordinal, or null when no group matches.
            return assay.Groups.Where(group => group.Tag != null && ((int) group.Tag) == ((int) tag)).Select(group => GetWellsForGroup(assay, group.Ordinal)).FirstOrDefault();
        }

        /// <summary>
        /// Returns the wells of the group with ordinal idx that have a Good calibration for the
        /// analyte the calculation type uses, less zero-normalization wells.
        /// </summary>
        public static List<Well> GetWellsForGroupCalculation(XfeAssay assay, CalculationType calculationType, int idx, List<double> normalizationValues = null)
        {
            List<Well> WellsForGroup = new List<Well>();

            AnalyteCalibration ac = null; 
            switch(calculationType)
            {
                case CalculationType.pH:
                case CalculationType.Ecar:
                case CalculationType.Ppr:
                case CalculationType.Per:
                    // Same analyte choice as GetWellsByGroupForCalculation: pH-based types read
                    // "pH", O2 and OCR read "O2".
                    ac = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"];
                    break;
                case CalculationType.O2:
                case CalculationType.Ocr:
                    ac = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"];
                    break;
                case CalculationType.Rotenone:
                    break;
            }


            foreach (Well eachWell in assay.Plate.Wells)
            {
                if ((eachWell.ParentGroup == null) || (eachWell.ParentGroup.Ordinal != idx))
                {
                    continue;
                }

                int RowIdx = eachWell.RowIndex;
                int ColIdx = eachWell.ColumnIndex;

                int wellIdx = (RowIdx * assay.Plate.ColumnCount) + ColIdx;

                // ac is null for a Rotenone calculation type, so no well is included then.
                if (ac != null && ac.LedStatusValues[RowIdx][ColIdx] == CalibrationQuality.Good)         
                {

                    bool IncludeWell = true;
                    // Unlike GetWellsByGroupForCalculation, the zero-normalization exclusion
                    // applies to every group here, ordinal 1 included.
                    if (normalizationValues != null && normalizationValues.Count > 0)
                    {
                        if (normalizationValues[wellIdx] == 0)
                            IncludeWell = false;
                    }

                    if (IncludeWell)
                        WellsForGroup.Add(eachWell);
                }
            }

            return WellsForGroup;
        }

        /// <summary>Determines whether the well at the given index belongs to the hypoxia group.</summary>
        /// <param name="WellIndex">Index of the well.</param>
        /// <returns>true if the well is a hypoxia well, false if not.</returns>
        public static bool IsWellAnHypoxiaWell(XfeAssay assay, int WellIndex)
        {
            bool bRetVal = false;

            // An assay with no hypoxia group gives an empty list, so the result is false.
            foreach (var well in GetWellsForGroupByTag(assay, GroupId.Hypoxia) ?? new List<Well>())
            {
                int Idx = (well.ColumnIndex + (well.RowIndex * assay.Plate.ColumnCount));
                if(Idx == WellIndex)
                {
                    bRetVal = true;
                    break;
                }
            }

            return bRetVal;
        }

        #region Helping Get methods

        /// <summary>Gets the well text.</summary>
        /// <param name="WellIndex">Index of the well.</param>
        /// <returns>string.</returns>
        public static string GetWellText(XfeAssay assay, int WellIndex)
        {
            // Row is the integer quotient and column the remainder; for example index 13 with 12
            // columns is row 1, column 1.
            int RawIdx = WellIndex / assay.Plate.ColumnCount;
            int ColIdx = WellIndex - (RawIdx * assay.Plate.ColumnCount);

            // Row 0 maps to 'A', and columns below 10 get a leading zero, so index 13 becomes
            // "B02" and index 23 "B12".
            return string.Format("{0}{1}{2}",
                Convert.ToChar(65 + RawIdx),
                (ColIdx + 1) < 10 ? "0" : string.Empty,
                ColIdx + 1);
        }

        /// <summary>
        /// Same text as the assay overload, for callers that only know the column count.
        /// </summary>
        public static string GetWellText(int columnCount, int WellIndex)
        {
            int RawIdx = WellIndex / columnCount;
            int ColIdx = WellIndex - (RawIdx * columnCount);

            return string.Format("{0}{1}{2}",
                Convert.ToChar(65 + RawIdx),
                (ColIdx + 1) < 10 ? "0" : string.Empty,
                ColIdx + 1);
        }

        /// <summary>Gets the row index.</summary>
        /// <param name="wellIndex">Index of the well.</param>
        /// <returns>int.</returns>
        public static int RowIndexFromWellIndex(XfeAssay assay, int wellIndex)
        {
            // Integer division by the column count; for example index 27 with 12 columns gives row
            // 2.
            return wellIndex / assay.Plate.ColumnCount;
        }

        /// <summary>Gets the column index.</summary>
        /// <param name="wellIndex">Index of the well.</param>
        /// <returns>int.</returns>
        public static int ColumnIndexFromWellIndex(XfeAssay assay, int wellIndex)
        {
            // The remainder after whole rows; index 27 with 12 columns gives column 3.
            int RawIdx = wellIndex / assay.Plate.ColumnCount;
            return wellIndex - (RawIdx * assay.Plate.ColumnCount);
        }

        /// <summary>Channels.</summary>
        /// <param name="row">The row.</param>
        /// <param name="col">The col.</param>
        /// <param name="colCount">The col count.</param>
        /// <returns>int.</returns>
        public static int Channel(XfeAssay assay, int row, int col, int colCount = 0)
        {
            // A column count of 0 (the default) means the assay plate's own column count.
            if (0 == colCount)
            {
                colCount = assay.Plate.ColumnCount;
            }

            // Row-major channel number; for example row 2, column 3 with 12 columns gives 27.
            return row * colCount + col;
        }

        /// <summary>Gets the group from ordinal.</summary>
        /// <param name="GroupOrdinal">The group ordinal.</param>
        /// <returns>null if not found, otherwise IWellGroup instance</returns>
        public static IWellGroup GetGroupFromOrdinal(XfeAssay assay, int GroupOrdinal)
        {
            // Returns the first group with the ordinal, so a duplicate ordinal hides later groups.
            foreach (var wellGroup in assay.Groups)
            {
                if (wellGroup.Ordinal == GroupOrdinal)
                {
                    return wellGroup;
                }
            }

            return null;
        }
        #endregion

        #region Assay Template Methods

        /// <summary>Adds the hypoxia group.</summary>
        public static void AddHypoxiaGroup(XfeAssay assay)
        {
            // The hypoxia group always takes ordinal 2 and the Hypoxia tag, which IsHypoxiaAssay
            // looks for.
            WellGroup group = new WellGroup
            {
                GroupName = "Hypoxia",
                IsLocked = true,
                Ordinal = 2,
                Tag = GroupId.Hypoxia,
            };

            group.GroupColor[0] = 242;
            group.GroupColor[1] = 157;
            group.GroupColor[2] = 31;

            // Takes the first injection condition, so one must exist first, for example from
            // AddInjectionStrategy(assay); a condition of another type gives null here.
            group.InjectionCondition = assay.AssayStrategies.InjectionStrategy.Conditions[0] as InjectionCondition;
            group.BioMaterialCondition = new BioMaterialCondition
            {
                ConditionName = "Media Type Undefined"
            };
            group.PretreatmentCondition = new PretreatmentCondition
            {
                ConditionName = "Pretreatments Undefined"
            };
            group.RunningMediaCondition = new RunningMediaCondition
            {
                ConditionName = "Media Undefined"
            };

            assay.Groups.Add(group);
        }

        /// <summary>
        /// Called by MEF after imports are set; no work is done.
        /// </summary>
        public void OnImportsSatisfied()
        {
        }

        /// <summary>Adds the medium.</summary>
        /// <param name="NumMedia">The number of media.</param>
        /// <returns>.</returns>
        public static RunningMediaCondition AddMedium(XfeAssay assay, int NumMedia = 1)
        {
            // Each call adds one condition named "Assay Media", so repeated calls make duplicate
            // names that CheckForWarnings reports.
            RunningMediaCondition RunningMedia = new RunningMediaCondition
            {
                ConditionName = "Assay Media",
                IsLocked = false
            };

            // Media are numbered from 1; for example NumMedia 2 gives "Assay Media 1" and "Assay
            // Media 2".
            for (int i = 0; i < NumMedia; i++)
            {
                RunningMedia.RunningMedia.Add(
                    new XFeMedia
                    {
                        MediumName = "Assay Media " + (i + 1),
                    });
            }

            // The media strategy is renamed and unlocked on every call.
            assay.AssayStrategies.RunningMediaStrategy.Name = "Assay Media";
            assay.AssayStrategies.RunningMediaStrategy.IsLocked = false;
            assay.AssayStrategies.RunningMediaStrategy.Conditions.Add(RunningMedia);

            return RunningMedia;
        }

        public static RunningMediaCondition GetMedium(XfeAssay assay, string MediaName)
        {
            // String.Compare here is case-sensitive, and the first condition with the name is
            // returned.
            foreach (RunningMediaCondition mediaCondition in assay.AssayStrategies.RunningMediaStrategy.Conditions)
            {
                if (String.Compare(MediaName, mediaCondition.ConditionName) == 0)
                {
                    return mediaCondition;
                }
            }

            return null;
        }

        public static RunningMediaCondition GetMedium(XfeAssay assay, int index)
        {
            // Only the upper bound is checked; an index at or past the count returns null.
            if (index >= assay.AssayStrategies.RunningMediaStrategy.Conditions.Count())
            {
                return null;
            }

            return (RunningMediaCondition)assay.AssayStrategies.RunningMediaStrategy.Conditions[index];
        }

        /// <summary>Adds the cell line.</summary>
        /// <param name="cellLineName">Name of the cell line.</param>
        /// <param name="source">The source.</param>
        /// <param name="density">The density.</param>
        /// <returns>.</returns>
        public static BioMaterialCondition AddCellLine(XfeAssay assay, string cellLineName, string source, decimal density, string lot = "")
        {
            // The condition name joins the cell line and density with a K; for example density 20
            // gives "... 20K" and seeding values of 20000.
            BioMaterialCondition cellLine = new BioMaterialCondition
            {
                ConditionName = string.Format("{0} {1}K", cellLineName, density),
                IsLocked = false,
                CellLine =
                    {
                        CellLineName = cellLineName,
                        Name = cellLineName,
                        Seeding = density * 1000,
                        Source = source,
                        SeedingDensity = density * 1000,
                        Lot = lot,
                    }
            };
            // The whole biomaterial strategy takes the cell line's name, and is unlocked, on each
            // call.
            assay.AssayStrategies.BioMaterialStrategy.Name = cellLineName;
            assay.AssayStrategies.BioMaterialStrategy.IsLocked = false;
            assay.AssayStrategies.BioMaterialStrategy.Conditions.Add(cellLine);

            return cellLine;
        }

        /// <summary>
        /// Only the upper bound is checked; an index at or past the count returns null.
        /// </summary>
        public static BioMaterialCondition GetCellLine(XfeAssay assay, int index)
        {
            if (index >= assay.AssayStrategies.BioMaterialStrategy.Conditions.Count())
            {
                return null;
            }

            return (BioMaterialCondition)assay.AssayStrategies.BioMaterialStrategy.Conditions[index];
        }


        /// <summary>
        /// Adds a condition for the given injections unless an identical one exists, and returns
        /// whichever condition the assay ends up holding.
        /// </summary>
        public static InjectionCondition AddInjectionStrategy(XfeAssay assay, string name, List<PortInjection> injections)
        {
            // The name numbers from the current count; for example with two conditions the new one
            // is "Injection Strategy 3".
            InjectionCondition injCondition = new InjectionCondition { ConditionName = "Injection Strategy " + (assay.AssayStrategies.InjectionStrategy.Conditions.Count + 1).ToString(), IsLocked = false };
            foreach (PortInjection eachPort in injections)
            {
                injCondition.Injections.Add(eachPort);
            }

            // The strategy is renamed and locked even when no condition is added.
            assay.AssayStrategies.InjectionStrategy.Name = name;
            assay.AssayStrategies.InjectionStrategy.IsLocked = true;

            bool addCondition = true;
            var existing = injCondition;

            // IsInjectionIdentical ignores condition names, so an existing condition with the same
            // injections is reused whatever it is called.
            foreach (var injCond in assay.AssayStrategies.InjectionStrategy.Conditions)
            {
                var cond = injCond as InjectionCondition;
                if (cond != null && IsInjectionIdentical(cond, injCondition))
                {
                    addCondition = false;
                    existing = cond;
                    break;
                }
            }

            if (addCondition)
            {
                assay.AssayStrategies.InjectionStrategy.Conditions.Add(injCondition);
            }

            // Callers should use the returned condition, since the one built above is dropped when
            // a match exists.
            return existing;
        }

        /// <summary>
        /// Determines whether [has injections] [the specified port].
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns><c>true</c> if [has injections] [the specified port]; otherwise, <c>false</c>.</returns>
        public static bool PortHasInjections(XfeAssay assay, PortLocations port)
        {
            // True when any injection condition holds an injection for the port with at least one
            // content entry.
            foreach (var injCond in assay.AssayStrategies.InjectionStrategy.Conditions)
            {
                var cond = injCond as InjectionCondition;

                if (cond != null)
                {
                    foreach (var p in cond.Injections)
                    {
                        if (p.Port.PortLocation == port 
                            && p.PortContents.Count > 0)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Compares two conditions injection by injection and content by content, in list order;
        /// names and lock state are not compared.
        /// </summary>
        private static bool IsInjectionIdentical(InjectionCondition inj1, InjectionCondition inj2)
        {
            bool same = false;
            if (inj1.Injections.Count != inj2.Injections.Count)
            {
                return same;
            }

            // Order matters: the same injections listed in a different order count as different.
            for (int i = 0; i < inj1.Injections.Count; i++)
            {
                if (inj1.Injections[i].Volume != inj2.Injections[i].Volume)
                {
                    return same;
                }

                if (inj1.Injections[i].VolumeUnit != inj2.Injections[i].VolumeUnit)
                {
                    return same;
                }

                if (inj1.Injections[i].Port.PortLocation != inj2.Injections[i].Port.PortLocation)
                {
                    return same;
                }

                if (inj1.Injections[i].Port.PortVolume != inj2.Injections[i].Port.PortVolume)
                {
                    return same;
                }

                if (inj1.Injections[i].PortContents.Count != inj2.Injections[i].PortContents.Count)
                {
                    return same;
                }

                for (int x = 0; x < inj1.Injections[i].PortContents.Count; x++)
                {
                    if (inj1.Injections[i].PortContents[x].PortConcentration != inj2.Injections[i].PortContents[x].PortConcentration)
                    {
                        return same;
                    }

                    if (inj1.Injections[i].PortContents[x].PortConcentrationUnit != inj2.Injections[i].PortContents[x].PortConcentrationUnit)
                    {
                        return same;
                    }

                    if (inj1.Injections[i].PortContents[x].PortLocation != inj2.Injections[i].PortContents[x].PortLocation)
                    {
                        return same;
                    }

                    if (inj1.Injections[i].PortContents[x].ReagentName != inj2.Injections[i].PortContents[x].ReagentName)
                    {
                        return same;
                    }

                    if (inj1.Injections[i].PortContents[x].Solvent != inj2.Injections[i].PortContents[x].Solvent)
                    {
                        return same;
                    }

                    if (inj1.Injections[i].PortContents[x].SolventPercentage != inj2.Injections[i].PortContents[x].SolventPercentage)
                    {
                        return same;
                    }
                }
            }

            return true;
        }

        /// <summary>Adds the injection strategy.</summary>
        /// <returns>.</returns>
        public static InjectionCondition AddInjectionStrategy(XfeAssay assay)
        {
            // Every port gets the same locked content: 100 mM Na2SO3 in XF Calibrant at 100 %
            // solvent.
            int SolventPercentage = 100;
            InjectionCondition injCondition = new InjectionCondition { ConditionName = "Injection Strategy " + (assay.AssayStrategies.InjectionStrategy.Conditions.Count + 1).ToString(), IsLocked = true };

            // One injection per PortLocations value, so the condition covers every port the enum
            // defines.
            foreach (PortLocations eachPort in Enum.GetValues(typeof(PortLocations)))
            {
                PortInjection injectionInformation = new PortInjection(eachPort);
                PortContent portContent = new PortContent
                {
                    PortConcentration = 100,
                    PortConcentrationUnit = "mM",
                    PortLocation = eachPort,
                    ReagentName = "Na2SO3",
                    Solvent = "XF Calibrant",
                    SolventPercentage = SolventPercentage,
                    IsLocked = true,
                };

                injectionInformation.PortContents.Add(portContent);
                injCondition.Injections.Add(injectionInformation);
            }

            // The strategy is named for hypoxia and locked; AddHypoxiaGroup later takes the first
            // condition of this strategy.
            assay.AssayStrategies.InjectionStrategy.Name = "Hypoxia Injection";
            assay.AssayStrategies.InjectionStrategy.IsLocked = true;
            assay.AssayStrategies.InjectionStrategy.Conditions.Add(injCondition);

            return injCondition;
        }

        /// <summary>Adds the group.</summary>
        /// <param name="groupName">Name of the group.</param>
        /// <param name="injectionCondition">The injection condition.</param>
        /// <param name="media">The media.</param>
        /// <param name="pretreatmentCondition">The pretreatment condition.</param>
        /// <param name="cell">The cell.</param>
        /// <param name="wells">The wells.</param>
        public static void AddGroup(
            XfeAssay assay, 
            string groupName, 
            InjectionCondition injectionCondition = null, 
            RunningMediaCondition media = null, 
            PretreatmentCondition pretreatmentCondition = null, 
            BioMaterialCondition cell = null, 
            List<int> wells = null)
        {
            // Ordinals follow the group count, so they run 1..n only if existing ordinals already
            // do.
            WellGroup group = new WellGroup
            {
                GroupName = groupName,
                Ordinal = assay.Groups.Count + 1,
                IsBackground = false,
                IsLocked = false
            };

            List<byte[]> Colors = AssayHelper.GroupColors;
            // The colour index is the group count before adding, so the first group takes entry 0;
            // GroupColors must hold more entries than there are groups, or the index throws.
            int colorIndex = assay.Groups.Count;
            byte[] color = Colors[colorIndex];
            
            group.GroupColor[0] = color [0];
            group.GroupColor[1] = color [1];
            group.GroupColor[2] = color [2];

            // Missing conditions are filled with named placeholders, so every group from this
            // method has all four conditions set.
            group.InjectionCondition = injectionCondition ?? new InjectionCondition { ConditionName = "No Injection" };
            group.BioMaterialCondition = cell ?? new BioMaterialCondition { ConditionName = "No Cells" };
            group.PretreatmentCondition = pretreatmentCondition ?? new PretreatmentCondition { ConditionName = "No Pretreatments" };
            group.RunningMediaCondition = media ?? new RunningMediaCondition { ConditionName = "No Media" };
            
            assay.Groups.Add(group);
            // Well indexes are row-major list indexes; each named well is moved into the new
            // group, replacing its earlier group.
            if (wells != null)
            {
                foreach (var wellIndex in wells)
                {
                    assay.Plate.Wells[wellIndex].ParentGroup = group;
                }
            }
        }
        #endregion

       
        /// <summary>Cleanups the assay.</summary>
        /// <param name="assay">The assay.</param>
        public static void CleanupAssay(XfeAssay assay)
        {
            // Takes a copy before clearing so the instructions can be filtered and re-added.
            var removingCommands = new List<IInstructionBase>(assay.Protocol.Instructions);
            assay.Protocol.Instructions.Clear();

            var instructionPosition = 1;
            // Disabled instructions are dropped and the rest keep their Position order, renumbered
            // 1..n.
            var sortedCommands = removingCommands.Where(instruction => instruction.IsEnabled).OrderBy(i => i.Position);
            foreach (InstructionBase commandItem in sortedCommands)
            {
                commandItem.Position = instructionPosition;
                assay.Protocol.Instructions.Add(commandItem);
                instructionPosition++;
            }

            // Groups are rebuilt the same way: copied, cleared, then re-added in their old list
            // order with fresh ordinals.
            var oldGroups = new List<WellGroup>(assay.Groups);
            assay.Groups.Clear();
            // Ordinals in use by any well, read before renumbering, so the test below sees each
            // group's old ordinal.
            var cleanedGroups =
                assay.Plate.Wells.Where(well => well.ParentGroup != null).Select(well => well.ParentGroup.Ordinal).ToList();
            var groupposition = 1;
            foreach (var group in oldGroups)
            {
                // A group is kept if it is background, holds a well, or has any condition set;
                // groups from AddGroup always have conditions, so they are always kept.
                if (group.IsBackground || cleanedGroups.Contains(group.Ordinal) || group.BioMaterialCondition != null || group.InjectionCondition != null || group.PretreatmentCondition != null || group.RunningMediaCondition != null)
                {
                    // Wells refer to their group object, not its ordinal, so renumbering keeps
                    // their ParentGroup links.
                    group.Ordinal = groupposition;
                    assay.Groups.Add(group);
                    groupposition++;
                }
            }

            // The assay type is reset to InvalidAssay and titration compounds are cleared after
            // cleanup.
            assay.AssayType = AssayType.InvalidAssay;
            if (assay.TitrateCompounds != null)
                assay.TitrateCompounds.Clear(); 
        }

        /// <summary>Gets the group for well.</summary>
        /// <param name="well">The well.</param>
        /// <returns>.</returns>
        public static WellGroup GetGroupForWell(XfeAssay assay, int well)
        {
            // Row-major list index; returns null for an unassigned well.
            return assay.Plate.Wells[well].ParentGroup;
        }

        /// <summary>Orders the group.</summary>
        /// <param name="groupList">The group list.</param>
        /// <returns>.</returns>
        public static List<WellGroup> OrderGroup(List<WellGroup> groupList)
        {
            // Builds the list by ordinal 1, 2, 3, and so on, taking the first group with each
            // ordinal.
            List<WellGroup> orderedList = new List<WellGroup>();
            var idx = 1;
            // Ordinals must run 1..n with no gap; if some ordinal is missing, no pass adds a group
            // and the while loop keeps running.
            while (groupList.Count != orderedList.Count)
            {
                foreach (var grp in groupList)
                {
                    if (grp.Ordinal != idx)
                    {
                        continue;
                    }

                    orderedList.Add(grp);
                    idx++;
                    break;
                }
            }

            return orderedList;
        }

        public static int ParseLabel(XfeAssay assay, string label)
        {
            // A null assay or empty label gives -1 without parsing.
            if (assay == null || string.IsNullOrEmpty(label))
            {
                return -1;
            }

            // should be something like A02 for zero-based index of 1
            string rowText;
            string colText;

            rowText = label.Substring(0, 1);
            colText = label.Substring(1);
            int rowNumber = 0;
            int colNumber;

            var cols = assay.Plate.ColumnCount;

            // Only the upper-case letters A to H are recognized; any other first character leaves
            // rowNumber at 0.
            switch (rowText)
            {
                case "A":
                    rowNumber = 1;
                    break;
                case "B":
                    rowNumber = 2;
                    break;
                case "C":
                    rowNumber = 3;
                    break;
                case "D":
                    rowNumber = 4;
                    break;
                case "E":
                    rowNumber = 5;
                    break;
                case "F":
                    rowNumber = 6;
                    break;
                case "G":
                    rowNumber = 7;
                    break;
                case "H":
                    rowNumber = 8;
                    break;
                default:
                    break;
            }

            // A column part that is not a number leaves colNumber at 0.
            int.TryParse(colText, out colNumber);
            // For example "A02" gives 0 * cols + 2 - 1 = 1; with 12 columns "B01" gives 12, and an
            // unknown row letter such as "Z05" gives -12 + 4 = -8.
            var wellIndex = ((rowNumber - 1) * cols) + colNumber - 1;
            return wellIndex;
        }

        /// <summary>Gets the assembly version.</summary>
        /// <value>The assembly version.</value>
        public static FileVersionInfo VersionInfo
        {
            get
            {
                FileVersionInfo info = null;
                try
                {
                    // The entry assembly is read first so the version is that of the running
                    // application.
                    var assembly = Assembly.GetEntryAssembly();
                    if (assembly == null)
                    {
                        // Falls back to the calling assembly when there is no entry assembly.
                        assembly = Assembly.GetCallingAssembly();
                    }

                    // Any failure is handled and leaves info null, so callers must allow a null
                    // result.
                    info = FileVersionInfo.GetVersionInfo(assembly.Location);
                }
                catch (Exception e)
                {
                    ExceptionHelper.HandleException(e);
                }

                return info;
            }
        }

        /// <summary>Switches the oxygen calculation of an assay to the LEAP method when the plate supports it.</summary>
        /// <returns>0 when the assay uses LEAP, 2 when the instrument does not qualify, 3 when the plate has no LEAP data.</returns>
        public static int ConvertAKOSAssayToLeapAssay(XfeAssay assay)
        {
            // An assay already using LEAP returns 0 without touching its data.
            if (assay.AssayDataSet.O2DataModifiers.O2CalculationMethod == O2CalculationMethod.LEAP)
            {
                return 0;
            }

            string plateType = BarcodeDecoder.GetPlateType(assay.PlateBarcode);
            string serialNumber = assay.InstrumentSerialNumber;

            // A six-character serial must start with "41" or "42"; an eight-character serial must
            // have one of them at index 2; serials of other lengths are not checked.
            if (serialNumber.Length == 6)
            {
                if (serialNumber.IndexOf("41", 0) != 0 && serialNumber.IndexOf("42", 0) != 0)
                {
                    return 2;
                }
            }
            else if (serialNumber.Length == 8 && serialNumber.IndexOf("41", 2) != 2 && serialNumber.IndexOf("42", 2) != 2)
            {
                return 2;
            }

            // LEAP correction data comes from the plate service for the plate type read from the
            // barcode.
            IO2LEAPPlateCorrectionData plateInfo = ServiceLocator.Current.GetInstance<IXfePlateService>().LEAPPlateInfoFromPlateType(plateType);

            // The data counts as empty when every ALams value, CalFactor and DeltaT are all zero.
            int lamCount = plateInfo.ALams.Length;
            bool isEmpty = true;
            for (int i = 0; i < lamCount; i++)
            {
                if (plateInfo.ALams[i] != 0)
                {
                    isEmpty = false;
                }
            }

            if (plateInfo.CalFactor != 0 || plateInfo.DeltaT != 0)
            {
                isEmpty = false;
            }

            if (isEmpty)
            {
                return 3;
            }

            // The plate correction values are copied before the method is switched, so the O2
            // calculation never sees LEAP without its data.
            assay.AssayDataSet.O2DataModifiers.Plate.ALams = plateInfo.ALams;
            assay.AssayDataSet.O2DataModifiers.Plate.CalFactor = plateInfo.CalFactor;
            assay.AssayDataSet.O2DataModifiers.Plate.DeltaT = plateInfo.DeltaT;
            assay.AssayDataSet.O2DataModifiers.Plate.Residues = plateInfo.Residues;
            assay.AssayDataSet.O2DataModifiers.O2CalculationMethod = O2CalculationMethod.LEAP;

            return 0;
        }

        /// <summary>Determines whether the assay was created by an early dose response build.</summary>
        public static bool IsDoseResponseDevBuildAssay(XfeAssay assay)
        {
            if (assay == null)
            {
                return false;
            }

            // Only versions beginning "0.6.0" or "10.0.0" can qualify.
            if (string.IsNullOrEmpty(assay.SWVersion) ||
                (!assay.SWVersion.StartsWith("0.6.0", StringComparison.OrdinalIgnoreCase) && !assay.SWVersion.StartsWith("10.0.0", StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            try
            {
                // Reads the fourth dotted part; for example "10.0.0.5600" gives true and
                // "10.0.0.6000" false.
                if (int.Parse(assay.SWVersion.Split('.')[3]) <= 5605)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                // A version with fewer than four parts, or a non-numeric fourth part, throws here,
                // is logged, and gives false.
                TraceHelper.WriteError("IsDoseResponseDevBuildAssay; While parsing assay SW Version: " + e.Message);
            }

            return false;
        }

        /// <summary>Gets the value of the extra parameter with the given name.</summary>
        /// <returns>The value, or null if there is none.</returns>
        public static double? GetAssayExtraParameterByName(XfeAssay assay, string ParameterName)
        {
            double? value = null;
            // A null assay or empty name gives null; the name is matched exactly.
            if (assay == null || ParameterName.Length == 0)
            {
                return value;
            }

            // The loop does not stop at a match, so with duplicate names the last parameter's
            // value is returned.
            foreach (ExtraParameterInfo parameter in assay.ExtraParameters)
            {
                if (parameter.Name == ParameterName)
                {
                    value = parameter.Value;
                }
            }

            return value;
        }

        /// <summary>Counts the valid rates of the assay.</summary>
        public static int GetNumValidRate(XfeAssay assay)
        {
            int numValidRate = 0;
            // Counts spans flagged ValideRate; IsAssayCancelled and IsCommandCompleted compare
            // this count with expected rates.
            foreach (RateSpan rate in assay.AssayDataSet.RateSpans)
            {
                if (rate.ValideRate)
                {
                    numValidRate++;
                }
            }

            return numValidRate;
        }

        /// <summary>Gets the well index from a well name like A01.</summary>
        public static int GetWellIndexFromWellName(XfeAssay assay, string wellName)
        {
            // Expects a letter followed by a column number, as GetWellText produces.
            string rowText = wellName.Substring(0, 1);
            string colText = wellName.Substring(1, wellName.Length - 1);
            // The character code less 65 gives the row, so 'A' is 0; lower-case letters give other
            // values.
            int rowIndex = Convert.ToInt32(rowText[0]) - 65;
            // Convert.ToInt32 throws on a non-numeric column; for example "C10" with 12 columns
            // gives 2 * 12 + 9 = 33.
            int colIndex = Convert.ToInt32(colText) - 1;

            return rowIndex * assay.Plate.ColumnCount + colIndex;
        }

        /// <summary>
        /// True when any concentration of any titration compound has a DisplayName equal to the
        /// group name.
        /// </summary>
        public static bool IsGroupUsedByTitration(XfeAssay Assay, string groupName)
        {
            var compounds = Assay.TitrateCompounds;
            if (Assay.TitrateCompounds != null)
            {
                foreach (TitrateCompound compound in compounds)
                {
                    foreach (CompoundConcentration concentration in compound.TitrateConcentrations)
                    {
                        if (groupName == concentration.DisplayName)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Exact, case-sensitive name match.
        /// </summary>
        public static bool GroupExist(XfeAssay Assay, string groupName)
        {
            foreach (WellGroup group in Assay.Groups)
            {
                if (group.GroupName == groupName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares lower-cased names, so "Drug A" and "drug a" match.
        /// </summary>
        public static bool GroupExist_IC(XfeAssay Assay, string groupName)
        {
            foreach (WellGroup group in Assay.Groups)
            {
                if (group.GroupName.ToLower() == groupName.ToLower())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Refreshes the titration compounds from the groups of the assay.</summary>
        public static void ReadTitrationData(XfeAssay Assay)
        {
            try
            {
                // Rebuilds each compound's derived data: group list, names, concentrations,
                // highest dose and summary text.
                var compounds = Assay.TitrateCompounds;
                foreach (TitrateCompound compound in compounds)
                {
                    double highestConcentration = 0;
                    // Derived fields are reset first so stale groups or names from an earlier call
                    // do not survive.
                    compound.AllGroups.Clear();
                    compound.AllConcentrationsText = "";
                    compound.AllGroupNames.Clear();
                    compound.HighConcConditionName = "";

                    // A working copy of the concentrations lets entries be removed while the
                    // original list is being walked.
                    var validConcentrations = new ObservableCollection<CompoundConcentration>();
                    Microsoft.Practices.Prism.CollectionExtensions.AddRange(validConcentrations, compound.TitrateConcentrations);

                    foreach (CompoundConcentration concentration in compound.TitrateConcentrations)
                    {
                        // Zero concentrations are dropped only when the compound has more than
                        // one; a lone zero entry is kept.
                        if (compound.TitrateConcentrations.Count > 1 && concentration.Concentration == 0)
                        {
                            validConcentrations.Remove(concentration);
                            continue;
                        }

                        // Concentrations in units other than "M" and those in "M" each get their
                        // own fix-up method, which returns the older group name used for the
                        // lookup below.
                        string oldName = concentration.ConcentrationUnit != "M"
                                             ? concentration.FixConcentrationInfo()
                                             : concentration.FixConcentrationMismatch();
                        string bigEName = concentration.GetBigEDisplayName();

                        // A concentration whose group is found under neither its old name nor its
                        // display name (case-insensitive) is dropped.
                        if (!GroupExist_IC(Assay, oldName) && !GroupExist_IC(Assay, concentration.DisplayName))
                        {
                            validConcentrations.Remove(concentration);
                        }
                        else
                        {
                            // Otherwise the matching group is renamed to the concentration's
                            // display name.
                            RenameTitrationGroup(Assay, oldName, bigEName, concentration.DisplayName);
                        }
                    }

                    // The compound's list is replaced only when something was dropped, so
                    // unchanged lists keep their contents.
                    if (validConcentrations.Count != compound.TitrateConcentrations.Count)
                    {
                        compound.TitrateConcentrations.Clear();
                        Microsoft.Practices.Prism.CollectionExtensions.AddRange(compound.TitrateConcentrations, validConcentrations);
                    }

                    validConcentrations.Clear();

                    string highestConditionName = "";
                    compound.AllConcentrations.Clear();
                    // After the fix-ups every compound is treated as being in molar units.
                    compound.ConcentrationUnit = "M";
                    foreach (CompoundConcentration concentration in compound.TitrateConcentrations)
                    {
                        compound.AllGroupNames.Add(concentration.DisplayName);
                        compound.AllConcentrations.Add(concentration.Concentration);
                        // Starting from 0, only positive concentrations set a highest name; for
                        // example 0.5 and 2 give 2 with that entry's display name.
                        if (concentration.Concentration > highestConcentration)
                        {
                            highestConcentration = concentration.Concentration;
                            highestConditionName = concentration.DisplayName;
                        }
                    }

                    compound.HighestConcentration = highestConcentration;
                    compound.HighConcConditionName = highestConditionName;

                    // The summary starts with the compound name and a heading, then adds one
                    // indented line per concentration with its unit.
                    compound.AllConcentrationsText = compound.CompoundName + Environment.NewLine + "All Concentrations:" + Environment.NewLine;
                    foreach (double? concentration in compound.AllConcentrations)
                    {
                        compound.AllConcentrationsText = compound.AllConcentrationsText + Environment.NewLine + "   " + concentration.Value.ToString() + " " + compound.ConcentrationUnit;
                    }

                    foreach (WellGroup group in Assay.Groups)
                    {
                        // Only a group named exactly "Background" is skipped here.
                        if (group.GroupName == "Background")
                        {
                            continue;
                        }

                        foreach (string groupName in compound.AllGroupNames)
                        {
                            // Names are compared after NormalizeGroupName, so spacing, hyphens,
                            // braces and brackets do not matter.
                            if (NormalizeGroupName(groupName) == NormalizeGroupName(group.GroupName))
                            {
                                compound.AllGroups.Add(group);
                                break;
                            }
                        }
                    }

                    // A single-concentration compound with no control flag set copies the control
                    // flags from the only group with that exact name.
                    if (compound.AllConcentrations.Count == 1 && !compound.IsNegativeControl && !compound.IsPositiveControl && !compound.IsVehicleControl && !compound.IsRotenoneControl)
                    {
                        string groupName = compound.TitrateConcentrations[0].DisplayName;
                        List<WellGroup> groups = Assay.Groups.Where(g => g.GroupName == groupName).ToList();
                        if (groups.Count == 1)
                        {
                            compound.IsNegativeControl = groups[0].IsNegativeControl;
                            compound.IsPositiveControl = groups[0].IsPositiveControl;
                            compound.IsRotenoneControl = groups[0].IsRotenoneControl;
                            compound.IsVehicleControl = groups[0].IsVehicleControl;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        private static void RenameTitrationGroup(XfeAssay assay, string oldName, string bigEName, string displayName)
        {
            // The first group named either the old name or the big-E name is renamed.
            List<WellGroup> groups = assay.Groups.Where(gr => gr.GroupName == oldName || gr.GroupName == bigEName).ToList();
            // Nothing changes when no group matches or the first one already has the display name.
            if (groups.Count == 0 || groups[0].GroupName == displayName)
            {
                return;
            }

            WellGroup group = groups[0];
            group.GroupName = displayName;

            // A group injection condition carrying the old name is renamed and locked, along with
            // the strategy's first condition of that name.
            if (group.InjectionCondition != null && group.InjectionCondition.ConditionName == oldName)
            {
                group.InjectionCondition.ConditionName = displayName;
                group.InjectionCondition.IsLocked = true;
                assay.AssayStrategies.InjectionStrategy.Conditions.First(pre => pre.ConditionName == oldName).IsLocked = true;
                assay.AssayStrategies.InjectionStrategy.Conditions.First(pre => pre.ConditionName == oldName).ConditionName = displayName;
            }

            // The same is done for a pretreatment condition carrying the old name.
            if (group.PretreatmentCondition != null && group.PretreatmentCondition.ConditionName == oldName)
            {
                group.PretreatmentCondition.ConditionName = displayName;
                group.PretreatmentCondition.IsLocked = true;
                assay.AssayStrategies.PretreatmentStrategy.Conditions.First(pre => pre.ConditionName == oldName).IsLocked = true;
                assay.AssayStrategies.PretreatmentStrategy.Conditions.First(pre => pre.ConditionName == oldName).ConditionName = displayName;
            }
        }

        private static string NormalizeGroupName(string name)
        {
            // Lower-cases and strips hyphens, spaces, braces and round brackets; for example
            // "Drug-A (10)" becomes "druga10".
            return name.ToLower()
                .Replace("-", string.Empty)
                .Replace(" ", string.Empty)
                .Replace("{", string.Empty)
                .Replace("}", string.Empty)
                .Replace("(", string.Empty)
                .Replace(")", string.Empty);
        }

        /// <summary>Gets the highest concentration of all titration compounds.</summary>
        public static double GetTitrationHighestDose(XfeAssay Assay)
        {
            try
            {
                double highestDose = 0;
                // Also clears each compound's HighConcConditionName as it goes, so callers lose
                // those names after this call.
                foreach (TitrateCompound compound in Assay.TitrateCompounds)
                {
                    compound.HighConcConditionName = "";
                    // A null HighestConcentration compares false and is skipped; the result is the
                    // largest value above 0, or 0.
                    if (compound.HighestConcentration > highestDose)
                    {
                        highestDose = compound.HighestConcentration.Value;
                    }
                }

                return highestDose;
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
                return 0;
            }
        }

        public static void LockGroup(XfeAssay Assay, string groupName, bool lockStatus)
        {
            try
            {
                // Every group with the exact name is set, so duplicates are all locked or unlocked
                // together.
                foreach (WellGroup group in Assay.Groups.Where(group => group.GroupName == groupName))
                {
                    group.IsLocked = lockStatus;
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }
    }
}
