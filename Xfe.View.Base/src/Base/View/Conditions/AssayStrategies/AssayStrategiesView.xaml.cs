/*
 * Code-behind for a WPF view that edits assay strategies, titration compounds and their
 * concentrations. Most handlers find the AssayStrategiesViewModel in DataContext and pass clicks,
 * selections and edits to it, while selection changes are published through the Prism event
 * aggregator. Renaming in the compound tree is a three-step sequence: PreviewEditStarted records
 * the old values and a snapshot of the existing names, PreviewEdited rejects unchanged or
 * duplicate compound names, and Edited sends the old and new values to the view model. Compound
 * colors are taken in order from a fixed list, skipping colors the view model reports as in use. A
 * template selector picks the edit template for each tree item by its type.
 */
namespace Xfe.View.Base.View.Conditions.AssayStrategies
{
   using System;
   using System.Collections.Generic;
   using System.Diagnostics.CodeAnalysis;
   using System.Linq;
   using System.Windows;
   using System.Windows.Controls;
   using System.Windows.Documents;
   using System.Windows.Input;
   using System.Windows.Media;
   using Infragistics.Controls.Editors;
   using Microsoft.Practices.Prism.Events;
   using CommonServiceLocator;
   using Telerik.Windows;
   using Telerik.Windows.Controls;
   using Telerik.Windows.Controls.TreeView;
   using Xceed.Wpf.Toolkit;
   using MIRONO.Client.Domain;
   using MIRONO.Client.Domain.Assay.Titration;
   using MIRONO.Infrastructure;
   using MIRONO.Infrastructure.Events;
   using MIRONO.Infrastructure.Helpers;
   using MIRONO.Infrastructure.Interfaces.Services;
   using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions;

   /// <summary>
   /// Interaction logic for AssayStrategiesView.xaml
   /// </summary>
   public partial class AssayStrategiesView : UserControl
   {
      /// <summary>
      /// Holds the tree item most recently reported by CompoundTree_Selected.
      /// </summary>
      private RadTreeViewItem _selectedItem;

      private IEventAggregator _eventAggregator;

      /// <summary>
      /// Resolved from the service locator on first access and cached after that; the constructor
      /// subscribes through it, so resolution happens during construction.
      /// </summary>
      protected IEventAggregator EventAggregator
      {
         get
         {
            return _eventAggregator ?? (_eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>());
         }
      }

      /// <summary>
      /// Set back to true every time a titrate color refresh event arrives.
      /// </summary>
      private bool firstColorPick = true;

      #region private fields

      private List<ColorPatch> RecyclePalette;

      private List<ColorPatch> ReservePalette;

      /// <summary>
      /// Reset to zero after a successful delete of all groups.
      /// </summary>
      private int _replacementCounter;

      /// <summary>
      /// Ordered candidate colors for new compounds. GetRemainingColors keeps this order, so the
      /// next color offered is the first entry not in use. The first entry also seeds the picker's
      /// recent colors and is the fallback when every entry is taken.
      /// </summary>
      private string[] ColorProgression = new string[]
         {
            "#F55044",
            "#EB3674",
            "#7345C4",
            "#4C5EC1",
            "#00CFE9",
            "#00A596",
            "#5CB860",
            "#98CA5E",
            "#FFED48",
            "#FFA21A",
            "#FF6230",
            "#FF30A0",
            "#1AFF1A",
            "#FF581A"
         };

      /// <summary>
      /// Concentration value captured at edit start and passed to UpdateConcentration together with
      /// the old name.
      /// </summary>
      private double _oldConcentrationValue = 0.0;

      /// <summary>
      /// An empty string means no compound rename is pending; CompoundTree_PreviewEdited and
      /// CompoundTree_Edited do nothing for compounds until PreviewEditStarted sets this.
      /// </summary>
      private string _oldCompoundName = string.Empty;

      /// <summary>
      /// An empty string means no concentration edit is pending; cleared after the update is sent
      /// or when the edit is cancelled.
      /// </summary>
      private string _oldConcentrationName = string.Empty;

