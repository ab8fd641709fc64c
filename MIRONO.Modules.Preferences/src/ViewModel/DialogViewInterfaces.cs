namespace MIRONO.Modules.Preferences.ViewModel
{
    /// <summary>The view model of the dialog that asks for the service password before QC is enabled.</summary>
    public interface IEnterPassword
    {
    }

    /// <summary>The dialog that asks for the service password; the dialog service gives it an EnterPasswordViewModel.</summary>
    public interface IEnterPasswordView
    {
    }

    /// <summary>The dialog that asks where to send the test message; the dialog service gives it a TestEmailSettingsViewModel.</summary>
    public interface ITestEmailSettingsView
    {
    }
}
