/*
 * Implements the automation run as a chain of state objects, each bound to one shared
 * AutomationStateMachine. Building a state writes its State value and Status text onto the machine
 * and logs the creation, so the machine shows the new step as soon as the object exists, before
 * SwitchState is called with it. Every ChangeState except the one in AssayCancelledState ignores
 * its transition and advances to one fixed successor, so any event moves the run forward exactly
 * one step. The chain runs from Ready through calibrant loading, calibration, cell plate loading
 * and cartridge unloading to completion, then returns to Ready.
 */
using MIRONO.Infrastructure.Events.AutomationService;
using MIRONO.Infrastructure.Diagnostics;

namespace XFeAutomationService
{
    /// <summary>
    /// Idle state and both the start and end of the chain; ReadyRunCompleteState and
    /// AssayCancelledState both switch back here.
    /// </summary>
    public class ReadyState : IXFeStateBase
    {
        private AutomationStateMachine stateManager;

        public ReadyState(AutomationStateMachine stateManager)
        {
            this.stateManager = stateManager;
            this.stateManager.State = XFeState.Ready;
            this.stateManager.Status = "Ready";
            TraceHelper.WriteInfo("Constructor; Creating ReadyState");
        }

        /// <summary>
        /// The transition value is not read, so whatever event arrives moves the machine into
        /// RunningState.
        /// </summary>
        public void ChangeState(AutomationTransition transition)
        {
            this.stateManager.SwitchState(new RunningState(this.stateManager));
        }
    }

    /// <summary>
    /// First running step; its only role is to pass the run on to the calibrant loading steps.
    /// </summary>
    public class RunningState : IXFeStateBase
    {
        private AutomationStateMachine stateManager;

        public RunningState(AutomationStateMachine stateManager)
        {
            this.stateManager = stateManager;
            this.stateManager.State = XFeState.Running;
            this.stateManager.Status = "Running";
            TraceHelper.WriteInfo("Constructor; Creating RunningState");
        }

        public void ChangeState(AutomationTransition transition)
        {
            // Next comes the wait for the operator to be ready to load the cartridge and calibrant
            // plate.
            this.stateManager.SwitchState(new RunningWaitingForReadyToLoadCartridgeAndCalibrantPlateState(this.stateManager));
        }
    }

    /// <summary>
    /// Reports State ReadyToLoadCalibrant while the operator prepares the cartridge and calibrant
    /// plate.
    /// </summary>
    public class RunningWaitingForReadyToLoadCartridgeAndCalibrantPlateState : IXFeStateBase
    {
        private AutomationStateMachine stateManager;

        public RunningWaitingForReadyToLoadCartridgeAndCalibrantPlateState(AutomationStateMachine stateManager)
        {
            this.stateManager = stateManager;
            this.stateManager.State = XFeState.ReadyToLoadCalibrant;
            this.stateManager.Status = "Ready to Load Cartridge and Plate";
            TraceHelper.WriteInfo("Constructor; Creating RunningWaitingForLoadCartridgeAndSupportingPlateState");
        }

        /// <summary>Chages the state when the Load button is pushed.</summary>
        public void ChangeState(AutomationTransition transition)
        {
            // Moves to the step that waits for the cartridge and plate to be physically placed.
            this.stateManager.SwitchState(new RunningWaitingForLoadCartridgeAndSupportingPlateState(this.stateManager));
        }
    }

    /// <summary>
    /// Waiting for the cartridge and calibrant plate to be placed; State is
    /// WaitingForCalibrantLoad.
    /// </summary>
    public class RunningWaitingForLoadCartridgeAndSupportingPlateState : IXFeStateBase
    {
        private AutomationStateMachine stateManager;

        public RunningWaitingForLoadCartridgeAndSupportingPlateState(AutomationStateMachine stateManager)
        {
            this.stateManager = stateManager;
            this.stateManager.State = XFeState.WaitingForCalibrantLoad;
            this.stateManager.Status = "Waiting for Cartridge and Plate";
            TraceHelper.WriteInfo("Constructor; Creating RunningWaitingForLoadCartridgeAndSupportingPlateState");
        }

        public void ChangeState(AutomationTransition transition)
        {
            // The next event is taken as the load being done, whatever its value.
            this.stateManager.SwitchState(new RunningLoadCartridgeAndCalibrantPlateState(this.stateManager));
        }
    }


    /// <summary>
    /// Reports State CalibrantLoaded while its Status text still describes loading in progress.
    /// </summary>
    public class RunningLoadCartridgeAndCalibrantPlateState : IXFeStateBase
    {
        private AutomationStateMachine stateManager;

        public RunningLoadCartridgeAndCalibrantPlateState(AutomationStateMachine stateManager)
        {
            this.stateManager = stateManager;
            this.stateManager.State = XFeState.CalibrantLoaded;
            this.stateManager.Status = "Loading Cartridge and Plate";
            TraceHelper.WriteInfo("Constructor; Creating RunningLoadCartridgeAndCalibrantPlateState");
        }

