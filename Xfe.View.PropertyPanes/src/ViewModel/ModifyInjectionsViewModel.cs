/*
 * Exposes up to four injection instructions of an assay protocol as editable names for a property
 * pane, and keeps a validity flag for each of the four slots. SetAssay loads the assay and raises
 * change notifications so that bound views read the names again. Each name property finds its
 * instruction by position among the protocol's InjectionInstruction entries. Uniqueness is checked
 * case-insensitively against every protocol instruction, not only the injections. ApplyChanges
 * stops at the first blank or duplicate injection name and marks the matching slots invalid,
 * SetValidity sets one slot's flag and re-clears other slots whose names are now unique, and
 * CancelChanges resets every flag.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using CommonServiceLocator;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;

using Xfe.View.Base.ViewModel;

namespace Xfe.View.PropertyPanes.ViewModel
{
  /// <summary>
  /// These are MEF export attributes. NonShared gives each importer its own instance, and the class
  /// is exported both as IAnalysisPropertyPane and under its own type.
  /// </summary>
  [ExportOrderMap("2")]
  [PartCreationPolicy(CreationPolicy.NonShared)]
  [Export(typeof(IAnalysisPropertyPane))]
  [Export(typeof(ModifyInjectionsViewModel))]
  public class ModifyInjectionsViewModel : AssayBaseViewModel, IAnalysisPropertyPane, IViewModel, IDisposable
  {
    /// <summary>
    /// These flags hold validity for slots 1 to 4 and start true, so no name shows as invalid until
    /// ApplyChanges or SetValidity marks it.
    /// </summary>
    private bool _valid1 = true;
    private bool _valid2 = true;
    private bool _valid3 = true;
    private bool _valid4 = true;
    public ModifyInjectionsViewModel()
    {
      Name = "Injection Names";
      Icon = "Injection_Icon_Dark";
    }
    void IAnalysisPropertyPane.SetAssay(IXfeAssay xfeAssay)
    {
      try
      {
        // Initialize runs before the notifications because those notifications make bindings read
        // names from Assay.Protocol again.
        Initialize(xfeAssay);
        RaisePropertyChanged<string>(() => Injection1);
        RaisePropertyChanged<string>(() => Injection2);
        RaisePropertyChanged<string>(() => Injection3);
        RaisePropertyChanged<string>(() => Injection4);
      }
      catch (Exception ex)
      {
        // A failure in Initialize or in the notifications goes to ExceptionHelper instead of
        // reaching the caller.
        ExceptionHelper.HandleException(ex);
      }
    }

    public string Injection1
    {
      get
      {
        string stringProperty = "";
        // The availability check keeps the positional index in range, so the getter returns an
        // empty string when there are too few injection instructions.
        if (IsInjection1Available)
        {
          // The filter keeps the InjectionInstruction entries in protocol order, and slot N reads
          // the Nth of them. For example, the protocol [Read, InjA, Wait, InjB] gives InjA for
          // Injection1 and InjB for Injection2.
          var choice = Assay.Protocol.Instructions.Where(i =>
                  i is InjectionInstruction).ToList()[0] as InjectionInstruction;
          if (choice != null) stringProperty = choice.InstructionName;
        }
        return stringProperty;
      }
      set
      {
        // The setter renames the instruction in place on the protocol object, then notifies the
        // view so it shows the new name.
        var choice = Assay.Protocol.Instructions.Where(i =>
                i is InjectionInstruction).ToList()[0] as InjectionInstruction;
        if (choice != null) choice.InstructionName = value;
        RaisePropertyChanged<string>(() => Injection1);
      }
    }

    public string Injection2
    {
      get
      {
        string stringProperty = "";
        if (IsInjection2Available)
        {
          // This is the same positional lookup as Injection1, using the second injection
          // instruction.
          var choice = Assay.Protocol.Instructions.Where(i =>
                  i is InjectionInstruction).ToList()[1] as InjectionInstruction;
          if (choice != null) stringProperty = choice.InstructionName;
        }
        return stringProperty;
      }
      set
      {
        var choice = Assay.Protocol.Instructions.Where(i =>
                i is InjectionInstruction).ToList()[1] as InjectionInstruction;
        if (choice != null) choice.InstructionName = value;
        RaisePropertyChanged<string>(() => Injection2);
      }
    }

    public string Injection3
    {
      get
      {
        string stringProperty = "";
        if (IsInjection3Available)
        {
          var choice = Assay.Protocol.Instructions.Where(i =>
                  i is InjectionInstruction).ToList()[2] as InjectionInstruction;
          if (choice != null) stringProperty = choice.InstructionName;
        }
        return stringProperty;
      }
      set
      {
        var choice = Assay.Protocol.Instructions.Where(i =>
                i is InjectionInstruction).ToList()[2] as InjectionInstruction;
        if (choice != null) choice.InstructionName = value;
        RaisePropertyChanged<string>(() => Injection3);
      }
    }

    public string Injection4
    {
      get
      {
        string stringProperty = "";
        if (IsInjection4Available)
        {
          var choice = Assay.Protocol.Instructions.Where(i =>
                  i is InjectionInstruction).ToList()[3] as InjectionInstruction;
          if (choice != null) stringProperty = choice.InstructionName;
        }
        return stringProperty;
      }
      set
      {
        var choice = Assay.Protocol.Instructions.Where(i =>
                i is InjectionInstruction).ToList()[3] as InjectionInstruction;
        if (choice != null) choice.InstructionName = value;
        RaisePropertyChanged<string>(() => Injection4);
      }
    }

    public bool IsInjection1Available
    {
      get
      {
        // Slot N counts as available when at least N injection instructions exist. With three
        // injections, slots 1 to 3 are available and slot 4 is not.
        return (Assay.Protocol.Instructions.Count(i =>
                i is InjectionInstruction) >= 1);
      }
    }
    public bool IsInjection2Available
    {
      get
      {
        return (Assay.Protocol.Instructions.Count(i =>
                i is InjectionInstruction) >= 2);
      }
    }
    public bool IsInjection3Available
    {
      get
      {
        return (Assay.Protocol.Instructions.Count(i =>
                i is InjectionInstruction) >= 3);
      }
    }
    public bool IsInjection4Available
    {
      get
      {
        return (Assay.Protocol.Instructions.Count(i =>
                i is InjectionInstruction) >= 4);
      }
    }
    public bool IsInjection1NameValid
    {
      get { return _valid1; }
    }

    public bool IsInjection2NameValid
    {
      get { return _valid2; }
    }
    public bool IsInjection3NameValid
    {
      get { return _valid3; }
    }
    public bool IsInjection4NameValid
    {
      get { return _valid4; }
    }
    /// <summary>
    /// Matches are counted because the name being checked is normally already held by its own
    /// instruction. For example, the names "Inj" and "INJ" give a count of 2, so the result is
    /// false.
    /// </summary>
    public bool CheckInstructionIsUnique(string newName)
    {
      // An empty name is reported as not unique, which ApplyChanges uses to detect blank names.
      if (newName.Length == 0) return false;

      var count = 0;
      foreach (var i in Assay.Protocol.Instructions)
        if (i.InstructionName.ToLower() == newName.ToLower())
          count++;

      // The name passes with zero matches or one match, the one match being the instruction
      // itself.
      return count < 2;
    }

    /// <summary>
    /// Every slot returns to valid, and the view is notified so it can clear its error marks.
    /// </summary>
    public void CancelChanges()
    {
      _valid1 = true;
      _valid2 = true;
      _valid3 = true;
      _valid4 = true;
      RaisePropertyChanged<bool>(() => IsInjection1NameValid);
      RaisePropertyChanged<bool>(() => IsInjection2NameValid);
      RaisePropertyChanged<bool>(() => IsInjection3NameValid);
      RaisePropertyChanged<bool>(() => IsInjection4NameValid);
    }
    public bool ApplyChanges()
    {
      // Injection names are checked in protocol order. The method returns true only when every
      // injection name is non-empty and unique.
      foreach (var choice in Assay.Protocol.Instructions.Where(i => i is InjectionInstruction).ToList())
      {
        var name = choice.InstructionName;
        if (!CheckInstructionIsUnique(name))
        {
          IDialogService dialogService = null;
          try
          {
            // Sometimes GetInstance fails and so does the session.
            dialogService = ServiceLocator.Current.GetInstance<IDialogService>();
            // An empty name fails CheckInstructionIsUnique through its length check, so this
            // branch chooses between the blank-name warning and the duplicate warning.
            if (String.IsNullOrEmpty(name))
            {
              dialogService.ShowWarning("Blank Instruction Name", "One or more of the instruction names have been left blank. Please provide a unique name for each instruction. (Note: Instruction names are not case sensitive.) ", "Ok");
            }
            else
            {
              dialogService.ShowWarning("Duplicate Instruction Name", "The name < " + name + " > is already used by an other instruction. Please modify the injection name. (Note: Instruction names are not case sensitive.) ", "Ok");
            }
            // Every slot whose current name matches the failing name, ignoring case, is flagged,
            // so both slots of a duplicate pair become invalid. An unavailable slot returns "", so
            // it matches only when the failing name is blank.
            if (name.ToLower() == Injection1.ToLower())
            { _valid1 = false; RaisePropertyChanged<bool>(() => IsInjection1NameValid); }

            if (name.ToLower() == Injection2.ToLower())
            { _valid2 = false; RaisePropertyChanged<bool>(() => IsInjection2NameValid); }

            if (name.ToLower() == Injection3.ToLower())
            { _valid3 = false; RaisePropertyChanged<bool>(() => IsInjection3NameValid); }

            if (name.ToLower() == Injection4.ToLower())
            { _valid4 = false; RaisePropertyChanged<bool>(() => IsInjection4NameValid); }
          }
          catch (Exception)
          {
            // When the dialog service lookup or a dialog throws, only a trace warning is written.
            // Flags not yet reached stay unchanged, and false is still returned.
            TraceHelper.WriteWarning("ApplyChanges; No dialog service.");
          }
          // The method returns on the first failing name without looking at later instructions.
          return false;
        }

      }
      return true;
    }
    /// <summary>
    /// Only ids 1 to 4 change a flag. When valid is true, each other slot that is flagged invalid
    /// is checked again and cleared if its name is now unique. For example, after slot 2 is renamed
    /// away from a duplicate "A" that slot 1 also holds, "A" occurs once and slot 1 becomes valid.
    /// </summary>
    public void SetValidity(int id, bool valid)
    {
      switch (id)
      {
        case 1:
          _valid1 = valid;
          RaisePropertyChanged<bool>(() => IsInjection1NameValid);
          break;
        case 2:
          _valid2 = valid;
          RaisePropertyChanged<bool>(() => IsInjection2NameValid);
          break;
        case 3:
          _valid3 = valid;
          RaisePropertyChanged<bool>(() => IsInjection3NameValid);
          break;
        case 4:
          _valid4 = valid;
          RaisePropertyChanged<bool>(() => IsInjection4NameValid);
          break;
      }

      // Only a change to valid triggers these rechecks, so setting a slot to false never clears
      // other slots.
      if (valid)
      {
        // For 2,3,4, check Injection1
        if ((id == 2) || (id == 3) || (id == 4))
        {
          if (!_valid1)
          {
            // A blank name fails this check, so a blank slot stays invalid.
            if (CheckInstructionIsUnique(Injection1))
            {
              _valid1 = true;
              RaisePropertyChanged<bool>(() => IsInjection1NameValid);
            }
          }
        }

        // For 1,3,4, check Injection2
        if ((id == 1) || (id == 3) || (id == 4))
        {
          if (!_valid2)
          {
            if (CheckInstructionIsUnique(Injection2))
            {
              _valid2 = true;
              RaisePropertyChanged<bool>(() => IsInjection2NameValid);
            }
          }
        }

        // For 1,2,4, check Injection3
        if ((id == 1) || (id == 2) || (id == 4))
        {
          if (!_valid3)
          {
            if (CheckInstructionIsUnique(Injection3))
            {
              _valid3 = true;
              RaisePropertyChanged<bool>(() => IsInjection3NameValid);
            }
          }
        }

        // For 1,2,3, check Injection4
        if ((id == 1) || (id == 2) || (id == 3))
        {
          if (!_valid4)
          {
            if (CheckInstructionIsUnique(Injection4))
            {
              _valid4 = true;
              RaisePropertyChanged<bool>(() => IsInjection4NameValid);
            }
          }
        }
      }
    }   
  }
}
