/*
 * Defines the record types that CsvHelper fills from rows of a plate-setup CSV, and the ClassMap
 * subclasses that bind each property to its column header. Every value is kept as a string or
 * bool, so numbers and dates stay as the text that was read. ControlData and TitrateData add small
 * checks: SetControlType turns the free-text group type into one of four flags, and ValidUnit
 * accepts five concentration units. WellFillInfo steps a well label across an 8-row by 12-column
 * grid. The titration, control and titrate maps are nested inside GroupDataMap, so callers reach
 * them through that class.
 */
using System;
using CsvHelper.Configuration;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions
{
    /// <summary>
    /// One row of general project details, read through AssayInformationMap.
    /// </summary>
    public class AssayInformation
    {
        public string ProjectName { get; set; }
        public string PI { get; set; }
        public string ProjectNumber { get; set; }
        public string PlatedBy { get; set; }
        public string PlatedOn { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// One row per group, read through GroupDataMap; the Pre fields describe a pretreatment and the
    /// A to D fields describe one compound for each injection port.
    /// </summary>
    public class GroupData
    {
        public string GroupName { get; set; }
        public string ControlGroupType { get; set; }
        public string Well { get; set; }
        public string MediaName { get; set; }
        public string MediaType { get; set; }
        public string MediaSource { get; set; }
        public string MediaLot { get; set; }
        public string MediaPreparedBy { get; set; }
        public string MediaPrepDate { get; set; }
        public string MediaSupplements { get; set; }
        public string Media_pH { get; set; }
        public string CellTypeName { get; set; }
        public string CellType { get; set; }
        public string SeedingDensity { get; set; }
        public string CellLot { get; set; }
        public string CellSource { get; set; }
        public string CellPreparedBy { get; set; }
        public string CellPrepDate { get; set; }
        public string CellPassage { get; set; }
        public string CellsThawed { get; set; }
        /// <summary>
        /// GroupDataMap binds no column to these five flags, so reading a row leaves them at their
        /// default of false.
        /// </summary>
        public bool IsPositiveControl { get; set; }
        public bool IsNegativeControl { get; set; }
        public bool IsVehicleControl { get; set; }
        public bool IsRotenoneControl { get; set; }
        public bool IsLocked { get; set; }
        public string PreName { get; set; }
        public string PreDescription { get; set; }
        public string PreCompound { get; set; }
        public string PreConcentration { get; set; }
        public string PreUnit { get; set; }
        public string PreSolvent { get; set; }
        public string PreSolventPercent { get; set; }
        public string InjName { get; set; }
        public string A_Compound { get; set; }
        public string A_Concentration { get; set; }
        public string A_Unit { get; set; }
        public string A_Solvent { get; set; }
        public string A_SolventPercent { get; set; }
        public string B_Compound { get; set; }
        public string B_Concentration { get; set; }
        public string B_Unit { get; set; }
        public string B_Solvent { get; set; }
        public string B_SolventPercent { get; set; }
        public string C_Compound { get; set; }
        public string C_Concentration { get; set; }
        public string C_Unit { get; set; }
        public string C_Solvent { get; set; }
        public string C_SolventPercent { get; set; }
        public string D_Compound { get; set; }
        public string D_Concentration { get; set; }
        public string D_Unit { get; set; }
        public string D_Solvent { get; set; }
        public string D_SolventPercent { get; set; }
    }

    /// <summary>
    /// One row per protocol command; the durations are seconds given as text, following the headers
    /// in ProtocolInformationMap.
    /// </summary>
    public class ProtocolData
    {
        public string CommandName { get; set; }
        public string CommandType { get; set; }
        public string Equilibrate { get; set; }
        public string Ports { get; set; }

        public string MixDuration { get; set; }
        public string WaitDuration { get; set; }
        public string MeasureDuration { get; set; }
        public string NumCycles { get; set; }
    }
    public class TitrationInformation
    {
        public string TitrationType { get; set; }
        public string Port { get; set; }
    }
    /// <summary>
    /// One control definition; Wells holds the raw cell text as written.
    /// </summary>
    public class ControlData
    {
        public string ControlName { get; set; }
        public string ControlGroupType { get; set; }
        public string Concentration { get; set; }
        public string Unit { get; set; }
        public string Solvent { get; set; }
        public string SolventPercent { get; set; }
        public string Wells { get; set; }
        /// <summary>
        /// ControlDataMap binds no column to these flags; SetControlType sets the four type flags
        /// from ControlGroupType.
        /// </summary>
        public bool IsPositiveControl { get; set; }
        public bool IsNegativeControl { get; set; }
        public bool IsVehicleControl { get; set; }
        public bool IsRotenoneControl { get; set; }
        public bool IsLocked { get; set; }

        /// <summary>
        /// Returns true when ControlGroupType names a known type, and sets exactly one flag in that
        /// case.
        /// </summary>
        public bool SetControlType()
        {
            // set control group type flag
            IsPositiveControl = false;
            IsNegativeControl = false;
            IsVehicleControl = false;
            IsRotenoneControl = false;

            // Lowercasing and stripping spaces makes the match forgiving: "Rot / AA" becomes
            // "rot/aa" and sets IsRotenoneControl, while "Veh" returns false. A null
            // ControlGroupType throws here.
            var Type = ControlGroupType.ToLower();
            Type = Type.Replace(" ", "");
            switch (Type)
            {
                case "vehicle": // vehicle control
                    IsVehicleControl = true;
                    break;
                case "positive": // positive control
                    IsPositiveControl = true;
                    break;
                case "negative": // negative control is "empty"
                    IsNegativeControl = true;
                    break;
                case "rot/aa": // rotenone/aa control
                    IsRotenoneControl = true;
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Exact, case-sensitive match against five units; "mm", " nM" with a space, or null all
        /// return false, as does a micro unit written with a plain u.
        /// </summary>
        public bool ValidUnit()
        {
            if (Unit == "µM" || Unit == "mM" || Unit == "pM" || Unit == "nM" || Unit == "M")
                return true;
            else
                return false;
        }
    }
    public class BackgroundWellsData
    {
        public string BackgroundWells { get; set; }
    }
    /// <summary>
    /// One titration compound; Concentration is read from the "Max Concentration" column, and
    /// NumDoses and DilutionFactor stay unparsed text.
    /// </summary>
    public class TitrateData
    {
        public string CompoundName { get; set; }
        public string Dilution { get; set; }    // Serial/Step
        public string DilutionFactor { get; set; }
        public string Concentration { get; set; }
        public string Unit { get; set; }
        public string Solvent { get; set; }
        public string SolventPercent { get; set; }
        public string Wells { get; set; }
        public string NumDoses{ get; set; }

        public bool ValidUnit()
        {
            if (Unit == "µM" || Unit == "mM" || Unit == "pM" || Unit == "nM" || Unit == "M")
                return true;
            else
                return false;
        }
    }
    /// <summary>
    /// Holds the label of the next well to fill; Well is the only field Next writes.
    /// </summary>
    public class WellFillInfo
    {
        public string Well;
        public bool IsVertical;
        public bool IsDecreasing;

        // Determine next well as user fills plate to eliminate need to select well after picking data file
        public void Next(int Row, int Column)
        {
            // Horizontal order moves along a row, and after column 11 goes to the start of the
            // next row; after the last well it goes back to row 0. For example Row 0, Column 11
            // becomes Row 1, Column 0, giving "B01".
            if (!IsVertical)
            {
                Column++;
                if (Column >= 12)
                {
                    Column = 0;
                    Row++;
                    if (Row >= 8)
                        Row = 0;
                }
            }
            else
            {
                // Vertical order moves down a column, and after row 7 goes to the top of the next
                // column; Row 7, Column 0 becomes Row 0, Column 1, giving "A02", and Row 7, Column
                // 11 goes back to "A01".
                Row++;
                if (Row >= 8)
                {
                    Row = 0;
                    Column++;
                    if (Column >= 12)
                        Column = 0;
                }
            }
            // The row letter is the character 65 plus Row, so row 0 is "A". The column is shown
            // one-based and padded to two digits: Row 2, Column 4 gives "C05", and Column 11 gives
            // "12" with no padding.
            Well = $@"{Convert.ToChar(65 + Row)}{((Column + 1) < 10 ? "0" : string.Empty)}{(Column + 1)}";
        }
    }
    /// <summary>
    /// Each Map without a Name call uses the property name as the header, so the CSV column must
    /// read exactly "Equilibrate" or "Ports".
    /// </summary>
    public sealed class ProtocolInformationMap : ClassMap<ProtocolData>
    {
        public ProtocolInformationMap()
        {
            Map(m => m.CommandName).Name("Command Name");
            Map(m => m.CommandType).Name("Command Type");
            Map(m => m.Equilibrate);
            Map(m => m.Ports);
            // The header text, including the "(sec)" suffix, must match the file exactly for the
            // value to bind.
            Map(m => m.MixDuration).Name("Mix Duration (sec)");
            Map(m => m.WaitDuration).Name("Wait Duration (sec)");
            Map(m => m.MeasureDuration).Name("Measure Duration (sec)");
            Map(m => m.NumCycles).Name("Num Cycles");
        }
    }
    public sealed class AssayInformationMap : ClassMap<AssayInformation>
    {
        public AssayInformationMap()
        {
            Map(m => m.ProjectName).Name("Project Name");
            // The short property PI is read from the "Principal Investigator" column.
            Map(m => m.PI).Name("Principal Investigator");
            Map(m => m.ProjectNumber).Name("Project Number");
            Map(m => m.PlatedBy).Name("Plated By");
            Map(m => m.PlatedOn).Name("Plated On");
            Map(m => m.Notes);
        }
    }
    public sealed class BackgroundWellsDataMap : ClassMap<BackgroundWellsData>
    {
        public BackgroundWellsDataMap()
        {
            // The whole list is read as one text cell; any splitting into wells is left to whoever
            // reads BackgroundWells.
            Map(m => m.BackgroundWells).Name("Background Wells");
        }
    }
    /// <summary>
    /// GroupDataMap binds each GroupData text property except ControlGroupType's flags; a header
    /// that differs from these strings leaves the property unset or fails the read, depending on
    /// the reader's configuration.
    /// </summary>
    public sealed class GroupDataMap : ClassMap<GroupData>
    {
        public GroupDataMap()
        {
            Map(m => m.GroupName).Name("Group Name");
            Map(m => m.ControlGroupType).Name("Control Group Type");
            Map(m => m.Well);
            Map(m => m.MediaName).Name("Media Name");
            Map(m => m.MediaType).Name("Media Type");
            Map(m => m.MediaSource).Name("Media Source");
            Map(m => m.MediaLot).Name("Media Lot Number");
            Map(m => m.MediaPreparedBy).Name("Media Prepared By");
            Map(m => m.MediaPrepDate).Name("Media Prep Date");
            Map(m => m.MediaSupplements).Name("Media Supplements");
            Map(m => m.Media_pH).Name("Media pH");
            Map(m => m.CellTypeName).Name("Cell Type Name");
            Map(m => m.CellType).Name("Cell Type");
            Map(m => m.SeedingDensity).Name("Seeding Density");
            Map(m => m.CellLot).Name("Cell Lot");
            Map(m => m.CellSource).Name("Cell Source");
            // These headers say "Cells" while the properties say "Cell", and CellPrepDate is read
            // from "Cells Prepared On".
            Map(m => m.CellPreparedBy).Name("Cells Prepared By");
            Map(m => m.CellPrepDate).Name("Cells Prepared On");
            Map(m => m.CellPassage).Name("Cells Passage");
            Map(m => m.CellsThawed).Name("Cells Thawed");
            Map(m => m.PreName).Name("Pretreat Name");
            Map(m => m.PreDescription).Name("Pretreat Description");
            Map(m => m.PreCompound).Name("Pretreat Compound");
            Map(m => m.PreConcentration).Name("Pretreat Concentration");
            Map(m => m.PreUnit).Name("Pretreat Unit");
            Map(m => m.PreSolvent).Name("Pretreat Solvent");
            Map(m => m.PreSolventPercent).Name("Pretreat Solvent %");
            Map(m => m.InjName).Name("Injection Name");
            Map(m => m.A_Compound).Name("Port A Compound");
            Map(m => m.A_Concentration).Name("Port A Concentration");
            Map(m => m.A_Unit).Name("Port A Unit");
            Map(m => m.A_Solvent).Name("Port A Solvent");
            Map(m => m.A_SolventPercent).Name("Port A Solvent %");
            Map(m => m.B_Compound).Name("Port B Compound");
            Map(m => m.B_Concentration).Name("Port B Concentration");
            Map(m => m.B_Unit).Name("Port B Unit");
            Map(m => m.B_Solvent).Name("Port B Solvent");
            Map(m => m.B_SolventPercent).Name("Port B Solvent %");
            Map(m => m.C_Compound).Name("Port C Compound");
            Map(m => m.C_Concentration).Name("Port C Concentration");
            Map(m => m.C_Unit).Name("Port C Unit");
            Map(m => m.C_Solvent).Name("Port C Solvent");
            Map(m => m.C_SolventPercent).Name("Port C Solvent %");
            Map(m => m.D_Compound).Name("Port D Compound");
            Map(m => m.D_Concentration).Name("Port D Concentration");
            Map(m => m.D_Unit).Name("Port D Unit");
            Map(m => m.D_Solvent).Name("Port D Solvent");
            Map(m => m.D_SolventPercent).Name("Port D Solvent %");

        }
        /// <summary>
        /// Nested inside GroupDataMap, so it is referenced as GroupDataMap.TitrationInformationMap;
        /// the header includes the parenthesised choice text.
        /// </summary>
        public sealed class TitrationInformationMap : ClassMap<TitrationInformation>
        {
            public TitrationInformationMap()
            {
                Map(m => m.TitrationType).Name("Titration Type(Pretreatment/Injection)");
                Map(m => m.Port).Name("Port");
            }
        }
        /// <summary>
        /// Maps only the descriptive columns; the control flags come from calling SetControlType
        /// after the row is read.
        /// </summary>
        public sealed class ControlDataMap : ClassMap<ControlData>
        {
            public ControlDataMap()
            {
                Map(m => m.ControlName).Name("Control Name");
                Map(m => m.ControlGroupType).Name("Control Group Type");
                Map(m => m.Wells);
                Map(m => m.Concentration);
                Map(m => m.Unit);
                Map(m => m.Solvent);
                Map(m => m.SolventPercent).Name("Solvent %");
            }
        }
        public sealed class TitrateDataMap : ClassMap<TitrateData>
        {
            public TitrateDataMap()
            {
                Map(m => m.CompoundName).Name("Compound Name");
                Map(m => m.Dilution).Name("Dilution (Serial/Step)");
                Map(m => m.DilutionFactor).Name("Dilution Factor");
                Map(m => m.Wells);
                // In this map Concentration comes from "Max Concentration", while ControlDataMap
                // reads a column named just "Concentration".
                Map(m => m.Concentration).Name("Max Concentration");
                Map(m => m.Unit);
                Map(m => m.Solvent);
                Map(m => m.SolventPercent).Name("Solvent %");
                // The header is the literal text "# Doses", including the hash sign and the space.
                Map(m => m.NumDoses).Name("# Doses");
            }
        }
    }
}