        public void ChangeState(AutomationTransition transition)
        {
            // Any event here starts calibration.
            this.stateManager.SwitchState(new RunningCalibrationState(this.stateManager));
        }
    }


    /// <summary>
    /// Calibration in progress; State is Calibrating.
    /// </summary>
    public class RunningCalibrationState : IXFeStateBase
    {
        private AutomationStateMachine stateManager;

        public RunningCalibrationState(AutomationStateMachine stateManager)
        {
            this.stateManager = stateManager;
            this.stateManager.State = XFeState.Calibrating;
            this.stateManager.Status = "Calibrating";
            TraceHelper.WriteInfo("Constructor; Creating RunningCalibrationState");
        }

        public void ChangeState(AutomationTransition transition)
        {
            // Any transition value is taken as the end of calibration.
            this.stateManager.SwitchState(new RunningCalibrationCompleteState(this.stateManager));
        }
    }

    /// <summary>
    /// Marks the end of the calibration half of the run; the cell plate half follows.
    /// </summary>
    public class RunningCalibrationCompleteState : IXFeStateBase
    {
        private AutomationStateMachine stateManager;

        public RunningCalibrationCompleteState(AutomationStateMachine stateManager)
        {
            this.stateManager = stateManager;
            this.stateManager.State = XFeState.CalibrationComplete;
            this.stateManager.Status = "Finished Calibration";
            TraceHelper.WriteInfo("Constructor; Creating RunningCalibrationCompleteState");
        }

        public void ChangeState(AutomationTransition transition)
        {
            // Enters the cell plate phase, which repeats the ready, waiting, loaded pattern used
            // for the calibrant.
            this.stateManager.SwitchState(new RunningWaitingForReadyToLoadCellPlateState(this.stateManager));
        }
    }


    /// <summary>
    /// Reports State ReadyToLoadCellPlate while the operator prepares the cell plate.
    /// </summary>
    public class RunningWaitingForReadyToLoadCellPlateState : IXFeStateBase
    {
        private AutomationStateMachine stateManager;

        public RunningWaitingForReadyToLoadCellPlateState(AutomationStateMachine stateManager)
        {
            this.stateManager = stateManager;
            this.stateManager.State = XFeState.ReadyToLoadCellPlate;
            this.stateManager.Status = "Ready to Load Cell Plate";
            TraceHelper.WriteInfo("Constructor; Creating RunningWaitingForReadyToLoadCellPlateState");
        }

        /// <summary>Chages the state when the Load button is pushed.</summary>
        public void ChangeState(AutomationTransition transition)
        {
            // Moves to the step that waits for the cell plate to be placed.
            this.stateManager.SwitchState(new RunningWaitingForLoadCellPlateState(this.stateManager));
        }
    }


    /// <summary>
    /// Waiting for the cell plate; State is WaitingForCellPlateLoad.
    /// </summary>
    public class RunningWaitingForLoadCellPlateState : IXFeStateBase
    {
        private AutomationStateMachine stateManager;

        public RunningWaitingForLoadCellPlateState(AutomationStateMachine stateManager)
        {
            this.stateManager = stateManager;
            this.stateManager.State = XFeState.WaitingForCellPlateLoad;
            this.stateManager.Status = "Waiting for Cell Plate";
            TraceHelper.WriteInfo("Constructor; Creating RunningWaitingForLoadCellPlateState");
        }

        public void ChangeState(AutomationTransition transition)
        {
            // The next event is taken as the cell plate being loaded.
            this.stateManager.SwitchState(new RunningLoadCellPlateState(this.stateManager));
        }
    }


    /// <summary>
    /// Cell plate loaded and the assay measuring; its Status text is the same one RunningState
    /// sets, so callers must read State to tell the two apart.
    /// </summary>
    public class RunningLoadCellPlateState : IXFeStateBase
    {
        private AutomationStateMachine stateManager;

        public RunningLoadCellPlateState(AutomationStateMachine stateManager)
        {
            this.stateManager = stateManager;
            this.stateManager.State = XFeState.CellPlateLoaded;
            this.stateManager.Status = "Running";
            TraceHelper.WriteInfo("Constructor; Creating RunningLoadCellPlateState");
        }

        public void ChangeState(AutomationTransition transition)
        {
            // The next event ends the measurement and starts the unload sequence.
            this.stateManager.SwitchState(new RunningWaitingForReadyToStripCartridgeState(this.stateManager));
        }
    }


    /// <summary>
    /// First unload step, reporting ReadyToUnloadCartridge; AssayCancelledState also enters the
    /// chain here.
    /// </summary>
    public class RunningWaitingForReadyToStripCartridgeState : IXFeStateBase
    {
        private AutomationStateMachine stateManager;

        public RunningWaitingForReadyToStripCartridgeState(AutomationStateMachine stateManager)
        {
            this.stateManager = stateManager;
            this.stateManager.State = XFeState.ReadyToUnloadCartridge;
            this.stateManager.Status = "Ready to Unload Cartridge";
            TraceHelper.WriteInfo("Constructor; Creating RunningWaitingForReadyToStripCartridgeState");

        }

