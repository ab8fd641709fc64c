/*
 * Declares two Prism aggregator events, each carrying the affected StrategyBase: one for a removed
 * condition and one for a strategy name change.
 */
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain.Assay.Strategies;

namespace Xfe.View.Base.Events
{
	public class StrategyConditionRemovedEvent : CompositePresentationEvent<StrategyBase>
	{
		
	}

	public class StrategyNameChangeEvent : CompositePresentationEvent<StrategyBase>
	{

	}
}
