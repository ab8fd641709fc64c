/*
 * Holds settings in memory as a DataSet named XfeConfiguration with one GlobalDefaults table. All
 * four of its columns are strings, so values carry no type and callers convert them.
 */
using System.Data;

namespace Xfe.Services.Configuration
{
    /// <summary>
    /// The settings file as a DataSet: one GlobalDefaults table of named string settings.
    /// </summary>
    public class XfeConfiguration : DataSet
    {
        public XfeConfiguration()
        {
            DataSetName = "XfeConfiguration";
            GlobalDefaults = new GlobalDefaultsDataTable();
            Tables.Add(GlobalDefaults);
        }

        public GlobalDefaultsDataTable GlobalDefaults { get; }

        public class GlobalDefaultsDataTable : DataTable
        {
            public GlobalDefaultsDataTable() : base("GlobalDefaults")
            {
                Columns.Add("SettingName", typeof(string));
                Columns.Add("SettingValue", typeof(string));
                Columns.Add("SettingDescription", typeof(string));
                Columns.Add("SettingModified", typeof(string));
            }

            /// <summary>
            /// Values are taken in column order (name, value, description, modified), and the added
            /// row is returned; nothing enforces unique setting names.
            /// </summary>
            public DataRow AddGlobalDefaultsRow(string settingName, string settingValue, string settingDescription, string settingModified)
            {
                return Rows.Add(settingName, settingValue, settingDescription, settingModified);
            }
        }
    }
}
