/*
 * Plain data holder pairing a status message with an identifier and a timestamp string.
 */
namespace MIRONO.Widgets.StatusWidget.ViewModel
{
    public class StatusUpdate
    {
        public string Id { get; set; }
        public string Message { get; set; }
        public string TimeStamp { get; set; }

        public StatusUpdate()
        {
        }
    }
}
