/*
 * A dialog that collects process names. The constructor lists the names of running processes,
 * removes those already in the caller's collection, and binds the sorted, de-duplicated result to
 * display_processes. The user can select rows, or type a name and press Enter or Add. A typed name
 * that appears in the list selects that row; any other typed name goes straight into
 * selectedProcesses. Monitor_Click then appends the selected rows to selectedProcesses, sets
 * Success and closes, while Cancel closes with Success still false. Callers read Success and
 * selectedProcesses after the window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Control_Panel
{
    /// <summary>
    /// Interaction logic for ProcessSelector.xaml
    /// </summary>
    public partial class ProcessSelector : Window
    {
        /// <summary>
        /// Typed names that are not on the list are added by Add_Click while the dialog is open.
        /// Selected rows are appended by Monitor_Click.
        /// </summary>
        public List<string> selectedProcesses;

        /// <summary>
        /// Names of running processes minus the caller's names, sorted and distinct. Add_Click also
        /// searches this array.
        /// </summary>
        public string[] processesList;
        public ProcessSelector(ObservableCollection<PluginHelper.Processes> listOfProcesses = null)
        {
            InitializeComponent();
            try
            {
                SetIcon();
                Success = false;
                selectedProcesses = new List<string>();
                List<string> listOfRunningProcesses = new List<string>();

                foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcesses())
                {
                    listOfRunningProcesses.Add(p.ProcessName);
                }
                // Several processes can share a name, so each excluded name is removed by repeated
                // Remove calls until none is left. The comparison is exact and case-sensitive.
                if (listOfProcesses != null)
                {
                    foreach (PluginHelper.Processes loP in listOfProcesses)
                    {
                        while (listOfRunningProcesses.Remove(loP.Name));
                    }
                }

                // Duplicates are dropped after sorting, so {"svchost", "chrome", "svchost"}
                // becomes {"chrome", "svchost"} in that order.
                processesList = listOfRunningProcesses.OrderBy(i => i).Distinct().ToArray();
                display_processes.ItemsSource = processesList;
                input_box.Focus();
            }
            catch (Exception e)
            {
                // Both the log entry and the message box carry the exception text. The window then
                // closes with Success false.
                Watchman.Logger.Write("ERROR", "Unable to get list of services. Error message: " + e.Message);
                MessageBox.Show("Unable to create list of services. Error: " + e.Message, "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Monitor_Click(object sender, RoutedEventArgs e)
        {
            // The rows are the strings from processesList, so the cast holds. They are added after
            // any names typed earlier.
            foreach (String cp in display_processes.SelectedItems)
            {
                selectedProcesses.Add(cp.ToString());
            }
            Success = true;
            this.Close();
        }

        /// <summary>
        /// Set to true only by Monitor_Click. It stays false after Cancel, an error, or closing the
        /// window any other way.
        /// </summary>
        public bool Success;

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter with text adds the name and marks the key handled. Enter on an empty or
            // whitespace-only box confirms the dialog like Monitor.
            if (e.Key.Equals(Key.Enter) || e.Key.Equals(Key.Return))
            {
                if (!string.IsNullOrWhiteSpace(input_box.Text))
                {
                    Add_Click(sender, e);
                    e.Handled = true;
                }
                else
                {
                    Monitor_Click(sender, e);
                }
            }
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(input_box.Text))
            {
                // The match ignores case. Typing "CHROME" when "chrome" is listed selects that row
                // instead of adding a new entry.
                if (processesList.Any(s => s.Equals(input_box.Text, StringComparison.CurrentCultureIgnoreCase)))
                {
                    bool cancelItem = false;
                    foreach (string s in display_processes.SelectedItems)
                    {
                        if (s.ToUpper() == input_box.Text.ToUpper()) { cancelItem = true; }
                    }

                    if (cancelItem == true)
                    {
                        user_feedback.Content = "Item already selected on list";
                        user_feedback.Foreground = Brushes.Red;
                    }
                    else
                    {
                        // Every row whose name matches, ignoring case, is added to the selection.
                        for (int i = 0; i < display_processes.Items.Count; i++)
                        {
                            if (display_processes.Items[i].ToString().ToUpper() == input_box.Text.ToUpper())
                            {
                                display_processes.SelectedItems.Add(display_processes.Items[i]);
                            }
                        }

                        user_feedback.Content = "Item selected on list";
                        user_feedback.Foreground = Brushes.Green;
                    }
                }
                else if (selectedProcesses.Any(s => s.Equals(input_box.Text, StringComparison.CurrentCultureIgnoreCase)))
                {
                    // Duplicate typed names are caught here, also ignoring case. Otherwise the
                    // name is kept exactly as typed and returned, even though it never appears in
                    // the list.
                    user_feedback.Content = "Item already in list";
                    user_feedback.Foreground = Brushes.Red;
                }
                else
                {
                    selectedProcesses.Add(input_box.Text);
                    user_feedback.Content = "Item successfully added";
                    user_feedback.Foreground = Brushes.Green;
                }
                // Feedback from any branch is shown, then the box is cleared and refocused for the
                // next name. Input_box_LostFocus hides the feedback again.
                user_feedback.Visibility = Visibility.Visible;
                input_box.Text = "";
                input_box.Focus();
            }
        }

        private void Input_box_LostFocus(object sender, RoutedEventArgs e)
        {
            user_feedback.Visibility = Visibility.Hidden;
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
                // The file is read fully into memory, and OnLoad makes EndInit decode it at once.
                // Freeze then makes the image immutable. A missing file sets Icon to null.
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
    }
}
