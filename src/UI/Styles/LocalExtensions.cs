/*
 * Small helpers for window templates: one acts on the Window that templates an element, the other
 * gets a window's native handle.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace Flasher.UI.Styles
{
    internal static class LocalExtensions
    {
        public static void ForWindowFromTemplate(this object templateFrameworkElement, Action<Window> action)
        {
            // The cast throws for objects that are not FrameworkElements, and parents that are not
            // a Window are skipped.
            if (((FrameworkElement)templateFrameworkElement).TemplatedParent is Window window)
            {
                action(window);
            }
        }

        public static IntPtr GetWindowHandle(this Window window)
        {
            return new WindowInteropHelper(window).Handle;
        }
    }
}
