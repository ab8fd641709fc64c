using System.Collections.Generic;
using MIRONO.Client.Domain.Assay.Groups;

namespace MIRONO.Client.Domain.Assay.Titration
{
    /// <summary>A titrated compound as the compound list shows it: its name, its groups, and whether it is selected, excluded or hovered.</summary>
    public interface ITitrateCompound
    {
        List<WellGroup> AllGroups { get; set; }

        List<double?> AllConcentrations { get; set; }

        bool IsExcluded { get; set; }

        bool IsHover { get; set; }

        bool IsSelected { get; set; }

        string CompoundName { get; set; }
    }
}
