using System.Collections.ObjectModel;
using MIRONO.Client.Domain.Assay.Protocol;

namespace MIRONO.Client.Domain.Assay.Strategies
{
    /// <summary>
    /// Container for Injection Port conditions / strategy.  Presumes 4 port format.
    /// </summary>
    public class InjectionStrategy : StrategyBase
    {
        public ObservableCollection<PortData> Ports { get; set; }

        /// <summary>
        /// Always builds exactly four unassociated ports, A to D, in that order; index i maps to
        /// the port location.
        /// </summary>
        public InjectionStrategy()
        {
            Ports = new ObservableCollection<PortData>();
            for (var i = 0; i < 4; i++)
            {
                var temp = new PortData();
                temp.IsAssociated = false;
                switch (i)
                {
                    case 0:
                        temp.PortLocation = PortLocations.A;
                        break;
                    case 1:
                        temp.PortLocation = PortLocations.B;
                        break;
                    case 2:
                        temp.PortLocation = PortLocations.C;
                        break;
                    case 3:
                        temp.PortLocation = PortLocations.D;
                        break;
                }
                Ports.Add(temp);
            }
        }

        /// <summary>
        /// The base clone is a MemberwiseClone, so the copy's Ports is rebuilt here as a separate
        /// collection of separate ports.
        /// </summary>
        public override object DeepClone()
        {
            var clone = (InjectionStrategy)base.DeepClone();
            clone.Ports = new ObservableCollection<PortData>();
            foreach (var port in Ports)
            {
                clone.Ports.Add(new PortData { IsAssociated = port.IsAssociated, PortLocation = port.PortLocation });
            }
            return clone;
        }
    }
}
