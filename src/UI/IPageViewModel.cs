namespace Flasher.UI
{
    /// <summary>
    /// A page that the main window shows: the wizard or the write progress.
    /// </summary>
    public interface IPageViewModel
    {
    }
}