        public void ChangeState(AutomationTransition transition)
        {
            // Moves to the step that waits for the cartridge to be removed.
            this.stateManager.SwitchState(new RunningWaitingForStripCartridgeState(this.stateManager));
        }
    }


    /// <summary>
    /// Waiting for the cartridge to be removed; State is WaitingForCartridgeUnload.
    /// </summary>
    public class RunningWaitingForStripCartridgeState : IXFeStateBase
    {
        private AutomationStateMachine stateManager;

        public RunningWaitingForStripCartridgeState(AutomationStateMachine stateManager)
        {
            this.stateManager = stateManager;
            this.stateManager.State = XFeState.WaitingForCartridgeUnload;
            this.stateManager.Status = "Waiting for Unload Cartridge";
            TraceHelper.WriteInfo("Constructor; Creating RunningWaitingForStripCartridgeState");
        }

        public void ChangeState(AutomationTransition transition)
        {
            // The next event is taken as the unload having started.
            this.stateManager.SwitchState(new RunningStripCartridgeState(this.stateManager));
        }
    }


    /// <summary>
    /// Reports CartridgeUnloaded while the cartridge and plate are being taken out.
    /// </summary>
    public class RunningStripCartridgeState : IXFeStateBase
    {
        private AutomationStateMachine stateManager;

        public RunningStripCartridgeState(AutomationStateMachine stateManager)
        {
            this.stateManager = stateManager;
            this.stateManager.State = XFeState.CartridgeUnloaded;
            this.stateManager.Status = "Unloading Cartridge and Plate";
            TraceHelper.WriteInfo("Constructor; Creating RunningStripCartridgeState");

        }

        public void ChangeState(AutomationTransition transition)
        {
            // Any event here marks the assay as finished.
            this.stateManager.SwitchState(new RunningCompleteState(this.stateManager));
        }
    }


    /// <summary>
    /// Assay finished; State is AssayComplete.
    /// </summary>
    public class RunningCompleteState : IXFeStateBase
    {
        private AutomationStateMachine stateManager;

        public RunningCompleteState(AutomationStateMachine stateManager)
        {
            this.stateManager = stateManager;
            this.stateManager.State = XFeState.AssayComplete;
            this.stateManager.Status = "Assay Finished";
            TraceHelper.WriteInfo("Constructor; Creating RunningCompleteState");

        }

        public void ChangeState(AutomationTransition transition)
        {
            // One more event is needed before the machine returns to Ready.
            this.stateManager.SwitchState(new ReadyRunCompleteState(this.stateManager));
        }
    }


    /// <summary>
    /// Final step of a run, reporting Completed before the machine goes back to Ready.
    /// </summary>
    public class ReadyRunCompleteState : IXFeStateBase
    {
        private AutomationStateMachine stateManager;

        public ReadyRunCompleteState(AutomationStateMachine stateManager)
        {
            this.stateManager = stateManager;
            this.stateManager.State = XFeState.Completed;
            this.stateManager.Status = "Assay Completed!";
            TraceHelper.WriteInfo("Constructor; Creating ReadyRunCompleteState");

        }

        public void ChangeState(AutomationTransition transition)
        {
            // Closes the loop: the next run starts again from ReadyState.
            this.stateManager.SwitchState(new ReadyState(this.stateManager));
        }
    }


    /// <summary>
    /// Entered after a cancel; none of the linear states switches here. Unlike the others it picks
    /// its successor from the transition, and any transition other than the four checked below
    /// leaves the machine in this state.
    /// </summary>
    public class AssayCancelledState : IXFeStateBase
    {
        private AutomationStateMachine stateManager;

        public AssayCancelledState(AutomationStateMachine stateManager)
        {
            this.stateManager = stateManager;
            this.stateManager.State = XFeState.Cancelled;
            this.stateManager.Status = "Assay Cancelled!" ;
            TraceHelper.WriteInfo("Constructor; Creating AssayCancelledState"); 
        }

        /// <summary>
        /// Changes the state.
        /// </summary>
        /// <param name="transition">The transition.</param>
        public void ChangeState(AutomationTransition transition)
        {
            // CalibrationDone returns straight to Ready, skipping the cartridge unload steps; the
            // return keeps the second check from running.
            if (transition ==  AutomationTransition.CalibrationDone)
            {
                this.stateManager.SwitchState(new ReadyState(this.stateManager));
                return;
            }
            
            // These three events lead into the unload sequence at ReadyToUnloadCartridge. Example:
            // AssayLoaded while cancelled switches to ReadyToUnloadCartridge, and five further
            // events step through WaitingForCartridgeUnload, CartridgeUnloaded, AssayComplete and
            // Completed back to Ready.
            if (transition == AutomationTransition.AssayDone ||
                transition == AutomationTransition.CalibrationLoaded ||
                transition == AutomationTransition.AssayLoaded
            )
            {
                this.stateManager.SwitchState(new RunningWaitingForReadyToStripCartridgeState(this.stateManager));
            }
        }
    }

}
