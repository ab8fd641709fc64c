using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Infragistics.DragDrop;
using CommonServiceLocator;
using Xceed.Wpf.Toolkit;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.View.Base.ViewModel;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Groups;

namespace Xfe.View.Base.View.Groups
{
    /// <summary>
    /// Interaction logic for AssayGroupsEditorListView.xaml
    /// </summary>
    public class AssayGroupsEditorListView : UserControl, IComponentConnector, IStyleConnector
    {
        private bool _contentLoaded;

        public AssayGroupsEditorListView()
        {
            InitializeComponent();

            Loaded += AssayGroupsEditorListView_Loaded;
        }

        private void AssayGroupsEditorListView_Loaded(object sender, RoutedEventArgs e)
        {
            groupsList.SelectionChanged += groupsList_SelectionChanged;
        }

        private void groupsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var assaygrps = this.DataContext as AssayGroupsViewModel;
                if (assaygrps != null)
                {
                    foreach (var grp in assaygrps.Groups)
                    {
                        if ( (false == grp.IsBackground) && (false == grp.IsEditLocked) )
                            grp.IsEditLocked = true;
                    }
                }
            }
            catch (Exception) { }
        }

        private void DeleteGroup(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as AssayGroupsViewModel;
            if (vm !=null)
            {
                if (sender is FrameworkElement && ((FrameworkElement) sender).DataContext is WellGroupBaseViewModel)
                {
                    var grp = ((FrameworkElement) sender).DataContext;
                    vm.ExecuteRemoveGroup(grp);
                }
                else
                {
                    vm.ExecuteRemoveGroup(null);
                }
            }
        }

        private void DuplicateGroup(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as AssayGroupsViewModel;
            if (vm != null)
            {
                if (sender is FrameworkElement && ((FrameworkElement) sender).DataContext is WellGroupBaseViewModel)
                {
                    var grp = ((FrameworkElement) sender).DataContext;
                    vm.ExecuteDuplicateGroup(grp);
                }
                else
                {
                    vm.ExecuteDuplicateGroup(null);
                }
            }
        }

        private void SetToNegativeControl(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as AssayGroupsViewModel;
            if (vm != null)
            {
                if (sender is FrameworkElement && ((FrameworkElement)sender).DataContext is WellGroupBaseViewModel)
                {
                    var grp = ((FrameworkElement)sender).DataContext;
                    vm.ExecuteSetToNegativeControlGroup(grp);
                }
                else
                {
                    vm.ExecuteSetToNegativeControlGroup(null);
                }
            }
        }

        private void SetToPositiveControl(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as AssayGroupsViewModel;
            if (vm != null)
            {
                if (sender is FrameworkElement && ((FrameworkElement)sender).DataContext is WellGroupBaseViewModel)
                {
                    var grp = ((FrameworkElement)sender).DataContext;
                    vm.ExecuteSetToPositiveControlGroup(grp);
                }
                else
                {
                    vm.ExecuteSetToPositiveControlGroup(null);
                }
            }
        }

        private void SetToVehicleControl(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as AssayGroupsViewModel;
            if (vm != null)
            {
                if (sender is FrameworkElement && ((FrameworkElement)sender).DataContext is WellGroupBaseViewModel)
                {
                    var grp = ((FrameworkElement)sender).DataContext;
                    vm.ExecuteSetToVehicleControlGroup(grp);
                }
                else
                {
                    vm.ExecuteSetToVehicleControlGroup(null);
                }
            }
        }
        
        private void SetToRotenoneControl(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as AssayGroupsViewModel;
            if (vm != null)
            {
                if (sender is FrameworkElement && ((FrameworkElement)sender).DataContext is WellGroupBaseViewModel)
                {
                    var grp = ((FrameworkElement)sender).DataContext;
                    vm.ExecuteSetToRotenoneControlGroup(grp);
                }
                else
                {
                    vm.ExecuteSetToRotenoneControlGroup(null);
                }
            }
        }
       
        private void RemoveControlGroup(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as AssayGroupsViewModel;
            if (vm != null)
            {
                if (sender is FrameworkElement && ((FrameworkElement)sender).DataContext is WellGroupBaseViewModel)
                {
                    var grp = ((FrameworkElement)sender).DataContext;
                    vm.ExecuteRemoveControlGroup(grp);
                }
                else
                {
                    vm.ExecuteRemoveControlGroup(null);
                }
            }
        }

        private void ApplyInjectionToAllGroup(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as AssayGroupsViewModel;
            if (vm != null)
            {
                if (sender is FrameworkElement && ((FrameworkElement)sender).DataContext is WellGroupBaseViewModel)
                {
                    var grp = ((FrameworkElement)sender).DataContext;
                    vm.ExecuteApplyInjectionToAllGroup(grp);
                }
                else
                {
                    vm.ExecuteApplyInjectionToAllGroup(null);
                }
            }
        }

        private void ApplyRunningMediaToAllGroup(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as AssayGroupsViewModel;
            if (vm != null)
            {
                if (sender is FrameworkElement && ((FrameworkElement)sender).DataContext is WellGroupBaseViewModel)
                {
                    var grp = ((FrameworkElement)sender).DataContext;
                    vm.ExecuteApplyRunningMediaToAllGroup(grp);
                }
                else
                {
                    vm.ExecuteApplyRunningMediaToAllGroup(null);
                }
            }
        }

        private void ApplyPretreatmentToAllGroup(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as AssayGroupsViewModel;
            if (vm != null)
            {
                if (sender is FrameworkElement && ((FrameworkElement)sender).DataContext is WellGroupBaseViewModel)
                {
                    var grp = ((FrameworkElement)sender).DataContext;
                    vm.ExecuteApplyPretreatmentToAllGroup(grp);
                }
                else
                {
                    vm.ExecuteApplyPretreatmentToAllGroup(null);
                }
            }
        }

        private void ApplyBioMaterialToAllGroup(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as AssayGroupsViewModel;
            if (vm != null)
            {
                if (sender is FrameworkElement && ((FrameworkElement)sender).DataContext is WellGroupBaseViewModel)
                {
                    var grp = ((FrameworkElement)sender).DataContext;
                    vm.ExecuteApplyBioMaterialToAllGroup(grp);
                }
                else
                {
                    vm.ExecuteApplyBioMaterialToAllGroup(null);
                }
            }
        }

        private void DragSource_Drop(object sender, DropEventArgs e)
        {
            try
            {
                var target = e.DropTarget as Border;
                var src = e.DragSource as Border;
                var vm = DataContext as AssayGroupsViewModel;
                if (null != target && null != src && null != vm)
                {
                    var tgtGroup = target.DataContext as WellGroupBaseViewModel;
                    var dragGroup = src.DataContext as WellGroupBaseViewModel;

                    if (null != dragGroup && null != tgtGroup && !tgtGroup.IsBackground && !dragGroup.IsLocked &&
                        !tgtGroup.IsLocked)
                        vm.Reorder(dragGroup.Ordinal, tgtGroup.Ordinal);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void DragSource_DragOver(object sender, DragDropMoveEventArgs e)
        {
            try
            {
                var target = e.DropTarget as Border;
                var src = e.DragSource as Border;
                var vm = DataContext as AssayGroupsViewModel;
                var targetgrp = target?.DataContext as WellGroupBaseViewModel;
                if (null == target || null == targetgrp || string.Compare(target.Name, "GrpFrame") != 0 || targetgrp.IsBackground)
                {
                    e.OperationType = OperationType.None;
                }
                else if (null != target && null != src && null != vm)
                {
                    e.OperationType = OperationType.Move;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void DragSource_DragLeave(object sender, DragDropEventArgs e)
        {
            try
            {
                var src = e.DragSource as Border;
                var vm = DataContext as AssayGroupsViewModel;
                if (null != src && null != vm)
                {
                    e.OperationType = OperationType.None;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void DragSource_DragStart(object sender, DragDropStartEventArgs e)
        {
            try
            {
                var src = e.DragSource as Border;
                if (null != src && (src.DataContext as WellGroupBaseViewModel).IsBackground)
                    e.Cancel = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void UIElement_OnPreviewKeyUp(object sender, KeyEventArgs e) { }

        private void UIElement_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter || e.Key == Key.Return)
                {
                    if (this.DataContext is AssayGroupsViewModel)
                    {
                        var txtBox = sender as TextBox;
                        var lbi = txtBox?.TemplatedParent as ListBoxItem;
                        var vm = lbi?.DataContext as WellGroupViewModel;
                        if ( vm != null )
                        {
                            vm.ExecuteToggleEditLock(null);
                            e.Handled = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) { }

        private void UIElement_OnLostFocus(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as AssayGroupsViewModel;
            if (vm != null)
            {
                if (sender is TextBox editBox)
                {
                    var lbi = editBox.TemplatedParent as ListBoxItem;
                    if (lbi?.DataContext is WellGroupViewModel groupInFocus)
                    {
                        var sameName = groupInFocus.GroupName_BeingEdited == groupInFocus.GroupName;

                        var dupFound = vm.Groups.All(x => x.GroupName.ToLower() !=
                            groupInFocus.GroupName_BeingEdited.ToLower().Trim()) | sameName;

                        if (dupFound)
                        {
                            groupInFocus.GroupName = groupInFocus.GroupName_BeingEdited;
                        }
                        else
                        {
                            var dialogSvc = ServiceLocator.Current.GetInstance<IDialogService>();
                            if (null != dialogSvc)
                            {
                                dialogSvc.ShowWarning("Duplicate Group Name",
                                    $"Group name '{editBox.Text}' already in use.", "Ok");
                            }
                        }

                        groupInFocus.GroupName_BeingEdited = "";
                    }
                }
            }
        }

        private void _colorPicker_OnLoaded(object sender, RoutedEventArgs e)
        {
            var colorPicker = (ColorPicker) sender;
            colorPicker.RecentColors.Add(new ColorItem(colorPicker.SelectedColor, colorPicker.SelectedColorText));
        }

        private void GroupsList_OnLoaded(object sender, RoutedEventArgs e)
        {
            (DataContext as AssayGroupsViewModel).PlateMap.ActiveGroup =
                (WellGroupViewModel) ((ListBox) sender).SelectedItem;
        }

        /// <summary>
        ///     InitializeComponent
        /// </summary>
        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            Application.LoadComponent(this, new Uri("/Xfe.View.Base;component/view/groups/assaygroupseditorlistview.xaml", UriKind.Relative));
        }
        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            if (connectionId == 16)
            {
                groupsList = (System.Windows.Controls.ListBox)target;
                groupsList.Loaded += new System.Windows.RoutedEventHandler(this.GroupsList_OnLoaded);
            }
            else
            {
                _contentLoaded = true;
            }
        }
        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IStyleConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    ((System.Windows.Controls.ComboBox)target).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.ComboBox_SelectionChanged);
                    return;
                case 2:
                    ((Infragistics.DragDrop.DragSource)(target)).Drop += new System.EventHandler<Infragistics.DragDrop.DropEventArgs>(this.DragSource_Drop);
                    ((Infragistics.DragDrop.DragSource)(target)).DragOver += new System.EventHandler<Infragistics.DragDrop.DragDropMoveEventArgs>(this.DragSource_DragOver);

                    ((Infragistics.DragDrop.DragSource)(target)).DragStart += new System.EventHandler<Infragistics.DragDrop.DragDropStartEventArgs>(this.DragSource_DragStart);
                    ((Infragistics.DragDrop.DragSource)(target)).DragLeave += new System.EventHandler<Infragistics.DragDrop.DragDropEventArgs>(this.DragSource_DragLeave);
                    return;
                case 3:
                    ((System.Windows.FrameworkElement)(target)).Loaded += new System.Windows.RoutedEventHandler(this._colorPicker_OnLoaded);
                    return;
                case 4:
                    ((System.Windows.Controls.TextBox)(target)).PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.UIElement_OnPreviewKeyDown);

                    ((System.Windows.Controls.TextBox)(target)).PreviewKeyUp += new System.Windows.Input.KeyEventHandler(this.UIElement_OnPreviewKeyUp);

                    ((System.Windows.Controls.TextBox)(target)).LostFocus += new System.Windows.RoutedEventHandler(this.UIElement_OnLostFocus);
                    return;
                case 5:
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.DeleteGroup);
                    return;
                case 6:
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.DuplicateGroup);
                    return;
                case 7:
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.SetToNegativeControl);
                    return;
                case 8:
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.SetToPositiveControl);
                    return;
                case 9:
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.SetToVehicleControl);
                    return;
                case 10:
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.SetToRotenoneControl);
                    return;
                case 11:
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.RemoveControlGroup);
                    return;
                case 12:
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ApplyInjectionToAllGroup);
                    return;
                case 13:
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ApplyBioMaterialToAllGroup);
                    return;
                case 14:
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ApplyPretreatmentToAllGroup);
                    return;
                case 15:
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ApplyRunningMediaToAllGroup);
                    return;
            }
        }
        internal System.Windows.Controls.ListBox groupsList;
    }
}
