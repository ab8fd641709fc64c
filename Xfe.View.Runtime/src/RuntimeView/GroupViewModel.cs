/*
 * Exposes one well group's current measurement to bindings: a period index plus two data values
 * and their errors, copied from a DataPoint. When built without a WellGroup, through the
 * ordinal-only constructor, the name and colour fall back to "Unassigned" and {5,5,5}. Each setter
 * raises change notification only when the value actually differs.
 */
using Microsoft.Practices.Prism.ViewModel;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;

namespace RuntimeView
{
    public class GroupViewModel : NotificationObject
    {
        private int _ordinal;
        /// <summary>
        /// Null when built through the ordinal-only constructor; GroupName and GroupColor check for
        /// that case.
        /// </summary>
        private readonly WellGroup _wellGroup;
        private double _data1;
        private double _data2;
        private double _data1Error;
        private double _data2Error;
        private int _period;

        public GroupViewModel(WellGroup wellGroup)
        {
            _wellGroup = wellGroup;
            // The ordinal is copied once here, so later changes to wellGroup.Ordinal are not
            // reflected.
            _ordinal = wellGroup.Ordinal;
        }

        public GroupViewModel(WellGroup wellGroup, int measurementPeriod, DataPoint dataPoint)
        {
            _ordinal = wellGroup.Ordinal;
            _wellGroup = wellGroup;
            // With the first constructor, Period and all data values stay 0 until
            // SetCurrentMeasurment is called.
            SetCurrentMeasurment(measurementPeriod, dataPoint);
        }


        //used when a group well is chosen but the well is not being made into a group well group
        public GroupViewModel(int ordinal, int measurementPeriod, DataPoint dataPoint)
        {
            _ordinal = ordinal;
            SetCurrentMeasurment(measurementPeriod, dataPoint);
        }

        public WellGroup WellGroup => _wellGroup;

        public int Ordinal => _ordinal;

        public string GroupName => _wellGroup != null ? _wellGroup.GroupName : "Unassigned";

        /// <summary>
        /// The fallback returns a new array on each get.
        /// </summary>
        public byte[] GroupColor => _wellGroup != null ? _wellGroup.GroupColor : new byte[] { 5, 5, 5 };

        public double Data1
        {
            get { return _data1; }
            private set
            {
                // This is an exact double comparison. Because NaN never equals itself, assigning
                // NaN raises a notification every time.
                if (_data1 == value)
                    return;
                _data1 = value;
                RaisePropertyChanged(() => Data1);
            }
        }

        public double Data2
        {
            get { return _data2; }
            private set
            {
                if (_data2 == value)
                    return;
                _data2 = value;
                RaisePropertyChanged(() => Data2);
            }
        }

        public double Data1Error
        {
            get { return _data1Error; }
            private set
            {
                if (_data1Error == value)
                    return;
                _data1Error = value;
                RaisePropertyChanged(() => Data1Error);
            }
        }

        public double Data2Error
        {
            get { return _data2Error; }
            // Unlike the other setters, this one is public, so outside callers can change the
            // error value directly.
            set
            {
                if (_data2Error == value)
                    return;
                _data2Error = value;
                RaisePropertyChanged(()=> Data2Error);
            }
        }

        public int Period
        {
            get { return _period; }
            private set
            {
                if (_period == value)
                    return;
                _period = value;
                RaisePropertyChanged(()=> Period);
            }
        }

        /// <summary>
        /// Each property raises its own notification as it is assigned. A handler reacting to
        /// Period therefore still sees the old Data1 and Data2 values.
        /// </summary>
        public void SetCurrentMeasurment(int indexPosition, DataPoint dataPoint)
        {
            Period = indexPosition;
            Data1 = dataPoint.Data1;
            Data2 = dataPoint.Data2;
            Data1Error = dataPoint.DataError1;
            Data2Error = dataPoint.DataError2;
        }
    }
}