      /// <summary>
      /// Names of all compounds taken at edit start, including the name being edited.
      /// </summary>
      private List<string> _compoundNames;

      /// <summary>
      /// Backing field for DialogService; lazily resolved unless a value is assigned through the
      /// setter.
      /// </summary>
      private IDialogService _dialogService;

      #endregion private fields

      #region constructors

      /// <summary>
      /// Construct the AssayStrategiesView.
      /// </summary>
      public AssayStrategiesView()
      {
         InitializeComponent();
         this.Loaded += this.ViewLoaded;

         RecyclePalette = new List<ColorPatch>();

         _compoundNames = new List<string>();

         // On the device the titration form is shifted left by a negative margin; elsewhere it has
         // no margin.
         if (XfeSettings.IsRunningOnDevice)
         {
            TitrationForm.Margin = new Thickness(-157.0, 0.0, 0.0, 0.0);
         }
         else
         {
            TitrationForm.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);
         }

         DataContextChanged += this.OnDataContextChanged;

         EventAggregator.GetEvent<RequestTitrateColorRefreshEvent>().Subscribe(UpdateColor);
         // Seeds the picker's recent colors with the same string as ColorProgression[0].
         _colorPicker.RecentColors.Add(new ColorItem((Color)System.Windows.Media.ColorConverter.ConvertFromString("#F55044"), "#F55044"));
      }

      /// <summary>
      /// Ignores the flag it receives; when DataContext is not the view model nothing changes.
      /// </summary>
      private void UpdateColor(bool all)
      {
         if (!(this.DataContext is AssayStrategiesViewModel vm))
         {
            return;
         }

         firstColorPick = true;
      }

      #endregion constructors

      private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
      {
      }

      protected IDialogService DialogService
      {
         get
         {
            return _dialogService ?? (_dialogService = ServiceLocator.Current.GetInstance<IDialogService>());
         }
         set => _dialogService = value;
      }

      #region event handlers

      private void ViewLoaded(object sender, RoutedEventArgs e)
      {
      }
      #endregion event handlers

      /// <summary>
      /// When the clicked element is bound to a condition, that condition is made the selected item
      /// first, so removal acts on the clicked row. Otherwise the existing selection is removed.
      /// </summary>
      private void DeleteCondition(object sender, RoutedEventArgs e)
      {
         if (!(this.DataContext is AssayStrategiesViewModel vm))

         {
            return;
         }

         if (sender is FrameworkElement fe)
         {
            if (fe.DataContext is ConditionBaseViewModel basevm)
            {
               vm.SelectedStrategyItem = basevm;
            }
         }

         vm.ExecuteRemoveCondition(null);
      }

      /// <summary>
      /// Uses the same selection step as DeleteCondition, so duplication copies the clicked
      /// condition when one is bound to the sender.
      /// </summary>
      private void DuplicateCondition(object sender, RoutedEventArgs e)
      {
         if (!(this.DataContext is AssayStrategiesViewModel vm))
         {
            return;
         }

         if (sender is FrameworkElement fe)
         {
            if (fe.DataContext is ConditionBaseViewModel basevm)
            {
               vm.SelectedStrategyItem = basevm;
            }
         }

         vm.ExecuteDuplicationCondition(null);
      }

      /// <summary>
      /// Only the first added item is used, cast to AssayType; a change that adds nothing, such as
      /// clearing the selection, is ignored.
      /// </summary>
      private void AssayTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         AssayStrategiesViewModel vm = this.DataContext as AssayStrategiesViewModel;
         var items = e.AddedItems;
         if (items.Count == 0)
         {
            return;
         }

