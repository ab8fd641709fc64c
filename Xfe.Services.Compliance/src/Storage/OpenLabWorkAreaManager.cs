namespace Xfe.Services.Compliance.Storage
{
    #region Using Directives

using System.Linq;
using Agilent.OpenLab.Storage.WorkArea;
using Xfe.Services.Compliance.OLSS;

    #endregion

    /// <summary>
    /// The signed-in user's work area on the shared connection: opened on first use (created when
    /// the user has none yet) and kept; files written to it reach the repository by UploadFile.
    /// </summary>
    internal class OpenLabWorkAreaManager
    {
        private IWorkArea _userWorkArea;

        internal IWorkArea UserWorkArea
        {
            get
            {
                if (_userWorkArea != null) return _userWorkArea;

                var connection = OpenLabConnectionManager.Instance.GetConnection();
                var name = connection.CurrentUser.UserName;

                return _userWorkArea = WorkAreas.GetWorkAreaNames().Contains(name)
                    ? WorkAreas.Open(name, connection)
                    : WorkAreas.Create(name, connection);
            }
        }

        /// <summary>
        /// Uploads the file with the comment, waiting for the upload to finish.
        /// </summary>
        internal void UploadFile(WorkAreaPath path, string comment)
        {
            UserWorkArea.UploadAsync(path, comment).Wait();
        }
    }
}
