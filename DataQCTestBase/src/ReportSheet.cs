/*
 * Plain data holder for a sheet's name, current row counter and subtest name.
 */
namespace DataQCTestBase
{
    public class ReportSheet
    {
        public string Name;
        public uint CurrentRow;
        public string SubTestName;
    }

}
