namespace Flasher.UI.ViewModels
{
    public enum ErrorType
    {
        /// <summary>
        /// NoError is first, so it is the enum's default value.
        /// </summary>
        NoError,
        NoInternetError,
        InsufficientSpaceError,
        ImageVerifyError,
        DownloadError,
        ExtractError,
        WriteError,
        ConfigWriteError
    }
}
