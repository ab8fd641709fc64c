/*
 * One step of the automation state machine, advanced by ChangeState.
 */
using MIRONO.Infrastructure.Events.AutomationService;

namespace XFeAutomationService
{
    public interface IXFeStateBase
    {
        void ChangeState(AutomationTransition transition);
    }
}
