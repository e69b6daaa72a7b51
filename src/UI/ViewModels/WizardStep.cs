namespace Flasher.UI.ViewModels
{
    /// <summary>
    /// The wizard's pages in their order.
    /// </summary>
    public enum WizardStep
    {
        ImageVersion,
        FarmHashInput,
        TargetDevice
    }
}
