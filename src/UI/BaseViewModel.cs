/*
 * Empty abstract base that adds nothing to PropertyNotifier for view models.
 */
namespace Flasher.UI
{
    public abstract class BaseViewModel : PropertyNotifier
    {
    }
}
