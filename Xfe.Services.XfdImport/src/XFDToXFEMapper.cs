/*
 * Converts a desktop .xfd experiment configuration into an XfeAssay. It copies the descriptive
 * fields, builds a plate and a four-port cartridge of the requested size, and turns each
 * non-background .xfd well group into a WellGroup with biomaterial, running-media and injection
 * conditions. It then rewrites the .xfd protocol command array as calibration, measurement,
 * injection and custom-cycle instructions. MapXfdAssayToXfeAssay drives all of it, and the
 * condition helpers create the shared strategy conditions on their first call; later calls reuse
 * those conditions by .xfd index. Protocol translation walks the command array with a cursor
 * passed by ref into the Get* helpers and IsValidMeasureLoop; these advance it past what they
 * consume, and the pattern matchers leave it unchanged when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Protocol.Commands;

namespace Xfe.Services.XfdImport
{
    /// <summary>
    /// This class contains the functions needed to import a .xfd file from the
    /// desktop software.
    /// </summary>
    public class XFDToXFEMapper
    {
        /// <summary>
        /// Selects the slot of m_vMediaInfo and m_vMediaLayout that every media helper reads, and
        /// it is also the value handed to AssayHelper.AddMedium. Changing it changes which .xfd
        /// media list becomes the running-media conditions and background buffer capacity.
        /// </summary>
        private const int RunningMediaIndex = 1;

        /// <summary>
        /// This function applies the contents of the .xfd file to an assay loaded in the software.
        /// </summary>
        /// <param name="theAssay">The .xfd assay to import.</param>
        /// <param name="rows">The number of rows required for the plate.</param>
        /// <param name="columns">The number of columns required for the plate.</param>
        /// <param name="backgroundWells">A list of the well indexes that should be marked as background wells.</param>
        /// <returns>An assay describing the contents of the .xfd file.</returns>
        public MIRONO.Infrastructure.Interfaces.IXfeAssay MapXfdAssayToXfeAssay(XFDExperimentConfiguration theAssay, int rows, int columns, List<int> backgroundWells)
        {
            // Descriptive fields are copied one to one from the .xfd description and plating info.
            // The default buffer capacity comes from the rate-calculation info, not from any
            // medium.
            XfeAssay myXFEAssay = new XfeAssay()
            {
                Name = theAssay.m_ExpDescription.m_szAssayName,
                Notes = theAssay.m_ExpDescription.m_szNotes,
                LastRunBy = theAssay.m_ExpDescription.m_szLabTech,
                PrincipalInvestigator = theAssay.m_ExpDescription.m_szPrincipalInvestigator,
                PlatedBy = theAssay.m_PlatingInfo.m_piTech,
                ProjectNumber = theAssay.m_ExpDescription.m_szProjectNumber,
                ProjectName = theAssay.m_ExpDescription.m_szProjectName,
                DefaultBufferCapacity = theAssay.m_PPRRateCalculationInfo.RateBufferCapacity
            };

            // The plating time is an OLE Automation date, counted in days as a double. A value of
            // zero or less is treated as "not set", and PlatedOn then keeps whatever default the
            // new XfeAssay gives it.
            if (theAssay.m_PlatingInfo.m_platingDateTime > 0)
            {
                // DateTime.FromOADate turns the day count into a DateTime; for example, 1.5 is
                // noon on 31 December 1899.
                myXFEAssay.PlatedOn = DateTime.FromOADate(theAssay.m_PlatingInfo.m_platingDateTime);
            }

            // setup the plate grid
            myXFEAssay.Plate.RowCount = rows;
            // RowCount and ColumnCount are set before the wells are added, so the grid size and
            // the well list agree.
            myXFEAssay.Plate.ColumnCount = columns;

            // Wells are appended in row-major order, so a well's list index is row * columns +
            // column; on an 8 x 12 plate, row 1, column 2 is index 14. Later code indexes
            // Plate.Wells directly with .xfd well numbers and background-well numbers, so those
            // numbers are read with this same row-major layout and must be below rows * columns.
            for (int idxRow = 0; idxRow < rows; idxRow++)
                for (int idxCol = 0; idxCol < columns; idxCol++)
                    myXFEAssay.Plate.Wells.Add(new Well() { ColumnIndex = idxCol, RowIndex = idxRow });

            // setup the assay cartridge grid
            myXFEAssay.Cartridge.RowCount = rows;
            // The cartridge grid mirrors the plate grid, so each well has a matching cartridge
            // position.
            myXFEAssay.Cartridge.ColumnCount = columns;
            // The cartridge is given two analytes and four injection ports, A to D, added in that
            // order. The injection command translation below and the per-port drug lookups use the
            // same four locations.
            myXFEAssay.Cartridge.NumAnalytes = 2;
            myXFEAssay.Cartridge.Ports.Add(new PortInfo() { PortLocation = PortLocations.A });
            myXFEAssay.Cartridge.Ports.Add(new PortInfo() { PortLocation = PortLocations.B });
            myXFEAssay.Cartridge.Ports.Add(new PortInfo() { PortLocation = PortLocations.C });
            myXFEAssay.Cartridge.Ports.Add(new PortInfo() { PortLocation = PortLocations.D });

            // Background wells are marked before the group loop. The loop tests the first well of
            // each .xfd group against the same list to decide whether the group becomes a
            // WellGroup or only supplies background buffer capacity.
            AssayHelper.SetBackgroundWells(myXFEAssay, backgroundWells);

            // Ordinals of imported groups start at 2 and rise by one for each group actually
            // added, so skipped or background groups leave no gaps.
            int idxGroup = 2;

            // add well groups to the assay
            for (int idxXFDGrp = 0; idxXFDGrp < theAssay.m_vvWellGroupInfo.Count(); idxXFDGrp++)
            {
                // A group with a null or empty well list is ignored entirely: it gets no
                // WellGroup, no background handling and no ordinal.
                if (theAssay.m_vvWellGroupInfo[idxXFDGrp].m_wgiWells != null && theAssay.m_vvWellGroupInfo[idxXFDGrp].m_wgiWells.Count() > 0)
                {
                    // Only the group's first well is checked. A group is treated as the background
                    // group when that one well is in backgroundWells, even if its other wells are
                    // not.
                    if (!backgroundWells.Contains((int)theAssay.m_vvWellGroupInfo[idxXFDGrp].m_wgiWells[0]))
                    {
                        // IsLocked is false, so the imported group can be edited after import.
                        WellGroup myXFEWellGrp = new WellGroup()
                        {
                            Ordinal = idxGroup,
                            GroupName = theAssay.m_vvWellGroupInfo[idxXFDGrp].m_wgiLabel,
                            IsLocked = false
                        };
                        // Color.FromArgb(int) reads the stored value as 0xAARRGGBB. GroupColor is
                        // then filled in blue, green, red order; for example, 0x00FF8000 gives
                        // R=255, G=128, B=0 and stores {0, 128, 255}.
                        System.Drawing.Color myGroupColor = System.Drawing.Color.FromArgb((int)theAssay.m_vvWellGroupInfo[idxXFDGrp].m_wgiColor);
                        myXFEWellGrp.GroupColor[0] = myGroupColor.B;
                        myXFEWellGrp.GroupColor[1] = myGroupColor.G;
                        myXFEWellGrp.GroupColor[2] = myGroupColor.R;

                        // The three condition helpers run in this order for each group. The first
                        // group that reaches them creates the assay-wide biomaterial and
                        // running-media conditions, because those helpers fill the strategy only
                        // while it has no conditions. Later groups just pick existing conditions
                        // by .xfd index.
                        AddBiomaterialConditionsFromXFD(myXFEAssay, myXFEWellGrp, theAssay, idxXFDGrp);
                        AddMediaConditionsFromXFD(myXFEAssay, myXFEWellGrp, theAssay, idxXFDGrp);
                        AddInjectionConditionsFromXFD(myXFEAssay, myXFEWellGrp, theAssay, idxXFDGrp);

                        // The group joins the assay before its wells are pointed at it, so every
                        // well's ParentGroup is a group held in Groups.
                        myXFEAssay.Groups.Add(myXFEWellGrp);

                        // Every well listed for the group is assigned, not only the first one that
                        // was checked against the background list.
                        for (int idxWell = 0; idxWell < theAssay.m_vvWellGroupInfo[idxXFDGrp].m_wgiWells.Count(); idxWell++)
                        {
                            // The .xfd well number is cast to int and used directly as the
                            // Plate.Wells index, so it must lie within rows * columns of the grid
                            // built above. If a well appears in several groups, the last group
                            // processed wins.
                            myXFEAssay.Plate.Wells[(int)theAssay.m_vvWellGroupInfo[idxXFDGrp].m_wgiWells[idxWell]].ParentGroup = myXFEWellGrp;
                        }
                        // Advanced only here, so ordinals count only the groups that were added.
                        idxGroup++;
                    }
                    else
                    {
                        // The background group produces no WellGroup. Its running media instead
                        // sets the buffer capacity of every background well, and that step may
                        // also create the running-media conditions if no earlier group did.
                        SetBackgroundBufferCapacity(myXFEAssay, backgroundWells, theAssay, idxXFDGrp);
                    }
                }
            }

            // This is the configuration's own array, not a copy. The PC_LoopEnd branch below
            // decrements pcTime of loop-start entries inside it, so running the mapping changes
            // the loop counts stored in theAssay.
            ProtocolCommand[] myXFDProtocol = theAssay.m_vvProtocolCommands;
            InstrumentProtocol myXFEProtocol = myXFEAssay.Protocol;

            ((ICollection<InstructionBase>)myXFEProtocol.Instructions).Clear();

            // idxXFD is the read cursor into the .xfd command array. The Get* helpers and
            // IsValidMeasureLoop move it by ref past the commands they consume.
            int idxXFD = 0;
            // idxXFE is the 1-based Position given to the next instruction added. It is
            // incremented here each time an instruction is added; the helpers only read it.
            int idxXFE = 1;
            // Counters used only to build the "Measurement n" and "Injection n" instruction names.
            // The measurement helpers increment measurementID themselves.
            int measurementID = 1;
            int injectionID = 1;

            // import the protocol commands
            while (idxXFD < myXFDProtocol.Count())
            {
                // Empty command slots are skipped.
                if (myXFDProtocol[idxXFD].pcID == ProtocolCommandID.PC_None)
                {
                    idxXFD++;
                }
                else if (myXFDProtocol[idxXFD].pcID == ProtocolCommandID.PC_Calibrate)
                {
                    // A calibration instruction always uses these fixed settings: three loops with
                    // two-minute mix and wait, and a plate load afterwards. None of them are read
                    // from the .xfd command.
                    CalibrationInstruction calInstx = new CalibrationInstruction()
                    {
                        Position = idxXFE,
                        EqualibrateAfterCalibrate = false,
                        LoopCount = 3,
                        MixTime = TimeSpan.FromMinutes(2),
                        WaitTime = TimeSpan.FromMinutes(2),
                        LoadPlateAfterCalibration = true,
                    };
                    myXFEProtocol.Instructions.Add(calInstx);
                    idxXFE++;

                    idxXFD++;

                    // if next command is load plate, skip it
                    if (idxXFD < myXFDProtocol.Count() && myXFDProtocol[idxXFD].pcID == ProtocolCommandID.PC_LoadPlate)
                        idxXFD++;

                    // An equilibrate directly after the calibration, or after the absorbed load
                    // plate, is folded into the calibration as a flag. For example, [Calibrate,
                    // LoadPlate, Equilibrate, Mix] yields one CalibrationInstruction with
                    // EqualibrateAfterCalibrate true and leaves idxXFD at 3, pointing at the Mix.
                    if (idxXFD < myXFDProtocol.Count() && myXFDProtocol[idxXFD].pcID == ProtocolCommandID.PC_Equilibrate)
                    {
                        calInstx.EqualibrateAfterCalibrate = true;
                        idxXFD++;
                    }
                }
                else if (myXFDProtocol[idxXFD].pcID == ProtocolCommandID.PC_Equilibrate)
                {
                    // An equilibrate anywhere else is dropped and produces no instruction.
                    idxXFD++;
                }
                else if (myXFDProtocol[idxXFD].pcID == ProtocolCommandID.PC_Mix)
                {
                    // First tries Mix-Wait-Measure and then Mix-Measure. On a match the helper has
                    // advanced idxXFD past those commands and named the measurement.
                    MeasurementInstruction myMeasInstx = GetMeasurementInstructionFromMix(ref idxXFD, myXFDProtocol, ref idxXFE, ref measurementID);
                    if (myMeasInstx != null)
                    {
                        myXFEProtocol.Instructions.Add(myMeasInstx);
                        idxXFE++;
                    }
                    else
                    {
                        // No pattern matched, and the helper left idxXFD on this Mix. The custom
                        // cycle then gathers the run of consecutive Mix and TimeDelay commands
                        // starting here, and always consumes at least this Mix, so the outer loop
                        // keeps moving.
                        CustomCycleInstruction myCustomInstx = GetCustomCycleInstruction(ref idxXFD, myXFDProtocol, ref idxXFE);
                        myXFEProtocol.Instructions.Add(myCustomInstx);
                        idxXFE++;
                    }

                }
                else if (myXFDProtocol[idxXFD].pcID == ProtocolCommandID.PC_TimeDelay)
                {
                    // Same scheme as the Mix branch: a TimeDelay immediately followed by a Measure
                    // becomes one measurement. Otherwise the run of Mix and TimeDelay commands
                    // starting here becomes a custom cycle.
                    MeasurementInstruction myMeasInstx = GetMeasurementInstructionFromWait(ref idxXFD, myXFDProtocol, ref idxXFE, ref measurementID);
                    if (myMeasInstx != null)
                    {
                        myXFEProtocol.Instructions.Add(myMeasInstx);
                        idxXFE++;
                    }
                    else
                    {
                        CustomCycleInstruction myCustomInstx = GetCustomCycleInstruction(ref idxXFD, myXFDProtocol, ref idxXFE);
                        myXFEProtocol.Instructions.Add(myCustomInstx);
                        idxXFE++;
                    }
                }
                else if (myXFDProtocol[idxXFD].pcID == ProtocolCommandID.PC_Measure)
                {
                    // A lone measure becomes a single-loop measurement with zero mix and zero wait
                    // time, and idxXFD moves past it.
                    MeasurementInstruction myMeasInstx = GetMeasurementInstructionFromMeas(ref idxXFD, myXFDProtocol, ref idxXFE, ref measurementID);
                    if (myMeasInstx != null)
                    {
                        myXFEProtocol.Instructions.Add(myMeasInstx);
                        idxXFE++;
                    }
                }
                else if (myXFDProtocol[idxXFD].pcID == ProtocolCommandID.PC_LoopStart)
                {
                    // A loop is collapsed into one MeasurementInstruction only when its body is
                    // one of the four shapes IsValidMeasureLoop accepts. The LoopStart command is
                    // captured first because the check moves idxXFD past the whole loop.
                    TimeSpan MixDuration = TimeSpan.FromMinutes(0);
                    TimeSpan WaitDuration = TimeSpan.FromMinutes(0);
                    TimeSpan MeasDuration = TimeSpan.FromMinutes(0);
                    ProtocolCommand myTempCommand = myXFDProtocol[idxXFD];
                    if (IsValidMeasureLoop(ref idxXFD, myXFDProtocol, ref MixDuration, ref WaitDuration, ref MeasDuration))
                    {
                        MeasurementInstruction myMeasInstx = new MeasurementInstruction()
                        {
                            LoopCount = (int)myTempCommand.pcTime,
                            MixTime = MixDuration,
                            WaitTime = WaitDuration,
                            MeasureTime = MeasDuration,
                            Position = idxXFE,
                            InstructionName = "Measurement " + measurementID.ToString()
                        };
                        myXFEProtocol.Instructions.Add(myMeasInstx);
                        idxXFE++;
                        measurementID++;
                    }
                    else
                    {
                        // do nothing
                        idxXFD++;
                    }
                }
                else if (myXFDProtocol[idxXFD].pcID == ProtocolCommandID.PC_LoopEnd)
                {
                    // A loop end refers back to its LoopStart through pcSpeed, which holds the
                    // LoopStart's array index. The LoopStart's pcTime holds the iterations still
                    // to run.
                    ProtocolCommand myTempCommand = myXFDProtocol[idxXFD];
                    long loopStart = (long)myTempCommand.pcSpeed;

                    // A loop end whose start index is outside the array, or whose remaining count
                    // is 1 or less, is simply passed over.
                    if (loopStart < 0 || loopStart >= myXFDProtocol.Length ||
                        myXFDProtocol[(int)loopStart].pcTime <= 1)
                    {
                        idxXFD++;
                    }
                    else
                    {
                        // One iteration is used up and the body is replayed from just after the
                        // LoopStart. For example, LoopStart at index 5 with pcTime 3: the first
                        // end visit sets it to 2 and jumps to 6, the second sets it to 1 and
                        // jumps, and the third passes on, so the body is translated three times.
                        myXFDProtocol[(int)loopStart].pcTime--;
                        idxXFD = (int)loopStart + 1;
                    }
                }
                else if (myXFDProtocol[idxXFD].pcID == ProtocolCommandID.PC_Inject)
                {
                    // An injection command stores its port number in pcSpeed, with 0 to 3 meaning
                    // A to D.
                    ProtocolCommand myTempCommand = myXFDProtocol[idxXFD];

                    InjectionInstruction instruction = new InjectionInstruction();

                    // Takes the next Position now. A measurement folded into this injection below
                    // does not get its own Position.
                    instruction.Position = idxXFE;

                    InjectionInstruction myInjectioninstx = instruction;
                    myInjectioninstx.MeasureAfterInjection = false;

                    // The port number is truncated to int before the switch.
                    int x = (int)myTempCommand.pcSpeed;
                    var port = new PortInfo();
                    switch (x)
                    {
                        case 0:
                            port.PortLocation = PortLocations.A;
                            break;
                        case 1:
                            port.PortLocation = PortLocations.B;
                            break;
                        case 2:
                            port.PortLocation = PortLocations.C;
                            break;
                        case 3:
                            port.PortLocation = PortLocations.D;
                            break;
                        default:
                            // Any other port number stops the whole mapping with
                            // NotImplementedException, so no partially built assay is returned.
                            throw new NotImplementedException("Unknown Port " + x.ToString());
                    }
                    // The injection records only its port location.
                    myInjectioninstx.AssociatedPorts.Add(port.PortLocation);
                    myInjectioninstx.InstructionName = "Injection " + injectionID.ToString();
                    // Injection names are numbered in the order injections appear in the .xfd
                    // array, starting at "Injection 1".
                    injectionID++;

                    // The instruction is added before the commands after it are examined. The
                    // measure-after settings chosen below are written to myInjectioninstx once it
                    // is already in the list.
                    myXFEProtocol.Instructions.Add(myInjectioninstx);
                    idxXFE++;
                    idxXFD++;

                    myInjectioninstx.MeasureAfterInjection = false;


                    // A measurement that directly follows an injection is folded into the
                    // injection as its measure-after step, not added as its own instruction. Only
                    // a loop, mix, wait or measure command is considered, and anything else is
                    // left for the next pass of the outer loop.
                    if (idxXFD < myXFDProtocol.Count())
                    {
                        // For a recognised measure loop, the LoopStart's pcTime becomes the
                        // injection's LoopCount, and idxXFD moves past the loop end. Unlike the
                        // standalone loop branch, this path does not advance measurementID.
                        if (myXFDProtocol[idxXFD].pcID == ProtocolCommandID.PC_LoopStart)
                        {
                            TimeSpan MixDuration = TimeSpan.FromMinutes(0);
                            TimeSpan WaitDuration = TimeSpan.FromMinutes(0);
                            TimeSpan MeasDuration = TimeSpan.FromMinutes(0);
                            ProtocolCommand myTempLoopCommand = myXFDProtocol[idxXFD];
                            if (IsValidMeasureLoop(ref idxXFD, myXFDProtocol, ref MixDuration, ref WaitDuration, ref MeasDuration))
                            {
                                myInjectioninstx.MeasureAfterInjection = true;
                                myInjectioninstx.LoopCount = (int)myTempLoopCommand.pcTime;
                                myInjectioninstx.MixTime = MixDuration;
                                myInjectioninstx.WaitTime = WaitDuration;
                                myInjectioninstx.MeasureTime = MeasDuration;
                            }
                            else
                            {
                                // do nothing
                                idxXFD++;
                            }
                        }
                        else if (myXFDProtocol[idxXFD].pcID == ProtocolCommandID.PC_Mix)
                        {
                            // The helper builds a throwaway MeasurementInstruction only to read
                            // its times. It still advances idxXFD and measurementID, so later
                            // standalone measurements are numbered as if this one had been added.
                            // On null, idxXFD is unchanged and the outer loop handles the Mix
                            // normally.
                            MeasurementInstruction myTempMixCommand = GetMeasurementInstructionFromMix(ref idxXFD, myXFDProtocol, ref idxXFE, ref measurementID);
                            if (myTempMixCommand != null)
                            {
                                myInjectioninstx.MeasureAfterInjection = true;
                                myInjectioninstx.LoopCount = 1;
                                myInjectioninstx.MixTime = myTempMixCommand.MixTime;
                                myInjectioninstx.WaitTime = myTempMixCommand.WaitTime;
                                myInjectioninstx.MeasureTime = myTempMixCommand.MeasureTime;
                            }
                        }
                        else if (myXFDProtocol[idxXFD].pcID == ProtocolCommandID.PC_TimeDelay)
                        {
                            // Same folding for a TimeDelay-Measure pair after an injection.
                            // Without a following Measure, nothing is consumed and the TimeDelay
                            // is handled by the outer loop.
                            MeasurementInstruction myTempWaitCommand = GetMeasurementInstructionFromWait(ref idxXFD, myXFDProtocol, ref idxXFE, ref measurementID);
                            if (myTempWaitCommand != null)
                            {
                                myInjectioninstx.MeasureAfterInjection = true;
                                myInjectioninstx.LoopCount = 1;
                                myInjectioninstx.MixTime = myTempWaitCommand.MixTime;
                                myInjectioninstx.WaitTime = myTempWaitCommand.WaitTime;
                                myInjectioninstx.MeasureTime = myTempWaitCommand.MeasureTime;
                            }
                        }
                        else if (myXFDProtocol[idxXFD].pcID == ProtocolCommandID.PC_Measure)
                        {
                            // A measure directly after an injection is always folded in, with zero
                            // mix and wait time, because the helper never returns null.
                            MeasurementInstruction myTempMeasCommand = GetMeasurementInstructionFromMeas(ref idxXFD, myXFDProtocol, ref idxXFE, ref measurementID);
                            if (myTempMeasCommand != null)
                            {
                                myInjectioninstx.MeasureAfterInjection = true;
                                myInjectioninstx.LoopCount = 1;
                                myInjectioninstx.MixTime = myTempMeasCommand.MixTime;
                                myInjectioninstx.WaitTime = myTempMeasCommand.WaitTime;
                                myInjectioninstx.MeasureTime = myTempMeasCommand.MeasureTime;
                            }
                        }
                    }
                }
                else if (myXFDProtocol[idxXFD].pcID == ProtocolCommandID.PC_LoadProbes)
                {
                    // Probe loading has no instruction of its own and is skipped.
                    idxXFD++;
                }
                else if (myXFDProtocol[idxXFD].pcID == ProtocolCommandID.PC_LoadPlate)
                {
                    // A load plate that does not directly follow a calibration is also skipped.
                    idxXFD++;
                }
                else
                {
                    // Any other command ID is skipped, so unknown commands never stop the
                    // translation.
                    idxXFD++;
                }
            }
            return myXFEAssay;
        }

        /// <summary>
        /// This function maps the .xfd command history entries to the assay's current history.
        /// </summary>
        /// <param name="HistoryToMap">The .xfd assay's history.</param>
        /// <param name="History">The list of entries in the assay's history which should be added to.</param>
        public void MapCommandHistory(List<CommandHistory> HistoryToMap, List<CommandHistory> History)
        {
            // Appends every entry of HistoryToMap to History in its original order. Nothing
            // already in History is removed, and duplicates are not checked.
            foreach (var entry in HistoryToMap)
            {
                History.Add(entry);
            }
        }

        /// <summary>
        /// This function maps a loop containing mix, wait, and measure commands to
        /// a measurement command in the XFE software.
        /// </summary>
        /// <param name="idxXFE">The index of the first item in the loop in the xfd software.</param>
        /// <param name="myXFEProtocol">The protocol held by the .xfd software.</param>
        /// <param name="MixDuration">The duration of the mix command.</param>
        /// <param name="WaitDuration">The duration of the wait (ie: incubate) command.</param>
        /// <param name="MeasDuration">The duration of the measurement command.</param>
        /// <returns>True if the items in the loop map to a measurement instruction, 
        /// false if they don't (ie: we don't handle custom loops).</returns>
        private bool IsValidMeasureLoop(ref int idxXFE, ProtocolCommand[] myXFEProtocol, ref TimeSpan MixDuration, ref TimeSpan WaitDuration, ref TimeSpan MeasDuration)
        {
            // idxXFE here is the index of a LoopStart in the .xfd command array, not an output
            // position. Four body shapes are tried from longest to shortest: Mix-Wait-Measure,
            // Wait-Measure, Mix-Measure and Measure. Each must end in a LoopEnd that points back
            // to this LoopStart. For example, 4 LoopStart, 5 Mix(180), 6 TimeDelay(120), 7
            // Measure(180), 8 LoopEnd(pcSpeed 4) gives 3, 2 and 3 minutes and moves idxXFE to 9.
            if (idxXFE + 4 < myXFEProtocol.Count())
            {
                var MixMeasurementLoop = myXFEProtocol[idxXFE + 1].pcID == ProtocolCommandID.PC_Mix &&
                    myXFEProtocol[idxXFE + 2].pcID == ProtocolCommandID.PC_TimeDelay &&
                    myXFEProtocol[idxXFE + 3].pcID == ProtocolCommandID.PC_Measure &&
                    myXFEProtocol[idxXFE + 4].pcID == ProtocolCommandID.PC_LoopEnd;

                if (MixMeasurementLoop)
                {
                    // The LoopEnd must point back at this LoopStart. A LoopEnd belonging to
                    // another loop fails this shape, and the shorter shapes are tried next.
                    MixMeasurementLoop = myXFEProtocol[idxXFE + 4].pcSpeed == idxXFE;
                }

                if (MixMeasurementLoop)
                {
                    var Mix = myXFEProtocol[idxXFE + 1];
                    var Wait = myXFEProtocol[idxXFE + 2];
                    var Measure = myXFEProtocol[idxXFE + 3];
                    // Command pcTime values are read as seconds.
                    MixDuration = TimeSpan.FromSeconds(Mix.pcTime);
                    WaitDuration = TimeSpan.FromSeconds(Wait.pcTime);
                    MeasDuration = TimeSpan.FromSeconds(Measure.pcTime);
                    // Moves the cursor to the command after the LoopEnd, so the caller never sees
                    // the loop end or decrements the loop count.
                    idxXFE = idxXFE + 5;
                    return true;
                }
            }

            // Wait-Measure body: mix time is zero and four commands are consumed, LoopStart
            // through LoopEnd.
            if (idxXFE + 3 < myXFEProtocol.Count())
            {
                var WaitMeasurementLoop = myXFEProtocol[idxXFE + 1].pcID == ProtocolCommandID.PC_TimeDelay &&
                    myXFEProtocol[idxXFE + 2].pcID == ProtocolCommandID.PC_Measure &&
                    myXFEProtocol[idxXFE + 3].pcID == ProtocolCommandID.PC_LoopEnd;

                if (WaitMeasurementLoop)
                {
                    WaitMeasurementLoop = myXFEProtocol[idxXFE + 3].pcSpeed == idxXFE;
                }

                if (WaitMeasurementLoop)
                {
                    var Wait = myXFEProtocol[idxXFE + 1];
                    var Measure = myXFEProtocol[idxXFE + 2];
                    MixDuration = TimeSpan.FromSeconds(0);
                    WaitDuration = TimeSpan.FromSeconds(Wait.pcTime);
                    MeasDuration = TimeSpan.FromSeconds(Measure.pcTime);
                    idxXFE = idxXFE + 4;
                    return true;
                }
            }

            // Mix-Measure body: wait time is zero and four commands are consumed.
            if (idxXFE + 3 < myXFEProtocol.Count())
            {
                var MixMeasurementLoop = myXFEProtocol[idxXFE + 1].pcID == ProtocolCommandID.PC_Mix &&
                    myXFEProtocol[idxXFE + 2].pcID == ProtocolCommandID.PC_Measure &&
                    myXFEProtocol[idxXFE + 3].pcID == ProtocolCommandID.PC_LoopEnd;

                if (MixMeasurementLoop)
                {
                    MixMeasurementLoop = myXFEProtocol[idxXFE + 3].pcSpeed == idxXFE;
                }

                if (MixMeasurementLoop)
                {
                    var Mix = myXFEProtocol[idxXFE + 1];
                    var Measure = myXFEProtocol[idxXFE + 2];
                    MixDuration = TimeSpan.FromSeconds(Mix.pcTime);
                    WaitDuration = TimeSpan.FromSeconds(0);
                    MeasDuration = TimeSpan.FromSeconds(Measure.pcTime);
                    idxXFE = idxXFE + 4;
                    return true;
                }
            }

            // Measure-only body: mix and wait are zero and three commands are consumed.
            if (idxXFE + 2 < myXFEProtocol.Count())
            {
                var MeasLoop = myXFEProtocol[idxXFE + 1].pcID == ProtocolCommandID.PC_Measure
                     && myXFEProtocol[idxXFE + 2].pcID == ProtocolCommandID.PC_LoopEnd;

                if (MeasLoop)
                {
                    MeasLoop = myXFEProtocol[idxXFE + 2].pcSpeed == idxXFE;
                }

                if (MeasLoop)
                {
                    var Measure = myXFEProtocol[idxXFE + 1];
                    MixDuration = TimeSpan.FromSeconds(0);
                    WaitDuration = TimeSpan.FromSeconds(0);
                    MeasDuration = TimeSpan.FromSeconds(Measure.pcTime);
                    idxXFE = idxXFE + 3;
                    return true;
                }
            }
            // On false, neither idxXFE nor the duration arguments are changed, so the caller only
            // has to step past the LoopStart.
            return false;
        }

        /// <summary>
        /// Converts a mix command together with subsequent commands into a measurement instruction.
        /// </summary>
        /// <param name="idxXFE">The index of the mix command in the .xfd software.</param>
        /// <param name="myXFEProtocol">The .xfd software's protocol.</param>
        /// <param name="idxXF">The destination index for the converted measurement instruction.</param>
        /// <param name="MeasurementID">The measurement identifier (used in naming).</param>
        /// <returns>A measurement instruction.</returns>
        private MeasurementInstruction GetMeasurementInstructionFromMix(ref int idxXFE, ProtocolCommand[] myXFEProtocol, ref int idxXF, ref int MeasurementID)
        {
            // we just had a mix command
            var theCommand = myXFEProtocol[idxXFE];

            // idxXFE is the index of the Mix in the .xfd array, and idxXF is the Position to stamp
            // on the result. The helper does not change idxXF; the caller increments it after
            // adding. The longer Mix-Wait-Measure shape is tried first, so a Mix followed by a
            // Wait and then a Measure is never read as a bare Mix-Measure.
            if (idxXFE + 2 < myXFEProtocol.Count())
            {
                var MixMeasurement = myXFEProtocol[idxXFE + 1].pcID == ProtocolCommandID.PC_TimeDelay &&
                    myXFEProtocol[idxXFE + 2].pcID == ProtocolCommandID.PC_Measure;

                // Both reads are in range because of the bounds check above, even though they are
                // used only when the pattern matches.
                var Wait = myXFEProtocol[idxXFE + 1];
                var Measure = myXFEProtocol[idxXFE + 2];

                if (MixMeasurement)
                {
                    MeasurementInstruction MeasInstx = new MeasurementInstruction()
                    {
                        LoopCount = 1,
                        MixTime = TimeSpan.FromSeconds(theCommand.pcTime),
                        WaitTime = TimeSpan.FromSeconds(Wait.pcTime),
                        MeasureTime = TimeSpan.FromSeconds(Measure.pcTime),
                        Position = idxXF,
                        InstructionName = "Measurement " + MeasurementID.ToString()
                    };

                    MeasurementID++;

                    // Moves past the Mix, TimeDelay and Measure it consumed.
                    idxXFE = idxXFE + 3;

                    return MeasInstx;
                }
            }
            // Mix directly followed by Measure: wait time is zero and two commands are consumed.
            if (idxXFE + 1 < myXFEProtocol.Count())
            {
                var MixMeasurement = myXFEProtocol[idxXFE + 1].pcID == ProtocolCommandID.PC_Measure;

                var Measure = myXFEProtocol[idxXFE + 1];

                if (MixMeasurement)
                {
                    MeasurementInstruction MeasInstx = new MeasurementInstruction()
                    {
                        LoopCount = 1,
                        MixTime = TimeSpan.FromSeconds(theCommand.pcTime),
                        WaitTime = TimeSpan.FromSeconds(0),
                        MeasureTime = TimeSpan.FromSeconds(Measure.pcTime),
                        Position = idxXF,
                        InstructionName = "Measurement " + MeasurementID.ToString()
                    };

                    idxXFE = idxXFE + 2;
                    MeasurementID++;

                    return MeasInstx;
                }
            }

            // Null leaves both idxXFE and MeasurementID untouched, so the caller can try another
            // translation starting at the same Mix.
            return null;
        }

        /// <summary>
        /// Converts a wait command together with subsequent commands into a measurement instruction.
        /// </summary>
        /// <param name="idxXFE">The index of the wait command in the .xfd software.</param>
        /// <param name="myXFEProtocol">The .xfd software's protocol.</param>
        /// <param name="idxXF">The destination index for the converted measurement instruction.</param>
        /// <param name="MeasurementID">The measurement identifier (used in naming).</param>
        /// <returns>A measurement instruction.</returns>
        private MeasurementInstruction GetMeasurementInstructionFromWait(ref int idxXFE, ProtocolCommand[] myXFEProtocol, ref int idxXF, ref int MeasurementID)
        {
            // we just had a wait command
            var theCommand = myXFEProtocol[idxXFE];

            // Only a TimeDelay immediately followed by a Measure matches. The wait's pcTime
            // becomes WaitTime, mix time is zero, and two commands are consumed.
            if (idxXFE + 1 < myXFEProtocol.Count())
            {
                var MixMeasurement = myXFEProtocol[idxXFE + 1].pcID == ProtocolCommandID.PC_Measure;

                var Measure = myXFEProtocol[idxXFE + 1];

                if (MixMeasurement)
                {
                    MeasurementInstruction MeasInstx = new MeasurementInstruction()
                    {
                        LoopCount = 1,
                        MixTime = TimeSpan.FromSeconds(0),
                        WaitTime = TimeSpan.FromSeconds(theCommand.pcTime),
                        MeasureTime = TimeSpan.FromSeconds(Measure.pcTime),
                        Position = idxXF,
                        InstructionName = "Measurement " + MeasurementID.ToString()
                    };

                    idxXFE = idxXFE + 2;
                    MeasurementID++;

                    return MeasInstx;
                }
            }
            // Null leaves idxXFE and MeasurementID unchanged.
            return null;
        }

        /// <summary>
        /// Converts a measure command into a measurement instruction.
        /// </summary>
        /// <param name="idxXFE">The index of the measure command in the .xfd software.</param>
        /// <param name="myXFEProtocol">The .xfd software's protocol.</param>
        /// <param name="idxXF">The destination index for the converted measurement instruction.</param>
        /// <param name="MeasurementID">The measurement identifier (used in naming).</param>
        /// <returns>A measurement instruction.</returns>
        private MeasurementInstruction GetMeasurementInstructionFromMeas(ref int idxXFE, ProtocolCommand[] myXFEProtocol, ref int idxXF, ref int MeasurementID)
        {
            // we just had a measure command
            var theCommand = myXFEProtocol[idxXFE];

            // A lone measure always produces an instruction with zero mix and zero wait, and this
            // helper never returns null.
            MeasurementInstruction MeasInstx = new MeasurementInstruction()
            {
                LoopCount = 1,
                MixTime = TimeSpan.FromSeconds(0),
                WaitTime = TimeSpan.FromSeconds(0),
                MeasureTime = TimeSpan.FromSeconds(theCommand.pcTime),
                Position = idxXF,
                InstructionName = "Measurement " + MeasurementID.ToString()
            };

            // Only the measure command itself is consumed.
            idxXFE = idxXFE + 1;
            MeasurementID++;

            return MeasInstx;
        }

        /// <summary>
        /// Converts a sequence of assay instructions into a custom cycle.
        /// </summary>
        /// <param name="idxXFE">The first instruction to convert.</param>
        /// <param name="myXFEProtocol">The .xfd software's protocol.</param>
        /// <param name="idxXF">The destination index for the converted custom cycle.</param>
        /// <returns>A new custom cycle instruction.</returns>
        private CustomCycleInstruction GetCustomCycleInstruction(ref int idxXFE, ProtocolCommand[] myXFEProtocol, ref int idxXF)
        {
            // Gathers consecutive Mix and TimeDelay commands, in order, into one custom cycle and
            // stops at the first other command. That command is then handled by the caller's next
            // pass. For example, [Mix 60, TimeDelay 30, Mix 60, Measure] yields a mix, a wait and
            // a mix, and leaves idxXFE on the Measure.
            var instruction = new CustomCycleInstruction()
            {
                Position = idxXF
            };

            CustomCycleInstruction myCustomCycleInstx = instruction;

            while (idxXFE < myXFEProtocol.Count() && (myXFEProtocol[idxXFE].pcID == ProtocolCommandID.PC_Mix
                || myXFEProtocol[idxXFE].pcID == ProtocolCommandID.PC_TimeDelay))
            {
                if (myXFEProtocol[idxXFE].pcID == ProtocolCommandID.PC_TimeDelay)
                {
                    // TimeDelay becomes a WaitCommand whose duration is pcTime in seconds.
                    var waitCommand = myXFEProtocol[idxXFE];

                    myCustomCycleInstx.InstrumentCommands.Add(new WaitCommand());

                    // The command is added first and then looked up as the list's last element to
                    // set its duration.
                    if (myCustomCycleInstx.InstrumentCommands.Last() is WaitCommand wait)
                        wait.Duration = TimeSpan.FromSeconds(waitCommand.pcTime);

                    idxXFE = idxXFE + 1;
                }
                else if (myXFEProtocol[idxXFE].pcID == ProtocolCommandID.PC_Mix)
                {
                    // Mix becomes a MixCommand with pcTime read as seconds.
                    var mixCommand = myXFEProtocol[idxXFE];

                    myCustomCycleInstx.InstrumentCommands.Add(new MixCommand());

                    if (myCustomCycleInstx.InstrumentCommands.Last() is MixCommand mix)
                        mix.Duration = TimeSpan.FromSeconds(mixCommand.pcTime);

                    idxXFE = idxXFE + 1;
                }
            }
            return myCustomCycleInstx;
        }

        /// <summary>
        /// Adds biomaterial conditions from a well in .xfd file.
        /// </summary>
        /// <param name="assayModel">The target assay.</param>
        /// <param name="myXFEWellGrp">The target well group.</param>
        /// <param name="theAssay">The .xfd assay.</param>
        /// <param name="GroupIndex">The .xfd index of the well group with the biomaterial.</param>
        private void AddBiomaterialConditionsFromXFD(XfeAssay assayModel, WellGroup myXFEWellGrp, XFDExperimentConfiguration theAssay, int GroupIndex)
        {
            // Without any .xfd cell info, the group gets no biomaterial condition and no cell
            // lines are created.
            if (theAssay.m_CellInfo.m_vCellInfo.Count() == 0)
                return;

            // Cell lines are created only while the biomaterial strategy is empty, so only the
            // first group processed creates them, in m_vCellInfo order. Later groups reuse them.
            if (assayModel.AssayStrategies.BioMaterialStrategy.Conditions.Count() == 0)
            {
                for (int i = 0; i < theAssay.m_CellInfo.m_vCellInfo.Count(); i++)
                {
                    // Seeding is divided by 1000 as a decimal; for example, 20000 becomes 20.
                    BioMaterialCondition mycellcondition = AssayHelper.AddCellLine(assayModel,
                        theAssay.m_CellInfo.m_vCellInfo[i].m_ciType,
                        theAssay.m_CellInfo.m_vCellInfo[i].m_ciSource,
                        (decimal)theAssay.m_CellInfo.m_vCellInfo[i].m_ciSeeding / 1000,
                        theAssay.m_CellInfo.m_vCellInfo[i].m_ciLot);

                    mycellcondition.CellLine.PreparedBy = theAssay.m_CellInfo.m_vCellInfo[i].m_ciCultureTech;
                    // The activation date is an OLE Automation day count and is converted without
                    // the positive-value check used for the plating date.
                    mycellcondition.CellLine.Thawed = DateTime.FromOADate(theAssay.m_CellInfo.m_vCellInfo[i].m_ciActivationDate);

                    mycellcondition.CellLine.Passage = (decimal)theAssay.m_CellInfo.m_vCellInfo[i].m_ciPassage;
                }
            }

            // -1 means no cell index has been found yet.
            int idxCellInfo = -1;

            // The scan stops at the first of the group's wells, in .xfd order, whose cell layout
            // entry holds a non-negative cell index. Other wells in the group do not affect the
            // result. m_vCellLayout is indexed by the .xfd well number.
            for (int idxWell = 0; idxWell < theAssay.m_vvWellGroupInfo[GroupIndex].m_wgiWells.Count(); idxWell++)
            {
                int idx = (int)theAssay.m_vvWellGroupInfo[GroupIndex].m_wgiWells[idxWell];

                if (theAssay.m_CellInfo.m_vCellLayout[idx].clCellIndex >= 0)
                {
                    idxCellInfo = (int)theAssay.m_CellInfo.m_vCellLayout[idx].clCellIndex;
                    break;
                }
            }

            // If no well in the group has a cell index, BioMaterialCondition is left unset.
            if (idxCellInfo == -1)
                return;
            // The .xfd cell-info index is passed straight to AssayHelper.GetCellLine to pick the
            // condition for this group.
            myXFEWellGrp.BioMaterialCondition = AssayHelper.GetCellLine(assayModel, idxCellInfo);
        }

        /// <summary>
        /// Sets a background well's buffer capacity.
        /// </summary>
        /// <param name="assayModel">The target assay.</param>
        /// <param name="backgroundWells">A list of background wells.</param>
        /// <param name="theAssay">The .xfd assay.</param>
        /// <param name="GroupIndex">The .xfd index of the well group with the buffer capacity.</param>
        private void SetBackgroundBufferCapacity(XfeAssay assayModel, List<int> backgroundWells, XFDExperimentConfiguration theAssay, int GroupIndex)
        {
            // Runs only for the background group. With no running-media entries, the background
            // wells keep their existing buffer capacity.
            if (theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex].Count() == 0)
                return;

            // The media-creation block is the same as in AddMediaConditionsFromXFD. The
            // empty-strategy check means whichever of the two runs first creates the conditions,
            // and the other does not create duplicates.
            if (assayModel.AssayStrategies.RunningMediaStrategy.Conditions.Count() == 0)
            {
                for (int i = 0; i < theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex].Count(); i++)
                {
                    var myXFERunningMediacondition = AssayHelper.AddMedium(assayModel, RunningMediaIndex);
                    myXFERunningMediacondition.ConditionName = theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex][i].m_miName;
                    // Each condition's first RunningMedia entry receives all the .xfd medium
                    // fields; pH and buffer capacity are converted to decimal.
                    myXFERunningMediacondition.RunningMedia[0].MediumName = theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex][i].m_miName;
                    myXFERunningMediacondition.RunningMedia[0].Source = theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex][i].m_miSource;
                    myXFERunningMediacondition.RunningMedia[0].LotNumber = theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex][i].m_miLotNumber;
                    myXFERunningMediacondition.RunningMedia[0].PreparationDate = DateTime.FromOADate(theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex][i].m_miPreparationDate);
                    myXFERunningMediacondition.RunningMedia[0].PreparedBy = theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex][i].m_miPreparer;
                    myXFERunningMediacondition.RunningMedia[0].Supplements = theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex][i].m_miSupplements;
                    myXFERunningMediacondition.RunningMedia[0].PH = (decimal)theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex][i].m_miOriginalPh;
                    myXFERunningMediacondition.RunningMedia[0].BufferCapacity = (decimal)theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex][i].m_miBufferCapacity;
                }
            }

            // Collects the distinct non-negative media indices of the group's wells in first-seen
            // order. For example, wells with media indices [-1, 2, 2, 0] give [2, 0].
            List<int> mediaindices = new List<int>();

            for (int idxWell = 0; idxWell < theAssay.m_vvWellGroupInfo[GroupIndex].m_wgiWells.Count(); idxWell++)
            {
                int idx = (int)theAssay.m_vvWellGroupInfo[GroupIndex].m_wgiWells[idxWell];

                if (theAssay.m_MediaInfo.m_vMediaLayout[RunningMediaIndex][idx].mlMediaIndex >= 0 &&
                    !mediaindices.Contains((int)theAssay.m_MediaInfo.m_vMediaLayout[RunningMediaIndex][idx].mlMediaIndex))
                {
                    mediaindices.Add((int)theAssay.m_MediaInfo.m_vMediaLayout[RunningMediaIndex][idx].mlMediaIndex);
                }
            }

            // If no well in the group has a medium, the background wells' buffer capacity is left
            // unchanged.
            if (mediaindices.Count == 0)
                return;

            // set the background here

            for (int i = 0; i < backgroundWells.Count(); i++)
                assayModel.Plate.Wells[backgroundWells[i]].BufferCapacity = (double)AssayHelper.GetMedium(assayModel, mediaindices[0]).RunningMedia[0].BufferCapacity;
        }

        /// <summary>
        /// Adds media conditions from a well in .xfd file.
        /// </summary>
        /// <param name="assayModel">The target assay.</param>
        /// <param name="myXFEWellGrp">The target well group.</param>
        /// <param name="theAssay">The .xfd assay.</param>
        /// <param name="GroupIndex">The .xfd index of the well group with the media.</param>
        private void AddMediaConditionsFromXFD(XfeAssay assayModel, WellGroup myXFEWellGrp, XFDExperimentConfiguration theAssay, int GroupIndex)
        {
            // With no running-media entries, the group gets no running-media condition.
            if (theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex].Count() == 0)
                return;

            // Creates one running-media condition per .xfd medium, in list order, but only while
            // the strategy is still empty. This is shared with SetBackgroundBufferCapacity.
            if (assayModel.AssayStrategies.RunningMediaStrategy.Conditions.Count() == 0)
            {
                for (int i = 0; i < theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex].Count(); i++)
                {
                    var myXFERunningMediacondition = AssayHelper.AddMedium(assayModel, RunningMediaIndex);
                    myXFERunningMediacondition.ConditionName = theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex][i].m_miName;
                    myXFERunningMediacondition.RunningMedia[0].MediumName = theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex][i].m_miName;
                    myXFERunningMediacondition.RunningMedia[0].Source = theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex][i].m_miSource;
                    myXFERunningMediacondition.RunningMedia[0].LotNumber = theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex][i].m_miLotNumber;
                    myXFERunningMediacondition.RunningMedia[0].PreparationDate = DateTime.FromOADate(theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex][i].m_miPreparationDate);
                    myXFERunningMediacondition.RunningMedia[0].PreparedBy = theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex][i].m_miPreparer;
                    myXFERunningMediacondition.RunningMedia[0].Supplements = theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex][i].m_miSupplements;
                    myXFERunningMediacondition.RunningMedia[0].PH = (decimal)theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex][i].m_miOriginalPh;
                    myXFERunningMediacondition.RunningMedia[0].BufferCapacity = (decimal)theAssay.m_MediaInfo.m_vMediaInfo[RunningMediaIndex][i].m_miBufferCapacity;
                }
            }

            // Distinct media indices of the group's wells, in first-seen order, read from the
            // running-media layout by .xfd well number.
            List<int> mediaindices = new List<int>();
            for (int idxWell = 0; idxWell < theAssay.m_vvWellGroupInfo[GroupIndex].m_wgiWells.Count(); idxWell++)
            {
                int idx = (int)theAssay.m_vvWellGroupInfo[GroupIndex].m_wgiWells[idxWell];

                if (theAssay.m_MediaInfo.m_vMediaLayout[RunningMediaIndex][idx].mlMediaIndex >= 0 &&
                    !mediaindices.Contains((int)theAssay.m_MediaInfo.m_vMediaLayout[RunningMediaIndex][idx].mlMediaIndex))
                {
                    mediaindices.Add((int)theAssay.m_MediaInfo.m_vMediaLayout[RunningMediaIndex][idx].mlMediaIndex);
                }
            }

            // If no well has a medium, RunningMediaCondition stays unset.
            if (mediaindices.Count == 0)
                return;

            // A group whose wells use several media is given only the first one found.
            myXFEWellGrp.RunningMediaCondition = AssayHelper.GetMedium(assayModel, mediaindices[0]);
        }

        /// <summary>
        /// Adds injection conditions from a well in .xfd file.
        /// </summary>
        /// <param name="assayModel">The target assay.</param>
        /// <param name="myXFEWellGrp">The target well group.</param>
        /// <param name="theAssay">The .xfd assay.</param>
        /// <param name="GroupIndex">The .xfd index of the well group with the drugs/injections.</param>
        private void AddInjectionConditionsFromXFD(XfeAssay assayModel, WellGroup myXFEWellGrp, XFDExperimentConfiguration theAssay, int GroupIndex)
        {
            // Used as the SolventPercentage of every port content created below.
            int TEMP_SOLVENT_PCT = 100;
            // Without any .xfd drug definitions, no injection condition is created for the group.
            if (theAssay.m_DrugInfo.m_vDrugInfo.Count() == 0)
                return;

            // we have a drug condition.... do stuff with it  (drug strategy)
            List<int> DrugIndexA = new List<int>();
            // For each port, the scan collects the distinct non-negative drug indices used by the
            // group's wells, in first-seen order. m_vPortA to m_vPortD are indexed by .xfd well
            // number, and a negative piDrugIndex means no drug in that well's port.
            for (int idxWell = 0; idxWell < theAssay.m_vvWellGroupInfo[GroupIndex].m_wgiWells.Count(); idxWell++)
            {
                // port A
                int idx = (int)theAssay.m_vvWellGroupInfo[GroupIndex].m_wgiWells[idxWell];
                if (theAssay.m_DrugInfo.m_vPortA[idx].piDrugIndex >= 0 &&
                    !DrugIndexA.Contains((int)theAssay.m_DrugInfo.m_vPortA[idx].piDrugIndex))
                {
                    DrugIndexA.Add((int)theAssay.m_DrugInfo.m_vPortA[idx].piDrugIndex);
                }
            }

            List<int> DrugIndexB = new List<int>();
            for (int idxWell = 0; idxWell < theAssay.m_vvWellGroupInfo[GroupIndex].m_wgiWells.Count(); idxWell++)
            {
                // port B
                int idx = (int)theAssay.m_vvWellGroupInfo[GroupIndex].m_wgiWells[idxWell];
                if (theAssay.m_DrugInfo.m_vPortB[idx].piDrugIndex >= 0 &&
                    !DrugIndexB.Contains((int)theAssay.m_DrugInfo.m_vPortB[idx].piDrugIndex))
                {
                    DrugIndexB.Add((int)theAssay.m_DrugInfo.m_vPortB[idx].piDrugIndex);
                }
            }

            List<int> DrugIndexC = new List<int>();
            for (int idxWell = 0; idxWell < theAssay.m_vvWellGroupInfo[GroupIndex].m_wgiWells.Count(); idxWell++)
            {
                // port C
                int idx = (int)theAssay.m_vvWellGroupInfo[GroupIndex].m_wgiWells[idxWell];
                if (theAssay.m_DrugInfo.m_vPortC[idx].piDrugIndex >= 0 &&
                    !DrugIndexC.Contains((int)theAssay.m_DrugInfo.m_vPortC[idx].piDrugIndex))
                {
                    DrugIndexC.Add((int)theAssay.m_DrugInfo.m_vPortC[idx].piDrugIndex);
                }
            }

            List<int> DrugIndexD = new List<int>();
            for (int idxWell = 0; idxWell < theAssay.m_vvWellGroupInfo[GroupIndex].m_wgiWells.Count(); idxWell++)
            {
                // port D
                int idx = (int)theAssay.m_vvWellGroupInfo[GroupIndex].m_wgiWells[idxWell];
                if (theAssay.m_DrugInfo.m_vPortD[idx].piDrugIndex >= 0 &&
                    !DrugIndexD.Contains((int)theAssay.m_DrugInfo.m_vPortD[idx].piDrugIndex))
                {
                    DrugIndexD.Add((int)theAssay.m_DrugInfo.m_vPortD[idx].piDrugIndex);
                }
            }

            // If no port of any of the group's wells holds a drug, the group gets no injection
            // condition.
            if (DrugIndexA.Count == 0 &&
                DrugIndexB.Count == 0 &&
                DrugIndexC.Count == 0 &&
                DrugIndexD.Count == 0)
                return;

            // A drug's unit number indexes this list; for example, 1 gives "µM". A number outside
            // the list gives an empty unit string.
            List<string> units = new List<string>() { "mM", "µM", "nM", "M", "pM", "µg/ml" };
            List<PortInjection> myPortInjections = new List<PortInjection>();

            // Each port that has drugs gets one PortInjection holding one PortContent per distinct
            // drug.
            if (DrugIndexA.Count != 0)
            {
                PortInjection myPortInjection = new PortInjection(
                    PortLocations.A);

                // Drug indices beyond the drug-info array are filtered out, so a port can end up
                // with no contents. It is still added to the list because the count check above
                // ran before this filter.
                foreach (var i in DrugIndexA.Where((i) => i < theAssay.m_DrugInfo.m_vDrugInfo.Length))
                {
                    double concentration = theAssay.m_DrugInfo.m_vDrugInfo[i].m_diWorkingConcentration;
                    var unitIndex = (int)theAssay.m_DrugInfo.m_vDrugInfo[i].m_diWConcentrationUnit;

                    string unit = unitIndex >= 0 && unitIndex < units.Count
                        ? units[unitIndex]
                        : string.Empty;

                    PortContent theContent = new PortContent()
                    {
                        PortConcentration = concentration,
                        PortConcentrationUnit = unit,
                        PortLocation = PortLocations.A,
                        ReagentName = theAssay.m_DrugInfo.m_vDrugInfo[i].m_diName,
                        Solvent = "XF Calibrant",
                        SolventPercentage = TEMP_SOLVENT_PCT,
                        IsLocked = false
                    };
                    myPortInjection.PortContents.Add(theContent);
                }
                myPortInjections.Add(myPortInjection);
            }

            // Port B uses the same scheme as port A, with contents placed at location B.
            if (DrugIndexB.Count != 0)
            {
                PortInjection myPortInjection = new PortInjection(
                    PortLocations.B);

                foreach (var i in DrugIndexB.Where((i) => i < theAssay.m_DrugInfo.m_vDrugInfo.Length))
                {
                    double concentration = theAssay.m_DrugInfo.m_vDrugInfo[i].m_diWorkingConcentration;
                    var unitIndex = (int)theAssay.m_DrugInfo.m_vDrugInfo[i].m_diWConcentrationUnit;

                    string unit = unitIndex >= 0 && unitIndex < units.Count
                        ? units[unitIndex]
                        : string.Empty;

                    PortContent theContent = new PortContent()
                    {
                        PortConcentration = concentration,
                        PortConcentrationUnit = unit,
                        PortLocation = PortLocations.B,
                        ReagentName = theAssay.m_DrugInfo.m_vDrugInfo[i].m_diName,
                        Solvent = "XF Calibrant",
                        SolventPercentage = TEMP_SOLVENT_PCT,
                        IsLocked = false
                    };
                    myPortInjection.PortContents.Add(theContent);
                }

                myPortInjections.Add(myPortInjection);
            }

            // Port C uses the same scheme, with contents placed at location C.
            if (DrugIndexC.Count != 0)
            {
                PortInjection myPortInjection = new PortInjection(
                    PortLocations.C);

                foreach (var i in DrugIndexC.Where((i) => i < theAssay.m_DrugInfo.m_vDrugInfo.Length))
                {
                    double concentration = theAssay.m_DrugInfo.m_vDrugInfo[i].m_diWorkingConcentration;
                    var unitIndex = (int)theAssay.m_DrugInfo.m_vDrugInfo[i].m_diWConcentrationUnit;

                    string unit = unitIndex >= 0 && unitIndex < units.Count
                        ? units[unitIndex]
                        : string.Empty;

                    PortContent theContent = new PortContent()
                    {
                        PortConcentration = concentration,
                        PortConcentrationUnit = unit,
                        PortLocation = PortLocations.C,
                        ReagentName = theAssay.m_DrugInfo.m_vDrugInfo[i].m_diName,
                        Solvent = "XF Calibrant",
                        SolventPercentage = TEMP_SOLVENT_PCT,
                        IsLocked = false
                    };
                    myPortInjection.PortContents.Add(theContent);
                }

                myPortInjections.Add(myPortInjection);
            }

            // Port D uses the same scheme, but its contents are created with IsLocked set to true,
            // while ports A to C use false.
            if (DrugIndexD.Count != 0)
            {
                PortInjection myPortInjection = new PortInjection(
                    PortLocations.D);

                foreach (var i in DrugIndexD.Where((i) => i < theAssay.m_DrugInfo.m_vDrugInfo.Length))
                {
                    double concentration = theAssay.m_DrugInfo.m_vDrugInfo[i].m_diWorkingConcentration;
                    var unitIndex = (int)theAssay.m_DrugInfo.m_vDrugInfo[i].m_diWConcentrationUnit;

                    string unit = unitIndex >= 0 && unitIndex < units.Count
                        ? units[unitIndex]
                        : string.Empty;

                    PortContent theContent = new PortContent()
                    {
                        PortConcentration = concentration,
                        PortConcentrationUnit = unit,
                        PortLocation = PortLocations.D,
                        ReagentName = theAssay.m_DrugInfo.m_vDrugInfo[i].m_diName,
                        Solvent = "XF Calibrant",
                        SolventPercentage = TEMP_SOLVENT_PCT,
                        IsLocked = true
                    };
                    myPortInjection.PortContents.Add(theContent);
                }

                myPortInjections.Add(myPortInjection);
            }

            // The name's number is one more than the count of existing injection conditions. For
            // example, with two already present the suffix is 3, so each group gets a distinct
            // name.
            string name = "Injecions " + (assayModel.AssayStrategies.InjectionStrategy.Conditions.Count() + 1).ToString();

            // A new injection condition is added for every group that has drugs, even when another
            // group has identical port contents, and it is attached to this group.
            InjectionCondition myInjectionCondition = AssayHelper.AddInjectionStrategy(assayModel, name, myPortInjections);
            myXFEWellGrp.InjectionCondition = myInjectionCondition;
        }
    }
}
