namespace Connector.Tray.ViewModels
{
    /// <summary>
    /// Steps of the setup wizard (LoginWindow)
    /// </summary>
    public enum WizardStep
    {
        /// <summary>
        /// Order matters: Auth is the default value, so a new wizard starts on it.
        /// </summary>
        Auth,
        TypeSelection,
        Configuration
    }
}