         vm.SelectedAssayType = (AssayType)items[0];
      }

      /// <summary>
      /// Uses the same pattern as the assay type combo: the first added item is cast to
      /// TitrateSource, and an empty addition is ignored.
      /// </summary>
      private void TitrateTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         AssayStrategiesViewModel vm = this.DataContext as AssayStrategiesViewModel;
         var items = e.AddedItems;
         if (items.Count == 0)
         {
            return;
         }

         vm.SelectedTitrateSource = (TitrateSource)items[0];
      }

      /// <summary>
      /// Starts in-place editing of the selected tree item, if there is one.
      /// </summary>
      private void CompoundTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
      {
         CompoundTree.SelectedContainer?.BeginEdit();
      }


      /// <summary>
      /// Focusing the tree unchecks the background toggle, and checking that toggle clears the tree
      /// selection, so the background and a compound are never selected at the same time.
      /// </summary>
      private void CompoundTree_GotFocus(object sender, RoutedEventArgs e)
      {
         this.BackgroundToggle.IsChecked = false;
      }

      /// <summary>
      /// Validates compound renames only. The unchanged-name check must come first because
      /// _compoundNames also contains the old name: renaming "A" to "A" cancels the edit quietly,
      /// while renaming "A" to "B" when "B" exists shows a warning and cancels. Marking the event
      /// handled and calling CancelEdit on the selected container rejects the edit.
      /// </summary>
      private void CompoundTree_PreviewEdited(Object sender, RadTreeViewItemEditedEventArgs e)
      {
         AssayStrategiesViewModel vm = this.DataContext as AssayStrategiesViewModel;

         var type = e.NewValue.GetType();

         if (type == typeof(TitrateCompound))
         {
            TitrateCompound newCompound = e.NewValue as TitrateCompound;

            if (!string.IsNullOrEmpty(_oldCompoundName))
            {
               if (_oldCompoundName == newCompound.CompoundName)
               {
                  e.Handled = true;
                  RadTreeViewItem temp = CompoundTree.SelectedContainer;
                  if (temp != null)
                  {
                     temp.CancelEdit();
                  }

                  return;
               }

               if (_compoundNames.Contains(newCompound.CompoundName))
               {
                  DialogService.ShowWarning(
                     "Compound name is not unique", 
                     "The name '" + newCompound.CompoundName + "' is already in use.  Enter a unique compound name.",
                     "OK");
                  e.Handled = true;
                  RadTreeViewItem temp = CompoundTree.SelectedContainer;
                  if (temp != null)
                  {
                     temp.CancelEdit();
                  }
               }
            }
         }
      }

      /// <summary>
      /// Sends the edit to the view model as an old/new pair, then clears the stored old name so a
      /// later edit cannot reuse it. ConditionsTree is refreshed even when no update was sent.
      /// </summary>
      private void CompoundTree_Edited(Object sender, RadTreeViewItemEditedEventArgs e)
      {
         AssayStrategiesViewModel vm = this.DataContext as AssayStrategiesViewModel;

         // Matches the exact runtime type, so a subclass of either model type is not handled.
         var type = e.NewValue.GetType();
         if (type == typeof(CompoundConcentration))
         {
            CompoundConcentration newConc = e.NewValue as CompoundConcentration;
            if (!string.IsNullOrEmpty(_oldConcentrationName))
            {
               vm.UpdateConcentration(_oldConcentrationName, _oldConcentrationValue, newConc);
               _oldConcentrationName = string.Empty;
            }
         }
         else if (type == typeof(TitrateCompound))
         {
            TitrateCompound newCompound = e.NewValue as TitrateCompound;
            if (!string.IsNullOrEmpty(_oldCompoundName))
            {
               vm.UpdateCompound(_oldCompoundName, newCompound);
               _oldCompoundName = string.Empty;
            }
         }

        this.ConditionsTree.Items.Refresh();
      }

      /// <summary>
      /// Rebuilds the name snapshot from vm.AllCompounds on every edit start, so the uniqueness
      /// check sees the current compounds.
      /// </summary>
      private void CompoundTree_PreviewEditStarted(object sender, RadTreeViewItemEditedEventArgs e)
      {
         AssayStrategiesViewModel vm = this.DataContext as AssayStrategiesViewModel;

         this._compoundNames.Clear();

         foreach (TitrateCompound tc in vm.AllCompounds)
         {
            this._compoundNames.Add(tc.CompoundName);
         }

         // The old values are recorded by exact type; PreviewEdited and Edited depend on these
         // fields being set here.
         var type = e.OldValue.GetType();

         if (type == typeof(CompoundConcentration))
         {
            CompoundConcentration oldConc = e.OldValue as CompoundConcentration;
            _oldConcentrationName = oldConc.DisplayName;
            _oldConcentrationValue = oldConc.Concentration;
         }
         else if (type == typeof(TitrateCompound))
         {
            TitrateCompound oldCompound = e.OldValue as TitrateCompound;
            _oldCompoundName = oldCompound.CompoundName;
         }
      }

      /// <summary>
      /// Clears both pending values so a later Edited call cannot apply stale names.
      /// </summary>
      private void CompoundTree_EditCanceled(Object sender, RadTreeViewItemEditedEventArgs e)
      {
         _oldConcentrationName = string.Empty;
         _oldCompoundName = string.Empty;
      }

      private void BackgroundToggle_Checked(object sender, RoutedEventArgs e)
      {
         // Acts only when the routed event is Checked; for any other routed event routed here it
         // does nothing.
         if (e.RoutedEvent.Name.Equals("Checked"))
         {
            CompoundTree.SelectedItem = null;
            // Clearing the tree selection first means no compound stays selected while the
            // background is reported as selected.
            EventAggregator.GetEvent<TitrateBackgroundSelectedEvent>().Publish(true);
         }
      }
      private void RadNumericUpDown_KeyDown(object sender, KeyEventArgs e)
      {
         this.HandleKey(e);
      }

      /// <summary>
      /// Lets only digits from the main row or the keypad, editing and navigation keys (Back,
      /// Delete, Tab, arrows), plus the decimal key for the current culture, reach the numeric box.
      /// Everything else is swallowed, including minus. The keypad Decimal key is accepted only
      /// when the culture separator is "."; with a "," culture only OemComma works. With any other
      /// separator there is no decimal key at all.
      /// </summary>
      private void HandleKey(KeyEventArgs e)
      {
         // The decimal separator is read from the current thread culture on each keystroke, so a
         // culture change takes effect at once.
         string numberDecimalStringValue =
             Convert.ToString(System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
         Key decimalkey = Key.None;
         if (numberDecimalStringValue == ",")
         {
            decimalkey = Key.OemComma;
         }
         else if (numberDecimalStringValue == ".")
         {
            decimalkey = Key.OemPeriod;
         }

         if ((((e.Key >= Key.D0) && (e.Key <= Key.D9)) || ((e.Key >= Key.NumPad0) && (e.Key <= Key.NumPad9))) ||
               KeyboardHelper.IsEditingKey(e.Key) ||
               ((e.Key == decimalkey) || ((e.Key == Key.Decimal) && (numberDecimalStringValue == "."))))
         {
            // Leaving the event unhandled lets the key reach the numeric control.
            e.Handled = false;
         }
         else
         {
            e.Handled = true;
         }
      }


      /// <summary>
      /// Occurs when a RadTreeViewItem is selected.
      /// </summary>
      /// <param name="sender">The RadTreeViewItem that was selected.</param>
      /// <param name="e">Routed event args.</param>
      private void CompoundTree_Selected(object sender, RadRoutedEventArgs e)
      {
         // The branch is chosen by text in FullPath. The concentration test runs first, so a path
         // containing both type names is treated as a concentration.
         RadTreeViewItem item = e.OriginalSource as RadTreeViewItem;
         _selectedItem = item;
         string path = item.FullPath;
         string compoundname = null;
         if (path.Contains("CompoundConcentration"))
         {
            CompoundConcentration conc = (item.Item) as CompoundConcentration;
            compoundname = conc.CompoundName;
            string selectedconc = conc.DisplayName;
            // Subscribers receive only the concentration's display name.
            EventAggregator.GetEvent<CompoundConcentrationSelectedEvent>().Publish(selectedconc);
         }
         else if (path.Contains("TitrateCompound"))
         {
            TitrateCompound compound = (item.Item) as TitrateCompound;
            compoundname = compound.CompoundName;
            if (compoundname != null)
            {
               // Carries the compound name and the display names of all its concentrations; a
               // compound with two concentrations yields two ConditionNames.
               CompoundSelectedEventArgs csea = new CompoundSelectedEventArgs { CompoundName = compoundname };
               csea.ConditionNames = new List<string>();
               foreach (CompoundConcentration conc in compound.TitrateConcentrations)
               {
                  csea.ConditionNames.Add(conc.DisplayName);
               }

               EventAggregator.GetEvent<CompoundSelectedChangeEvent>().Publish(csea);
            }
         }
      }
      /// <summary>
      /// After the user confirms, deletion acts on the view model's current compound through
      /// DeleteCurrentCompound, which takes no argument.
      /// </summary>
      private void DeleteButton_Click(object sender, RoutedEventArgs e)
      {
         AssayStrategiesViewModel avm = this.DataContext as AssayStrategiesViewModel;

         if (avm == null)
         {
            return;
         }

         var color = ((sender as Button).DataContext as TitrateCompound).CompoundColor;

         if (avm.ConfirmDeleteCompound())
         {
            avm.DeleteCurrentCompound();
         }
      }

      private void DeleteAllButton_Click(object sender, RoutedEventArgs e)
      {
         AssayStrategiesViewModel avm = this.DataContext as AssayStrategiesViewModel;

         if (avm == null)
         {
            return;
         }

         // The counter is reset only when DeleteAllGroups reports success.
         if (avm.DeleteAllGroups())
         {
            // Clear out the replacement counter...
            _replacementCounter = 0;
         }
      }

      /// <summary>
      /// Removes the in-use colors from ColorProgression while keeping its order, using LINQ Except
      /// with exact string comparison. If the first two entries are in use, the result starts with
      /// the third entry.
      /// </summary>
      private List<string> GetRemainingColors()
      {
         AssayStrategiesViewModel vm = this.DataContext as AssayStrategiesViewModel;
         var compoundColors = vm.GetCompoundColorsInUse();
         var colorList = new List<string>(this.ColorProgression);
         var availableColor = colorList.Except(compoundColors.ToArray());

         return new List<string>(availableColor);
      }

      /// <summary>
      /// Returns the first free color. When all fourteen entries are in use it falls back to the
      /// first entry, even though that color is taken.
      /// </summary>
      private Color GetNextColor()
      {
         var colors = this.GetRemainingColors();
         if (colors.Count > 0)
         {
            return (Color)System.Windows.Media.ColorConverter.ConvertFromString(colors[0]);
         }

         return (Color)System.Windows.Media.ColorConverter.ConvertFromString(this.ColorProgression[0]);
      }
      /// <summary>
      /// A one-element Except returns nothing when the picker's color text exactly matches a color
      /// in use, and an empty result means the color is taken. The match depends on
      /// SelectedColorText using the same string format as the stored colors.
      /// </summary>
      private bool CurrentColorInUse()
      {
         string[] val = new string[] { this._colorPicker.SelectedColorText };
         AssayStrategiesViewModel vm = this.DataContext as AssayStrategiesViewModel;
         var compoundColors = vm.GetCompoundColorsInUse();

         var availableColor = val.Except(compoundColors.ToArray());

         return !availableColor.Any();
      }

      /// <summary>
      /// Refuses to proceed with a color already in use. It creates the titration only when the
      /// compound is complete, then gives the picked color to the view model and moves the picker
      /// to the next free color. The group-limit check runs whether or not a titration was created.
      /// </summary>
      private void CreateTitration_Click(object sender, RoutedEventArgs e)
      {
         AssayStrategiesViewModel avm = this.DataContext as AssayStrategiesViewModel;

         if (avm == null)
         {
            return;
         }

         if (this.CurrentColorInUse())
         {
            DialogService.ShowWarning("Color In Use", "Selected color is already in use.", "Ok");
            return;
         }

         if (avm.CheckCompoundForCompletion())
         {
            avm.ExecuteCreateWizardTitrateCommand(null);

            avm.CompoundColor = this._colorPicker.SelectedColor;
            this._colorPicker.SelectedColor = this.GetNextColor();
         }

         avm.RefreshAllowGroupCreation();
         if (!avm.AllowGroupCreation)
         {
            DialogService.ShowWarning(
            "Maximum Groups",
            "The maximum of 99 groups, controls, and/or titrations has been met. You will not be able to add further items unless some are first removed.",
            "OK");
         }
      }

      /// <summary>
      /// Follows the same flow as CreateTitration_Click. The color is assigned and the picker
      /// advanced only if CompoundName is empty after the control is created.
      /// </summary>
      private void CreateControl_Click(object sender, RoutedEventArgs e)
      {
         AssayStrategiesViewModel avm = this.DataContext as AssayStrategiesViewModel;

         if (avm == null)
         {
            return;
         }

         if (this.CurrentColorInUse())
         {
            DialogService.ShowWarning("Color In Use", "Selected color is already in use.", "Ok");
            return;
         }

         if (avm.CheckCompoundForCompletion())
         {
            avm.ExecuteCreateWizardControlCommand(null);

            if (avm.CompoundName.Length == 0)
            {
               avm.CompoundColor = this._colorPicker.SelectedColor;
               this._colorPicker.SelectedColor = GetNextColor();               
            }
         }
         
         avm.RefreshAllowGroupCreation();
         if (!avm.AllowGroupCreation)
         {
            DialogService.ShowWarning(
            "Maximum Groups",
            "The maximum of 99 groups, controls, and/or titrations has been met. You will not be able to add further items unless some are first removed.",
            "OK");
         }
      }

      /// <summary>
      /// An empty numeric box is stored as a maximum concentration of zero.
      /// </summary>
      private void MaxConcentration_ValueChanged(object sender, Telerik.Windows.Controls.RadRangeBaseValueChangedEventArgs e)
      {
         if (maxConcentration.ContentText.Length == 0)
         {
            AssayStrategiesViewModel avm = this.DataContext as AssayStrategiesViewModel;
            if (avm == null)
            {
               return;
            }

            avm.MaxConcentration = 0;
         }
      }

      /// <summary>
      /// Pushes every picker change to the view model's CompoundColor; DataContext must be the view
      /// model when this runs.
      /// </summary>
      private void _colorPicker_OnSelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<Color> e)
      {
         (this.DataContext as AssayStrategiesViewModel).CompoundColor = e.NewValue;
      }
   }

   /// <summary>
   /// Class that chooses the template in the Titrate tree view based on the type of the model.
   /// </summary>
   public class TitrateTreeEditTemplateSelector : DataTemplateSelector
   {
      /// <summary>
      /// Gets or sets the template for a compound.
      /// </summary>
      public DataTemplate CompoundEditTemplate { get; set; }

      /// <summary>
      /// Gets or sets the template for a contentration.
      /// </summary>
      public DataTemplate TitratesEditTemplate { get; set; }

      /// <summary>
      /// Resolve the template based on the type of the item.
      /// </summary>
      /// <param name="item">
      /// The item to find a template for.
      /// </param>
      /// <param name="container">
      /// The container that will contain the template (not used).
      /// </param>
      /// <returns>
      /// Ther template.
      /// </returns>
      public override DataTemplate SelectTemplate(object item, DependencyObject container)
      {
         // Uses "is", so subclasses also get these templates; any other item returns null, which
         // leaves the default template choice to WPF.
         if (item is TitrateCompound)
         {
            return this.CompoundEditTemplate;
         }

         if (item is CompoundConcentration)
         {
            return this.TitratesEditTemplate;
         }

         return null;
      }
   }
}
