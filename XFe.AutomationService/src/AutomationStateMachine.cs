/*
 * Checks each requested automation transition against the current XFeState, records rejected
 * requests in AutomationService.ErrorList, and passes accepted ones to the active state object
 * through its ChangeState. Start must run first to install a ReadyState; until then accepted
 * requests change nothing. State objects get a reference to this machine and can replace the
 * active state through SwitchState. The XFeState used for checks is only changed through the State
 * setter, so whatever sets it must keep it in step with the active state object.
 */
using System;
using MIRONO.Infrastructure.Events.AutomationService;
using MIRONO.Infrastructure.Diagnostics;

namespace XFeAutomationService
{
    public class AutomationStateMachine
    {
        #region Fields

        /// <summary>
        /// Static, so every AutomationStateMachine instance shares one active state, and Start or
        /// SwitchState on any instance replaces it for all.
        /// </summary>
        private static IXFeStateBase activeState;

        #endregion

        #region Properties

        private XFeState state;
        /// <summary>
        /// Request reads this value to decide legality; setting it does not touch activeState.
        /// </summary>
        public XFeState State
        {
            get { return state; }
            set
            {
                state = value;
            }
        }

        private string status;
        public string Status
        {
            get { return status; }
            set
            {
                status = value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Replaces any current active state with a fresh ReadyState bound to this instance, but
        /// leaves State and Status as they were.
        /// </summary>
        public void Start()
        {
            activeState = new ReadyState(this);

            TraceHelper.WriteInfo("Start; Starting Automation State Machine with state of type: " + activeState?.ToString());
        }

        /// <summary>
        /// Returns true when the action is allowed from the current State, or when it is
        /// EmergencyStop. For example, Ready with QuerySample is accepted and forwarded, while
        /// Ready with StartAssays is logged as illegal and returns false.
        /// </summary>
        public bool Request(AutomationTransition action)
        {
            bool isLegal = true;
            switch (state)
            {
                case XFeState.Ready:
                    if (action != AutomationTransition.QuerySample)
                        isLegal = false;
                    break;
                case XFeState.QueryingHost:
                    if (action != AutomationTransition.HostListed)
                        isLegal = false;
                    break;
                case XFeState.QueryingService:
                    if (action != AutomationTransition.SampleListed)
                        isLegal = false;
                    break;
                case XFeState.UserRequest:
                    if (action != AutomationTransition.SelectSample)
                        isLegal = false;
                    break;
                case XFeState.AssayPending:
                    if (action != AutomationTransition.StartAssays)
                        isLegal = false;
                    break;
                case XFeState.AutomationStarting:
                    if (action != AutomationTransition.PrepareInjector)
                        isLegal = false;
                    break;
                case XFeState.AwaitingSample:
                    if (action != AutomationTransition.InjectSample)
                        isLegal = false;
                    break;
                // SamplePrepped is one of several states that accept more than one action; any of
                // the three oven or timer events is accepted here.
                case XFeState.SamplePrepped:
                    switch (action)
                    {
                        case AutomationTransition.OvenTempReached:
                        case AutomationTransition.DelayTimerElapsed:
                        case AutomationTransition.OvenTempDisabled:
                            break;
                        default:
                            isLegal = false;
                            break;
                    }
                    break;
                case XFeState.SampleAliquoting:
                    if (action != AutomationTransition.StartOvenProgram)
                        isLegal = false;
                    break;
                case XFeState.OvenBaking:
                    if (action != AutomationTransition.StartAnalysis)
                        isLegal = false;
                    break;
                case XFeState.PopulatingSample:
                    switch (action)
                    {
                        case AutomationTransition.AssayComplete:
                        case AutomationTransition.AssayStop:
                        case AutomationTransition.AssayAborted:
                            break;
                        default:
                            isLegal = false;
                            break;
                    }
                    break;
                case XFeState.AwaitingAcknowledge:
                    if (action != AutomationTransition.AcknowledgeDisabled)
                        isLegal = false;
                    break;
                case XFeState.Discarding:
                    if (action != AutomationTransition.PrepareSample)
                        isLegal = false;
                    break;
                case XFeState.Cooldown:
                    switch (action)
                    {
                        case AutomationTransition.Cooled:
                            break;
                        default:
                            isLegal = false;
                            break;
                    }
                    break;
                case XFeState.Hold:
                    switch (action)
                    {
                        case AutomationTransition.ResumeAssay:
                        case AutomationTransition.CancelAssay:
                            break;
                        default:
                            isLegal = false;
                            break;
                    }
                    break;
                // UserPaused accepts the same assay-ending actions as PopulatingSample, plus
                // Cooled.
                case XFeState.UserPaused:
                    switch (action)
                    {
                        case AutomationTransition.AssayComplete:
                        case AutomationTransition.AssayStop:
                        case AutomationTransition.AssayAborted:
                        case AutomationTransition.Cooled:
                            break;
                        default:
                            isLegal = false;
                            break;
                    }
                    break;
                // A State with no case here accepts every action.
                default:
                    break;
            }

            // Always cancel assay in emergency
            if (action == AutomationTransition.EmergencyStop)
            {
                // EmergencyStop is checked after the switch, so it overrides an illegal result. No
                // error is logged, and ChangeState is not called on the old state, which is simply
                // replaced.
                activeState = new AssayCancelledState(this);
                return isLegal = true;
            }

            // The message records both the current State and the action, so rejected requests can
            // be traced later from ErrorList.
            if (!isLegal)
            {
                string message = 
                    String.Format("ERROR!!! Illegal Transition: Current State: {0}, Requested Action: {1}.", 
                        this.state.ToString(), action.ToString());

                AutomationService.ErrorList.Add(message);
            }

            // Before Start, activeState is null, so a legal request still returns true but nothing
            // is forwarded.
            if (activeState != null)
            {
                if (isLegal)
                    activeState.ChangeState(action);
            }
            return isLegal;
        }

        /// <summary>
        /// Swaps the shared active state without changing State, so the caller must update State
        /// separately for later checks to match.
        /// </summary>
        public void SwitchState(IXFeStateBase newState)
        {
            activeState = newState;
        }
        #endregion
    }
}
