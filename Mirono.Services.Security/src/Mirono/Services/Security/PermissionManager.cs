/*
 * Builds a fixed set of allowed operation names for a user name when the object is constructed,
 * and answers yes/no checks against that set. The constructor creates an empty set and passes the
 * name to LoadPermissionss. That method stores the name, grants two base entries to everyone, and
 * adds more entries only when the name exactly matches "admin", "operator" or "apps". Changing
 * User afterwards does not reload the set.
 */
using System.Collections.Generic;
using System.IO;

namespace Mirono.Services.Security
{
  public class PermissionManager
  {
    public string User { get; set; }
    private string Role { get; set; }
    /// <summary>
    /// Holds the granted operation names. The constructor fills it once, and CheckPermission treats
    /// a null set as granting nothing.
    /// </summary>
    HashSet<string> permissions = null;

    public PermissionManager(string user)
    {
      // The set has to exist before LoadPermissionss runs, because that method calls Clear and Add
      // on it directly.
      permissions = new HashSet<string>();
      LoadPermissionss(user);
    }


    /// <summary>
    /// This is a case-sensitive membership test using the set's default string comparer. For
    /// example, "RunAssay" is found for "operator", but "runassay" is not. A null operation returns
    /// false because null is never added.
    /// </summary>
    public bool CheckPermission(string operation)
    {
      if (permissions == null || !permissions.Contains(operation))
        return false;
      return true;
    }

    private void Dump(string permission)
    {
      // The file is opened in append mode and created if it does not exist. The using block
      // disposes the writer, so each call flushes its line and closes the file.
      using (StreamWriter s = new StreamWriter(@"C:\permissions.txt", true))
      {
        s.WriteLine(permission);
      }
    }

    private void LoadPermissionss(string user)
    {
      // The branches below compare against this stored name.
      User = user;
      permissions.Clear();
      // Every user gets these two entries, including null or unrecognised names that match no
      // branch.
      permissions.Add("Login");
      permissions.Add("ShowTemplates");
      // String == compares ordinally and case-sensitively, so "Admin" or " admin" fall through to
      // the base entries only.
      if(User == "admin")
      {
        permissions.Add("TemperatureWidget");
        permissions.Add("TrayWidget");
        permissions.Add("ProbeWidget");
        permissions.Add("ShowOptions");
        permissions.Add("ShowResults");
        permissions.Add("ShowCatalog");
        permissions.Add("ImportTemplateCommand");
        permissions.Add("DuplicateTemplateCommand");
        permissions.Add("ExportTemplateCommand");
        permissions.Add("RemoveTemplateCommand");
        permissions.Add("Browse");
        permissions.Add("AddLibraryItem");
        permissions.Add("SaveChanges");
        permissions.Add("CancelChanges");
        permissions.Add("RequestNavigation");
        // Adding an entry that is already present leaves a HashSet unchanged, so "Login" is still
        // stored once.
        permissions.Add("Login");
        permissions.Add("EnableChangeAnalysisViewMenu");
        permissions.Add("EnableSaveMenu");
        permissions.Add("EnableSaveAsMenu");
        permissions.Add("EnableModifyMenu");
        permissions.Add("EnableNormalizeMenu");
        permissions.Add("EnableAddMenu");
        permissions.Add("EnableExportMenu");
        permissions.Add("EnableSendToSummaryMenu");
        permissions.Add("EnableDesignSaveMenu");
        permissions.Add("EnableDesignSaveAsMenu");
        permissions.Add("EnableGroupDefinitionMenu");
        permissions.Add("EnablePlateMapMenu");
        permissions.Add("EnableProtocolMenu");
        permissions.Add("EnableReviewRunMenu");
        permissions.Add("GenerateGroups");
        permissions.Add("AddGroup");
        permissions.Add("CollapseExpandAll");
        permissions.Add("MoveDown");
        permissions.Add("MoveUp");
        permissions.Add("NewCondition");
        permissions.Add("ShowGraphOptionsDialog");
        permissions.Add("EnableShowAdvancedOptions");
        permissions.Add("RunAssay");
        permissions.Add("ShowInstructionEditPopup");
        permissions.Add("CancelRunningAssay");
        permissions.Add("PauseRunningAssay");
        permissions.Add("ShowProtocolPopup");
        permissions.Add("ShowOptionsDialog");
      }
      else if(User == "operator")
      {
        // The operator branch adds three entries, giving a total of five.
        permissions.Add("TemperatureWidget");
        permissions.Add("EnableReviewRunMenu");
        permissions.Add("RunAssay");
      }
      else if(User == "apps")
      {
        // This branch adds a subset of the admin entries. It omits the three widget entries and
        // the run-control entries such as CancelRunningAssay and PauseRunningAssay.
        permissions.Add("ShowResults");
        permissions.Add("ShowCatalog");
        permissions.Add("ImportTemplateCommand");
        permissions.Add("DuplicateTemplateCommand");
        permissions.Add("ExportTemplateCommand");
        permissions.Add("RemoveTemplateCommand");
        permissions.Add("Browse");
        permissions.Add("AddLibraryItem");
        permissions.Add("SaveChanges");
        permissions.Add("CancelChanges");
        permissions.Add("RequestNavigation");
        permissions.Add("Login");
        permissions.Add("EnableChangeAnalysisViewMenu");
        permissions.Add("EnableSaveMenu");
        permissions.Add("EnableSaveAsMenu");
        permissions.Add("EnableModifyMenu");
        permissions.Add("EnableNormalizeMenu");
        permissions.Add("EnableAddMenu");
        permissions.Add("EnableExportMenu");
        permissions.Add("EnableSendToSummaryMenu");
        permissions.Add("EnableDesignSaveMenu");
        permissions.Add("EnableDesignSaveAsMenu");
        permissions.Add("EnableGroupDefinitionMenu");
        permissions.Add("EnablePlateMapMenu");
        permissions.Add("EnableProtocolMenu");
        permissions.Add("EnableReviewRunMenu");
        permissions.Add("GenerateGroups");
        permissions.Add("AddGroup");
        permissions.Add("CollapseExpandAll");
        permissions.Add("MoveDown");
        permissions.Add("MoveUp");
        permissions.Add("NewCondition");
        permissions.Add("ShowGraphOptionsDialog");
        permissions.Add("RunAssay");
      }

    }

  }

}
