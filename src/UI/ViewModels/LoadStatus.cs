namespace Flasher.UI.ViewModels
{
    public enum LoadStatus
    {
        Loading,
        Loaded,
        /// <summary>
        /// The offline test gets this state when the cached list is shown after the server request
        /// failed.
        /// </summary>
        LoadedError,
        Error
    }
}
