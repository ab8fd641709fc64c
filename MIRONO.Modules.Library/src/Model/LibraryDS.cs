// The library lists' data set, in the plainest typed-DataSet form its callers use: one table per catalog list (Compound, Media, CellLine, Pretreatments), typed rows and Add...Row methods.
using System;
using System.Data;

namespace MIRONO.Modules.Library.Model
{
    /// <summary>
    /// One table for each library list, named as the list view models name them.
    /// </summary>
    public class LibraryDS : DataSet
    {
        /// <summary>
        /// Tables are added in a fixed order, Tables[0] being Compound through Tables[3]
        /// Pretreatments; each can also be found by its name.
        /// </summary>
        public LibraryDS()
        {
            // This name becomes the root element when the set is written as XML.
            DataSetName = "LibraryDS";
            Tables.Add(new CompoundDataTable());
            Tables.Add(new MediaDataTable());
            Tables.Add(new CellLineDataTable());
            Tables.Add(new PretreatmentsDataTable());
        }

        /// <summary>
        /// A table whose rows are of type TRow; a null value given to Add...Row leaves the column empty.
        /// </summary>
        public abstract class LibraryDataTable<TRow> : DataTable where TRow : DataRow
        {
            /// <summary>
            /// The name passed here is the key for Tables["Compound"] and friends, and the element
            /// name of each row in XML.
            /// </summary>
            protected LibraryDataTable(string tableName)
                : base(tableName)
            {
            }

            /// <summary>
            /// Values are taken in column order, so each Add...Row must pass them in the order its
            /// constructor added the columns; AddCompoundRow puts workingConcentration third
            /// because WorkingConcentration is the third column. A value that doesn't fit its
            /// column's type makes the ItemArray assignment throw, and then no row is added.
            /// </summary>
            protected TRow AddRow(params object[] values)
            {
                // The cast holds only because NewRow calls NewRowFromBuilder, which every table
                // must override to return its own TRow; without that override, this cast throws.
                var row = (TRow)NewRow();
                row.ItemArray = values;
                // Rows.Add attaches the row in the Added state, so it counts among the data set's
                // changes until AcceptChanges.
                Rows.Add(row);
                return row;
            }

            /// <summary>
            /// The DataTable uses this type when it creates arrays of its rows, such as the result
            /// of Select.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(TRow);
            }
        }

        public class CompoundDataTable : LibraryDataTable<CompoundRow>
        {
            public CompoundDataTable()
                : base("Compound")
            {
                Columns.Add("Name", typeof(string));
                Columns.Add("CompoundName", typeof(string));
                // Concentration is a double while SolventPercentage is a decimal, and
                // AddCompoundRow takes the same types, so values are stored without conversion.
                Columns.Add("WorkingConcentration", typeof(double));
                Columns.Add("WorkingUnitMeasure", typeof(string));
                Columns.Add("Solvent", typeof(string));
                Columns.Add("SolventPercentage", typeof(decimal));
            }

            public CompoundRow AddCompoundRow(string name, string compoundName, double workingConcentration,
                string workingUnitMeasure, string solvent, decimal solventPercentage)
            {
                return AddRow(name, compoundName, workingConcentration, workingUnitMeasure, solvent, solventPercentage);
            }

