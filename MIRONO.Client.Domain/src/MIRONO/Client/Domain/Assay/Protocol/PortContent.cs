/*
 * Describes what one injection port holds: a content name, a reagent, a concentration with its
 * unit, a solvent with its percentage, the port location and a lock flag. The properties store
 * values as given, with no checks or change notification.
 */
namespace MIRONO.Client.Domain.Assay.Protocol
{
    public class PortContent
    {
        private string _portContentName;
        private string _reagentName;
        private string _portConcentrationUnit;
        /// <summary>
        /// Nullable, like the solvent percentage, so a value can be left unset, which is distinct
        /// from zero.
        /// </summary>
        private double? _portConcentration;
        private string _solvent;
        private decimal? _solventPercentage;
        private PortLocations _portLocation;
        private bool _isLocked;

        /// <summary>
        /// A new content belongs to no port until PortLocation is set.
        /// </summary>
        public PortContent()
        {
            PortLocation = PortLocations.None;
        }

        public string PortContentName
        {
            get { return _portContentName; }
            set
            {
                _portContentName = value;
            }
        }

        public string ReagentName
        {
            get { return _reagentName; }
            set
            {
                _reagentName = value;
            }
        }

        public string PortConcentrationUnit
        {
            get { return _portConcentrationUnit; }
            set
            {
                _portConcentrationUnit = value;
            }
        }

        public double? PortConcentration
        {
            get { return _portConcentration; }
            set { _portConcentration = value; }
        }

        public string Solvent
        {
            get { return _solvent; }
            set
            {
                _solvent = value;
            }
        }

        public decimal? SolventPercentage
        {
            get { return _solventPercentage; }
            set
            {
                _solventPercentage = value;
            }
        }

        public PortLocations PortLocation
        {
            get { return _portLocation; }
            set
            {
                _portLocation = value;
            }
        }
        public bool IsLocked
        {
            get { return _isLocked; }
            set
            {
                _isLocked = value;
            }
        }

        /// <summary>
        /// Every field is a string, a nullable number, an enum or a bool, so this memberwise copy
        /// shares nothing that can be changed through the original; PortInjection.DeepClone uses it
        /// to copy each content.
        /// </summary>
        public PortContent ShallowClone()
        {
            return (PortContent)MemberwiseClone();
        }
    }
}
