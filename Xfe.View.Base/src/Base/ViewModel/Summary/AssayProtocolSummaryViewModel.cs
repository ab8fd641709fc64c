/*
 * Builds a display list of protocol steps from the assay's instructions, grouping each instruction
 * with the ordered mix, wait, measure, pause, injection, calibration and equilibrate entries it
 * expands into. The constructor creates the shared Commands collection and fills it at once
 * through Refresh. Refresh rebuilds that collection from scratch on each call, and Dispose empties
 * both the nested lists and the outer collection. The static Add helpers each append one formatted
 * entry to the instruction's list, so the order of calls decides the order shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;

namespace Xfe.View.Base.ViewModel.Summary
{
    public class AssayProtocolSummaryViewModel : AssayBaseViewModel, IDisposable
    {

        #region AssayProtocolSummaryViewModel
        public AssayProtocolSummaryViewModel(IXfeAssay IXfeAssay)
            : base(IXfeAssay) 
        {
            
            // Commands must exist before Refresh runs, because Refresh clears it first.
            Name = "Assay Protocol Summary";
            Commands = new System.Collections.ObjectModel.ObservableCollection<ProtocolInstructions>();
            Refresh();
        }
       
        public System.Collections.ObjectModel.ObservableCollection<ProtocolInstructions> Commands { get; private set; }
        
        /// <summary>
        /// Clears and refills Commands from Assay.Protocol.Instructions; with no assay the
        /// collection is left empty.
        /// </summary>
        public void Refresh()
        {
            // An instruction is added to Commands only after all of its entries are built, so an
            // exception drops the failing instruction and all later ones while keeping those
            // already added.
            try
            {
                
                Commands.Clear();
                if (Assay == null)
                {
                    return;
                }
                foreach (InstructionBase item in Assay.Protocol.Instructions)
                {
                    var instr = new ProtocolInstructions()
                    {
                        InstructionName = item.InstructionName,
                        Commands = new List<ProtocolCommands>(),
                        IsHidden = item.IsHidden
                        
                    };
                    // This check stands apart from the measurement, injection and custom chain
                    // below, so a calibration instruction is still tested against that chain
                    // afterwards.
                    if (item is CalibrationInstruction)
                    {
                        CalibrationInstruction calibrate = item as CalibrationInstruction;
                        AddCalibrationCommand(instr);
                        if (calibrate.EqualibrateAfterCalibrate)
                        {
                            // The equilibrate time is one cycle's mix, wait and measure times
                            // multiplied by the loop count; for example 3, 2 and 3 minutes with
                            // LoopCount 3 give 8 × 3 = 24 minutes.
                            AddEquilibrateCommand(instr, TimeSpan.FromMinutes(((calibrate.MixTime + calibrate.WaitTime + calibrate.MeasureTime).TotalMinutes) * calibrate.LoopCount));
                        }
                    }
                    if (item is MeasurementInstruction)
                    {
                        // The three configuration values are read once per measurement instruction
                        // and are used only for the equilibrate time after a pause.
                        int readDelayTime   = ConfigurationService.Get<int>(ConfigurationSetting.ReadDelayTime);
                        int fluidPrimeDelay = ConfigurationService.Get<int>(ConfigurationSetting.FluidPrimingTime);
                        int fluidExitDelay  = ConfigurationService.Get<int>(ConfigurationSetting.FluidExitTime);
                        MeasurementInstruction mi = item as MeasurementInstruction;
                        // Each cycle adds mix, wait and measure in that order, and any pause for
                        // cycle i follows that cycle's three entries.
                        for (int i = 0; i < mi.LoopCount; i++)
                        {
                            AddMeasurementPeriod(instr, mi);
                            if (mi.PauseBeforeCycles.Contains(i))
                            {
                                // Finds the position of the first occurrence of i in
                                // PauseBeforeCycles; EquilibrateAfterPauses is read at that same
                                // position, so it needs an entry for every listed pause.
                                int index = 0;
                                foreach (int pause in mi.PauseBeforeCycles)
                                {
                                    if (pause == i)
                                    {
                                        break;
                                    }
                                    index++;
                                }
                                AddInterruptCommand(instr, TimeSpan.FromSeconds(0));
                                if (mi.EquilibrateAfterPauses[index])
                                {
                                    // Equilibrate minutes are (priming + exit) × read delay; for
                                    // example priming 2, exit 1 and read delay 3 give (2 + 1) × 3
                                    // = 9 minutes.
                                    AddEquilibrateCommand(instr, TimeSpan.FromMinutes(((fluidPrimeDelay + fluidExitDelay) * readDelayTime)));
                                }
                            }
                        }
                    }
                    else if (item is InjectionInstruction)
                    {
                        InjectionInstruction injInstruct = (InjectionInstruction)item;
                        // Injection entries always come first; measurement cycles follow only when
                        // MeasureAfterInjection is set.
                        AddInjections(instr, injInstruct);
                        int readDelayTime   = ConfigurationService.Get<int>(ConfigurationSetting.ReadDelayTime);
                        int fluidPrimeDelay = ConfigurationService.Get<int>(ConfigurationSetting.FluidPrimingTime);
                        int fluidExitDelay  = ConfigurationService.Get<int>(ConfigurationSetting.FluidExitTime);
                        
                        if (injInstruct.MeasureAfterInjection)
                        {
                            for (int i = 0; i < injInstruct.LoopCount; i++)
                            {
                                AddMeasurementPeriod(instr, injInstruct);
                                // Pauses follow the same position lookup and equilibrate rule as
                                // in the measurement branch above.
                                if (injInstruct.PauseBeforeCycles.Contains(i))
                                {
                                    int index = 0;
                                    foreach (int pause in injInstruct.PauseBeforeCycles)
                                    {
                                        if (pause == i)
                                        {
                                            break;
                                        }
                                        index++;
                                    }
                                    AddInterruptCommand(instr, TimeSpan.FromSeconds(0));
                                    if (injInstruct.EquilibrateAfterPauses[index])
                                    {
                                        AddEquilibrateCommand(instr, TimeSpan.FromMinutes(((fluidPrimeDelay + fluidExitDelay) * readDelayTime)));
                                    }
                                }
                            }

                        }
                    }
                    else if (item is CustomCycleInstruction)
                    {
                        CustomCycleInstruction custInstruct = (CustomCycleInstruction)item;
                        AddCustomCommand(instr, custInstruct);
                    }
                   
                    Commands.Add(instr);
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        /// <summary>
        /// Empties each instruction's command list before clearing the outer collection, then
        /// releases the base class; any exception is passed to ExceptionHelper.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                if (Commands != null)
                {
                    foreach (ProtocolInstructions protInst in Commands)
                    {
                        if (protInst.Commands != null)
                        {
                            protInst.Commands.Clear();
                        }
                    }
                    Commands.Clear();
                }
                base.Dispose();
            }
            catch (Exception e) { ExceptionHelper.HandleException(e); }
        }

        /// <summary>
        /// Maps each custom cycle command by its runtime type, in list order, and skips commands of
        /// any other type.
        /// </summary>
        private static void AddCustomCommand(ProtocolInstructions instruction, CustomCycleInstruction c)
        {
            foreach (InstrumentCommandBase cmd in c.InstrumentCommands)
            {
                if (cmd is MixCommand)
                {
                    AddMixCommand(instruction, cmd.Duration);
                }
                else if (cmd is WaitCommand)
                {
                    AddWaitCommand(instruction, cmd.Duration);
                }
                else if (cmd is MeasureCommand)
                {
                    AddMeasureCommand(instruction, cmd.Duration);
                }
                else if (cmd is InterruptCommand)
                {
                    AddInterruptCommand(instruction, cmd.Duration);
                }
            }
        }

        /// <summary>
        /// Adds one injection entry per associated port, in port order, with the port's text in the
        /// name.
        /// </summary>
        private static void AddInjections(ProtocolInstructions instruction, InjectionInstruction inj)
        {
            foreach (PortLocations port in inj.AssociatedPorts)
            {
                instruction.Commands.Add(
                                new ProtocolCommands
                                {
                                    CommandName = string.Format("Inject Port: {0} ", port),
                                    CommandIcon = "Injection_Icon_Dark",
                                    CommandType = "Injection"
                                });
            }
        }

        /// <summary>
        /// Both measurement and injection instructions are passed here, and each call adds exactly
        /// three entries, in the order mix, wait, measure.
        /// </summary>
        private static void AddMeasurementPeriod(ProtocolInstructions instruction, MeasurementPeriod mp)
        {
            AddMixCommand(instruction, mp.MixTime);
            AddWaitCommand(instruction, mp.WaitTime);
            AddMeasureCommand(instruction, mp.MeasureTime);
        }

        /// <summary>
        /// The TimeSpan is written in its default text form, so five minutes shows as "Mix:
        /// 00:05:00".
        /// </summary>
        private static void AddMixCommand(ProtocolInstructions instruction, TimeSpan duration)
        {
            instruction.Commands.Add(
                          new ProtocolCommands
                          {
                              CommandName = string.Format("Mix: {0}", duration),
                              CommandIcon = "Mix_Icon_Dark",
                              CommandType = "Mix"
                          });
        }

        private static void AddMeasureCommand(ProtocolInstructions instruction, TimeSpan measureTime)
        {
            instruction.Commands.Add(
                          new ProtocolCommands
                          {
                              CommandName = string.Format("Measure: {0}", measureTime),
                              CommandIcon = "Measure_Icon_Dark",
                              CommandType = "Measure"
                          });
        }

        /// <summary>
        /// The entry always reads "Pause..." whatever the duration passed in.
        /// </summary>
        private static void AddInterruptCommand(ProtocolInstructions instruction, TimeSpan measureTime)
        {
            instruction.Commands.Add(
                          new ProtocolCommands
                          {
                              CommandName = string.Format("Pause..."),
                              CommandIcon = "Pause_Icon_Dark",
                              CommandType = "Measure"
                          });
        }

        private static void AddWaitCommand(ProtocolInstructions instruction, TimeSpan waitTime)
        {
            instruction.Commands.Add(
                          new ProtocolCommands
                          {
                              CommandName = string.Format("Wait: {0}", waitTime),
                              CommandIcon = "Wait_Icon_Dark",
                              CommandType = "Wait"
                          });
        }

        private static void AddCalibrationCommand(ProtocolInstructions instruction)
        {
            instruction.Commands.Add(
                          new ProtocolCommands
                          {
                              CommandName = string.Format("Calibrate"),
                              CommandIcon = "Calibrate_Icon_Dark",
                              CommandType = "Calibrate"
                          });
        }
        /// <summary>
        /// The duration is written in the default TimeSpan text form, for example 9 minutes as
        /// "Equilibrate: 00:09:00".
        /// </summary>
        private static void AddEquilibrateCommand(ProtocolInstructions instruction, TimeSpan duration)
        {
            instruction.Commands.Add(
                          new ProtocolCommands
                          {
                              CommandName = string.Format("Equilibrate: {0}", duration),
                              CommandIcon = "Equilibrate_Icon_Dark",
                              CommandType = "Equilibrate"
                          });
        }
        #endregion
    }
}
