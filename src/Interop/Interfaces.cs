namespace TORBEVEX.Interop.Interfaces
{
    /// <summary>
    /// Prepares and releases the communication with a device.
    /// </summary>
    public interface ICommunicationController
    {
        /// <summary>Whether the controller is initialized.</summary>
        bool IsInitialized { get; }

        /// <summary>Prepares the communication with the device at the address; true when ready.</summary>
        bool PrepareCommunication(string ipAddress);

        /// <summary>Releases the communication.</summary>
        bool PrepareToReleaseCommunication();
    }

    /// <summary>
    /// Gives the text of a language string key.
    /// </summary>
    public interface ILanguageSupport
    {
        /// <summary>Gets the text of a key.</summary>
        string GetNlsString(string nlsKey);
    }

    /// <summary>
    /// Icon of a user dialog.
    /// </summary>
    public enum IconType
    {
        NoIcon,
        IconError
    }

    /// <summary>
    /// Shows dialogs to the user.
    /// </summary>
    public interface IUserDialogService
    {
        /// <summary>Shows a dialog.</summary>
        void ShowDialog(IconType iconType, string title, string message);
    }

    /// <summary>
    /// Level of a logged message.
    /// </summary>
    public enum LoggerLevel
    {
        LOGLEVEL_INFORMATION,
        WARNING,
        LOGLEVEL_ERROR
    }

    /// <summary>
    /// Logs messages of the module.
    /// </summary>
    public interface ILogger
    {
        /// <summary>Logs a message.</summary>
        void LogMessage(LoggerLevel level, string source, string method, string message);
    }

    /// <summary>
    /// Told whether the device's configuration checksum matches the DTM's.
    /// </summary>
    public interface IChecksumStateNotify
    {
        /// <summary>Sets the checksum state: true when they match.</summary>
        void SetState(bool state);
    }
}