            /// <summary>
            /// Every NewRow on this table goes through here, which is what makes its rows
            /// CompoundRow instances.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new CompoundRow(builder);
            }
        }

        /// <summary>
        /// The row constructors are internal, so code outside this assembly gets rows only from a
        /// table's NewRow or Add...Row.
        /// </summary>
        public class CompoundRow : DataRow
        {
            internal CompoundRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            /// <summary>
            /// The string getters use as, so an empty (DBNull) column reads as null. The number
            /// getters cast directly and throw InvalidCastException on DBNull.
            /// </summary>
            public string Name { get { return this["Name"] as string; } set { this["Name"] = value; } }
            public string CompoundName { get { return this["CompoundName"] as string; } set { this["CompoundName"] = value; } }
            public double WorkingConcentration { get { return (double)this["WorkingConcentration"]; } set { this["WorkingConcentration"] = value; } }
            public string WorkingUnitMeasure { get { return this["WorkingUnitMeasure"] as string; } set { this["WorkingUnitMeasure"] = value; } }
            public string Solvent { get { return this["Solvent"] as string; } set { this["Solvent"] = value; } }
            public decimal SolventPercentage { get { return (decimal)this["SolventPercentage"]; } set { this["SolventPercentage"] = value; } }
        }

        public class MediaDataTable : LibraryDataTable<MediaRow>
        {
            public MediaDataTable()
                : base("Media")
            {
                Columns.Add("Name", typeof(string));
                Columns.Add("MediumName", typeof(string));
                Columns.Add("Source", typeof(string));
                Columns.Add("Supplements", typeof(string));
                // Both buffer columns are decimal, so a value such as 2.4 reads back exactly as
                // stored.
                Columns.Add("BufferCapacity", typeof(decimal));
                Columns.Add("BufferFactor", typeof(decimal));
            }

            public MediaRow AddMediaRow(string name, string mediumName, string source, string supplements,
                decimal bufferCapacity, decimal bufferFactor)
            {
                // The arguments follow the column order above, Name through BufferFactor.
                return AddRow(name, mediumName, source, supplements, bufferCapacity, bufferFactor);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MediaRow(builder);
            }
        }

        public class MediaRow : DataRow
        {
            internal MediaRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public string Name { get { return this["Name"] as string; } set { this["Name"] = value; } }
            public string MediumName { get { return this["MediumName"] as string; } set { this["MediumName"] = value; } }
            public string Source { get { return this["Source"] as string; } set { this["Source"] = value; } }
            public string Supplements { get { return this["Supplements"] as string; } set { this["Supplements"] = value; } }
            /// <summary>
            /// Like the other number getters, these throw when the column holds DBNull.
            /// </summary>
            public decimal BufferCapacity { get { return (decimal)this["BufferCapacity"]; } set { this["BufferCapacity"] = value; } }
            public decimal BufferFactor { get { return (decimal)this["BufferFactor"]; } set { this["BufferFactor"] = value; } }
        }

        public class CellLineDataTable : LibraryDataTable<CellLineRow>
        {
            public CellLineDataTable()
                : base("CellLine")
            {
                Columns.Add("Name", typeof(string));
                // Unlike the other tables, the numeric columns come right after Name and the
                // list's own name, CellLineName, comes last, so AddCellLineRow takes cellLineName
                // as its final argument.
                Columns.Add("Seeding", typeof(decimal));
                Columns.Add("SeedingDensity", typeof(decimal));
                Columns.Add("SeedingDensityType", typeof(string));
                Columns.Add("Source", typeof(string));
                Columns.Add("CellLineName", typeof(string));
            }

            public CellLineRow AddCellLineRow(string name, decimal seeding, decimal seedingDensity,
                string seedingDensityType, string source, string cellLineName)
            {
                // Six values, one per column, in the order defined above.
                return AddRow(name, seeding, seedingDensity, seedingDensityType, source, cellLineName);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new CellLineRow(builder);
            }
        }

        public class CellLineRow : DataRow
        {
            internal CellLineRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public string Name { get { return this["Name"] as string; } set { this["Name"] = value; } }
            /// <summary>
            /// Reading either number throws when its column holds DBNull.
            /// </summary>
            public decimal Seeding { get { return (decimal)this["Seeding"]; } set { this["Seeding"] = value; } }
            public decimal SeedingDensity { get { return (decimal)this["SeedingDensity"]; } set { this["SeedingDensity"] = value; } }
            public string SeedingDensityType { get { return this["SeedingDensityType"] as string; } set { this["SeedingDensityType"] = value; } }
            public string Source { get { return this["Source"] as string; } set { this["Source"] = value; } }
            public string CellLineName { get { return this["CellLineName"] as string; } set { this["CellLineName"] = value; } }
        }

        public class PretreatmentsDataTable : LibraryDataTable<PretreatmentsRow>
        {
            public PretreatmentsDataTable()
                : base("Pretreatments")
            {
                Columns.Add("Name", typeof(string));
                Columns.Add("Description", typeof(string));
                Columns.Add("CompoundName", typeof(string));
                // Concentration is a double, like WorkingConcentration in Compound, and its unit
                // is kept as free text in the next column.
                Columns.Add("Concentration", typeof(double));
                Columns.Add("ConcentrationUnit", typeof(string));
                Columns.Add("Solvent", typeof(string));
                Columns.Add("SolventPercentage", typeof(decimal));
            }

            public PretreatmentsRow AddPretreatmentsRow(string name, string description, string compoundName,
                double concentration, string concentrationUnit, string solvent, decimal solventPercentage)
            {
                // Seven values, one per column in order, so description comes second and
                // compoundName third.
                return AddRow(name, description, compoundName, concentration, concentrationUnit, solvent, solventPercentage);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new PretreatmentsRow(builder);
            }
        }

        public class PretreatmentsRow : DataRow
        {
            internal PretreatmentsRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public string Name { get { return this["Name"] as string; } set { this["Name"] = value; } }
            public string Description { get { return this["Description"] as string; } set { this["Description"] = value; } }
            public string CompoundName { get { return this["CompoundName"] as string; } set { this["CompoundName"] = value; } }
            /// <summary>
            /// Throws when Concentration is DBNull, for example on a row loaded from XML that lacks
            /// that element.
            /// </summary>
            public double Concentration { get { return (double)this["Concentration"]; } set { this["Concentration"] = value; } }
            public string ConcentrationUnit { get { return this["ConcentrationUnit"] as string; } set { this["ConcentrationUnit"] = value; } }
            public string Solvent { get { return this["Solvent"] as string; } set { this["Solvent"] = value; } }
            public decimal SolventPercentage { get { return (decimal)this["SolventPercentage"]; } set { this["SolventPercentage"] = value; } }
        }
    }
}
