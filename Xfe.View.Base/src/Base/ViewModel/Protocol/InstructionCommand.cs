/*
 * Four instruction kinds with explicit integer values, fixed regardless of order.
 */
namespace Xfe.View.Base.ViewModel.Protocol
{
	public enum InstructionCommand
	{
		Image = 0,
		Measure = 1,
		Injection = 2,
		Cycle = 3,
	};
}
