/*
 * Records which of the three buttons was clicked in Result and closes the window, so a caller can
 * read the choice once it has closed.
 */
using System.Windows;
using System.Windows.Input;

namespace Patch
{
    public partial class SiteChoiceWindow : Window
    {
        public enum SiteChoice { Cancel, Reboot, FreeStyle }
        /// <summary>
        /// Stays Cancel, the enum's default value, if the window closes without a button click.
        /// </summary>
        public SiteChoice Result { get; private set; }

        public SiteChoiceWindow()
        {
            InitializeComponent();
        }

        private void OnRebootClick(object sender, RoutedEventArgs e)
        {
            Result = SiteChoice.Reboot;
            Close();
        }

        private void OnFreeStyleClick(object sender, RoutedEventArgs e)
        {
            Result = SiteChoice.FreeStyle;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Result = SiteChoice.Cancel;
            Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the check lets a left-button
            // press anywhere on the window drag it.
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }
    }
}
