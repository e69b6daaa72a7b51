/*
 * Modal window that displays a caught exception's full string form and closes through a bound
 * command.
 */
using System;
using System.Windows;
using Flasher.UI;

namespace Flasher
{
    /// <summary>
    /// Interaction logic for CrashDialog.xaml
    /// </summary>
    public partial class CrashDialog : Window
    {
        private Exception _exception;

        public string ErrorText =>
            $"{_exception}";

        public RelayCommand CloseCommand { get; }

        public CrashDialog(Exception exception)
        {
            _exception = exception;
            ShowInTaskbar = false;

            CloseCommand = new RelayCommand(_ => Close(), null);

            // Binding to itself lets the XAML read ErrorText and CloseCommand.
            DataContext = this;
            InitializeComponent();
        }
    }
}
