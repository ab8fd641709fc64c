namespace MIRONO.Modules.Preferences.ViewModel
{
    /// <summary>
    /// What the test e-mail dialog collects: the address the test message of the advanced options
    /// is sent to.
    /// </summary>
    public class TestEmailSettingsViewModel
    {
        public string ToAddress { get; set; }
    }
}
