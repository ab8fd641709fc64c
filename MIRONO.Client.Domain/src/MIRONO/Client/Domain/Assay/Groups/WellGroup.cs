/*
 * Describes a group of wells: a display color, control-type flags, a lock flag, a name with an
 * optional control label, an ordering number, a free tag object and up to four conditions. The
 * name and the label are stored separately and joined on read, so the order in which they are set
 * matters. DeepClone copies the group and deep-clones each condition that is present.
 */
using System;
using MIRONO.Client.Domain.Assay.Groups.Conditions;

using MIRONO.Infrastructure.Interfaces.Assay;

namespace MIRONO.Client.Domain.Assay.Groups
{
    public class WellGroup : IdObjectBase, IWellGroup, IDisposable
    {
        #region Private fields

        /// <summary>
        /// The constructor sets three bytes, all zero; the setter accepts any array or null.
        /// </summary>
        private byte[] _groupColor;
        private bool _isBackground;
        private bool _isPositiveControl;
        private bool _isNegativeControl;
        private bool _isVehicleControl;
        private bool _isRotenoneControl;
        private bool _isLocked;
        private string _groupName;
        /// <summary>
        /// Starts as an empty string so that GroupName reads as the bare name. With no name and no
        /// label the getter returns an empty string, since concatenating null and "" gives "".
        /// </summary>
        private string _controlLabel = string.Empty;
        private int _ordinal;
        private object _tag;
        private InjectionCondition _injectionCondition;
        private BioMaterialCondition _bioMaterialCondition;
        private RunningMediaCondition _runningMediaCondition;
        private PretreatmentCondition _pretreatmentCondition;

        #endregion

        #region Constructors

        public WellGroup()
        {
            GroupColor = new byte[3];
        }

        #endregion

        #region Public Properties and Methods

        /// <summary>
        /// Does nothing; the conditions are not disposed here.
        /// </summary>
        public void Dispose()
        {
        }

        public byte[] GroupColor
        {
            get { return _groupColor; }
            set { _groupColor = value; }
        }

        public bool IsBackground
        {
            get { return _isBackground; }
            set { _isBackground = value; }
        }

        public bool IsPositiveControl
        {
            get { return _isPositiveControl; }
            set { _isPositiveControl = value; }
        }

        public bool IsNegativeControl
        {
            get { return _isNegativeControl; }
            set { _isNegativeControl = value; }
        }

        public bool IsVehicleControl
        {
            get { return _isVehicleControl; }
            set { _isVehicleControl = value; }
        }

        public bool IsRotenoneControl
        {
            get { return _isRotenoneControl; }
            set { _isRotenoneControl = value; }
        }


        public bool IsLocked
        {
            get { return _isLocked; }
            set { _isLocked = value; }
        }

        /// <summary>
        /// The getter returns the name with ControlLabel appended and the setter drops a trailing
        /// ControlLabel before storing the base name, so reading a value and writing it back keeps
        /// one label. For example, "Ctrl(+)" with the label "(+)" is stored as "Ctrl".
        /// </summary>
        public string GroupName
        {
            get { return _groupName + _controlLabel; }
            set
            {
                // Null is stored as null, and an empty label leaves the value unchanged.
                _groupName = !string.IsNullOrEmpty(_controlLabel) && value != null && value.EndsWith(_controlLabel, StringComparison.Ordinal)
                    ? value.Substring(0, value.Length - _controlLabel.Length)
                    : value;
            }
        }

        /// <summary>
        /// Changing the label does not rewrite the stored name. For example, setting ControlLabel
        /// to "(+)" and then GroupName to "Ctrl(+)" stores "Ctrl". Setting GroupName to "Ctrl(+)"
        /// first and the label afterwards makes GroupName read "Ctrl(+)(+)".
        /// </summary>
        public string ControlLabel
        {
            get { return _controlLabel; }
            set { _controlLabel = value; }
        }

        public int Ordinal
        {
            get { return _ordinal; }
            set { _ordinal = value; }
        }

        /// <summary>
        /// Holds any object; DeepClone shares it with the clone.
        /// </summary>
        public object Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        public InjectionCondition InjectionCondition
        {
            get { return _injectionCondition; }
            set { _injectionCondition = value; }
        }

        public BioMaterialCondition BioMaterialCondition
        {
            get { return _bioMaterialCondition; }
            set { _bioMaterialCondition = value; }
        }

        public RunningMediaCondition RunningMediaCondition
        {
            get { return _runningMediaCondition; }
            set { _runningMediaCondition = value; }
        }

        public PretreatmentCondition PretreatmentCondition
        {
            get { return _pretreatmentCondition; }
            set { _pretreatmentCondition = value; }
        }

        /// <summary>
        /// MemberwiseClone gives the copy the same GroupColor array and Tag object as the original,
        /// so changing a color byte on one changes both. Only the four conditions are replaced by
        /// their own deep clones, and a null condition stays null.
        /// </summary>
        public object DeepClone()
        {
            var wellGroup = (WellGroup) this.MemberwiseClone();

            if (InjectionCondition != null)
                wellGroup.InjectionCondition = (InjectionCondition) InjectionCondition.DeepClone();

            if (BioMaterialCondition != null)
                wellGroup.BioMaterialCondition = (BioMaterialCondition) BioMaterialCondition.DeepClone();

            if (RunningMediaCondition != null)
                wellGroup.RunningMediaCondition = (RunningMediaCondition) RunningMediaCondition.DeepClone();

            if (PretreatmentCondition != null)
                wellGroup.PretreatmentCondition = (PretreatmentCondition) PretreatmentCondition.DeepClone();

            return wellGroup;
        }

        #endregion
    }
}
