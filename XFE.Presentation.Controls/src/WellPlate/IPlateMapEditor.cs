using MIRONO.Infrastructure.Commands;
using System.Windows;

namespace MIRONO.Presentation.Controls.WellPlate
{
    /// <summary>
    /// Allow commands to be invoked on the parent form.
    /// </summary>
    public interface IPlateMapEditor
    {        
        /// <summary>
        /// Commands invoked from the plate map, so it can select a whole row or column on the
        /// parent form.
        /// </summary>
        RelayCommand SelectRowCommand { get; }
        RelayCommand SelectColumnCommand { get; }
    }
}
