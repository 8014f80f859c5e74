/*
 * A dialog listing installed Windows services, sorted by display name. Services whose ServiceName
 * appears in the caller's collection are left out. The user multi-selects rows. Button_Click
 * copies them into selectedServices, sets Success and closes, Clear_Click empties the selection,
 * and Cancel closes with Success false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Control_Panel
{
    /// <summary>
    /// Interaction logic for ServiceSelector.xaml
    /// </summary>
    public partial class ServiceSelector : Window
    {
        public List<ServiceController> selectedServices;

        /// <summary>
        /// Set to true only by Button_Click.
        /// </summary>
        public bool Success;

        public ServiceSelector(ObservableCollection<PluginHelper.Services> listOfServices = null)
        {
            InitializeComponent();
            try
            {
                SetIcon();
                // We don't need mananger privileges since we're only running queries

                // Create ServiceController object for services
                Success = false;
                ServiceController[] AllServices = ServiceController.GetServices();
                // Both variables refer to the same array, so the in-place Sort below also orders
                // SortedServices. The comparison is a culture-sensitive CompareTo on DisplayName.
                ServiceController[] SortedServices = AllServices;
                Array.Sort(AllServices, (x, y) => x.DisplayName.CompareTo(y.DisplayName));

                // Query only alert worthy service controllers and add them to display
                var AllowableServices = from AOS in SortedServices where listOfServices == null || !listOfServices.Any(LOS => ((AOS.ServiceName == LOS.Name)) ) select AOS;
                selectedServices = new List<ServiceController>();
                // The query is lazy, so the exclusion check runs when the list enumerates it. It
                // matches ServiceName exactly, not DisplayName, and a null collection lets every
                // service through.
                display_services.ItemsSource = AllowableServices;
            }
            catch (Exception e)
            {
                Watchman.Logger.Write("ERROR", "Unable to get list of services. Error message: " + e.Message);
                MessageBox.Show("Unable to create list of services. Error: " + e.Message, "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        // Closes services selection and saves and passes selected services
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The selected items are the ServiceController objects produced by the query.
            foreach (ServiceController sC in display_services.SelectedItems)
            {
                selectedServices.Add(sC);
            }

            Success = true;
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Sets taskbar icon
        /// </summary>
        public void SetIcon()
        {
            BitmapImage imageICO = new BitmapImage();
            string ICOFile = Watchman.Settings.WorkingDirectory + @"\icon.ico";

            try
            {
                // As in ProcessSelector: the icon is loaded into memory, decoded at once and
                // frozen. A missing file leaves the window with a null icon.
                if (File.Exists(ICOFile))
                {
                    MemoryStream ms = new MemoryStream(File.ReadAllBytes(ICOFile));
                    ms.Seek(0, SeekOrigin.Begin);
                    imageICO.BeginInit();
                    imageICO.CacheOption = BitmapCacheOption.OnLoad;
                    imageICO.StreamSource = ms;
                    imageICO.EndInit();
                    imageICO.Freeze();
                }
                else
                {
                    imageICO = null;
                }
            }
            catch (Exception e)
            {
                Watchman.Logger.Write("ERROR", "Unable to get icon image: " + e.Message);
            }

            this.Icon = imageICO;
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // Only the on-screen selection is cleared; selectedServices is filled only when the
            // dialog is confirmed.
            display_services.SelectedItems.Clear();
        }
    }
}
