/*
 * Holds one condition's name together with the port contents it injects.
 */
using System.Collections.Generic;
using MIRONO.Client.Domain.Assay.Protocol;

namespace Xfe.View.Base.ViewModel.Protocol
{
  /// <summary>
  /// Being a struct, copies share the same InjectionContents list instance.
  /// </summary>
  public struct InjectionConditionSummary
  {
    public string ConditionName { get; set; }
    public List<PortContent> InjectionContents { get; set; }
  }
}
