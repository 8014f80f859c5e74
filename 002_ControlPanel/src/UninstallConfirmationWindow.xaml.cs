/*
 * A confirmation dialog that shows the given logo both as an image and as the window icon. Confirm
 * stores the checkbox state in lastReport and sets Continue to true; Cancel sets Continue to
 * false. Both close the window, and callers read the two fields afterwards.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace Control_Panel
{
    /// <summary>
    /// Interaction logic for UninstallConfirmationWindow.xaml
    /// </summary>
    public partial class UninstallConfirmationWindow : Window
    {
        public bool Continue;
        public bool lastReport;
        public UninstallConfirmationWindow(BitmapImage logo)
        {
            InitializeComponent();
            image_logo.Source = logo;
            Uninstall_Window.Icon = logo;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // The checkbox is read only on confirm, so after Cancel lastReport keeps its default
            // of false.
            lastReport = Last_Report_Checkbox.IsChecked.Value;
            Continue = true;
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Continue = false;
            this.Close();
        }
    }
}
