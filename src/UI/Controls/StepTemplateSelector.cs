/*
 * Picks the resource keyed "SpacerTemplate" for spacer steps and "CellTemplate" for the rest,
 * looking it up from the container element.
 */
using System.Windows;
using System.Windows.Controls;

namespace Flasher.UI.Controls
{
    public class StepTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate? SelectTemplate(object item, DependencyObject container)
        {
            var el = container as FrameworkElement;
            var step = item as Steps.Step;
            // Returns null when the container is not a FrameworkElement or the item is not a Step,
            // and also when the resource found is not a DataTemplate.
            if (el == null || step == null) return null;

            var key = step.IsSpacer ? "SpacerTemplate" : "CellTemplate";
            return el.FindResource(key) as DataTemplate;
        }
    }
}
