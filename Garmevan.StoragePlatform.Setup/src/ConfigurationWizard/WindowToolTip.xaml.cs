/*
 * Small tooltip window: Show(string) puts in the text, sizes the window to its content and shows
 * it, and a mouse press or lost focus hides it rather than closing it, so one instance can be
 * shown again.
 */
using System.Windows;
using System.Windows.Input;

namespace Garmevan.StoragePlatform.Setup.ConfigurationWizard
{
    /// <summary>
    /// Interaction logic for WindowToolTip.xaml
    /// </summary>
    public partial class WindowToolTip: Window
    {
        public WindowToolTip()
        {
            InitializeComponent();
        }

        void Show()
        {
            base.Show();
        }

        public void Show(string toolTip)
        {
            toolTipText.Text = toolTip;
            this.SizeToContent = SizeToContent.WidthAndHeight;
            this.Show();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.Hide();
        }

        private void Window_LostFocus(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }
    }
}
