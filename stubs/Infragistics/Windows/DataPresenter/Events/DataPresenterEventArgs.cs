// Stand-in for the Infragistics WPF control set: arguments of the data grid's events (Infragistics.Windows.DataPresenter.Events).
using System;

namespace Infragistics.Windows.DataPresenter.Events
{
    /// <summary>Raised when the grid has made a field layout from its data source.</summary>
    public class FieldLayoutInitializedEventArgs : EventArgs
    {
        internal FieldLayoutInitializedEventArgs(FieldLayout fieldLayout)
        {
            FieldLayout = fieldLayout;
        }

        public FieldLayout FieldLayout { get; }
    }

    /// <summary>Raised when the records shown in the grid's view may have changed.</summary>
    public class RecordsInViewChangedEventArgs : EventArgs
    {
    }

    /// <summary>Raised before the field chooser is shown.</summary>
    public class FieldChooserOpeningEventArgs : EventArgs
    {
        internal FieldChooserOpeningEventArgs(FieldChooser fieldChooser)
        {
            FieldChooser = fieldChooser;
        }

        public FieldChooser FieldChooser { get; }
    }
}
