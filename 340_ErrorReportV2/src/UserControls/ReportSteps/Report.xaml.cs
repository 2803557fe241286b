using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace ErrorReportV2.UserControls.ReportSteps
{
    /// <summary>
    /// Interaktionslogik für Report.xaml
    /// </summary>
    public partial class Report : UserControl
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string path = "";

        public Report()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Show fileopen dialog and select folder with zip-destination
        /// </summary>
        /// <param name="sender">button-object</param>
        /// <param name="e">eventargs</param>
        private void BtnSavePath_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Environment.MachineName can throw InvalidOperationException. In that case the
                // catch uses a file name without the machine name.
                try
                {
                    txtBoxSavePath.Text = dlg.SelectedPath + @"\QuaneVexErrorReport_" + Environment.MachineName + ".zip";
                    // path holds only the folder, while the textbox holds the full zip file path.
                    path = dlg.SelectedPath;
                    (Window.GetWindow(Application.Current.MainWindow) as MainWindow).savePath = path;
                }
                catch
                {
                    txtBoxSavePath.Text = dlg.SelectedPath + @"\QuaneVexErrorReport.zip";
                    path = dlg.SelectedPath;
                    (Window.GetWindow(Application.Current.MainWindow) as MainWindow).savePath = path;
                }
                log.Debug("Targetpath '" + txtBoxSavePath.Text + "' selected");
            }

        }

        /// <summary>
        /// Set the standard desktop folder
        /// </summary>
        /// <param name="sender">usercontrol-object</param>
        /// <param name="e">eventargs</param>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Setting Text raises TextChanged, which also pushes the folder to
                // MainWindow.savePath. The desktop default therefore reaches the main window even
                // though this handler never sets it directly.
                txtBoxSavePath.Text = getDesktopDirectory() + @"\QuaneVexErrorReport_" + Environment.MachineName + ".zip";
                path = getDesktopDirectory();
            }
            catch
            {
                txtBoxSavePath.Text = getDesktopDirectory() + @"\QuaneVexErrorReport.zip";
                path = getDesktopDirectory();
            }

        }

        /// <summary>
        /// Get the desktop directory (filesystem)
        /// </summary>
        /// <returns>path of desktop</returns>
        private string getDesktopDirectory()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        /// <summary>
        /// Check if the path of zip-export-destination exists, if not, it creates this path and shows a message box on failure
        /// </summary>
        /// <param name="pathString">the target file path</param>
        /// <returns>true if the target directory exists or was created</returns>
        private bool checkPath(string pathString)
        {
            // Only the part before the last backslash is checked, so the file name is ignored.
            // Text without any backslash yields false with no message box.
            int separatorIndex = pathString.LastIndexOf(@"\");
            if (separatorIndex < 0)
            {
                return false;
            }
            string outputPath = pathString.Substring(0, separatorIndex);
            bool returnValue;
            // An existing folder returns true without trying to create anything.
            if (Directory.Exists(outputPath) == false)
            {
                try
                {
                    log.Debug("Target Directory '" + outputPath + "' does not exist. Creating...");
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(outputPath);
                    log.Debug("Target Directory '" + outputPath + "' created. Starting zip-process...");

                    returnValue = true;

                }
                catch (UnauthorizedAccessException e)
                {
                    // On false, the caller skips its update, so path and savePath keep their
                    // previous values.
                    log.Error("No permission to save on folder ", e);
                    System.Windows.MessageBox.Show("Keine Berechtigung", "Berechtigungsfehler", MessageBoxButton.OK, MessageBoxImage.Error);
                    returnValue = false;
                }
                catch (Exception e)
                {
                    log.Error("Unknwon exception while creating output file ", e);
                    System.Windows.MessageBox.Show("Pfad nicht vorhanden", "Pfadfehler", MessageBoxButton.OK, MessageBoxImage.Error);
                    returnValue = false;
                }
            }
            else
            {
                returnValue = true;
            }
            return returnValue;
        }

        /// <summary>
        /// Check if path is correct
        /// </summary>
        /// <param name="sender">textbox-object</param>
        /// <param name="e">eventargs</param>
        private void TxtBoxSavePath_TextChanged(object sender, TextChangedEventArgs e)
        {
            // This runs on every text change, including the assignments in UserControl_Loaded and
            // BtnSavePath_Click. The folder is therefore checked, and created if missing, before
            // savePath is updated.
            if (checkPath(txtBoxSavePath.Text))
            {
                try
                {
                    path = txtBoxSavePath.Text;
                    // This strips the default file name to get the folder. For example,
                    // "C:\Users\a\Desktop\QuaneVexErrorReport_PC1.zip" becomes
                    // "C:\Users\a\Desktop". Any other file name the user types stays part of path.
                    path = path.Replace(@"\QuaneVexErrorReport_" + Environment.MachineName + ".zip", "");
                    (Window.GetWindow(Application.Current.MainWindow) as MainWindow).savePath = path;
                }
                catch
                {
                    // Environment.MachineName throws if the name cannot be read. The fallback then
                    // strips the name without the machine suffix.
                    path = txtBoxSavePath.Text;
                    path = path.Replace(@"\QuaneVexErrorReport.zip", "");
                    (Window.GetWindow(Application.Current.MainWindow) as MainWindow).savePath = path;
                }
            }
        }

        /// <summary>
        /// This only sets MainWindow.uploadFile. The flag is reset in CheckboxUpload_Unchecked.
        /// </summary>
        private void CheckboxUpload_Checked(object sender, RoutedEventArgs e)
        {
            (Window.GetWindow(Application.Current.MainWindow) as MainWindow).uploadFile = true;
        }

        private void CheckboxUpload_Unchecked(object sender, RoutedEventArgs e)
        {
            (Window.GetWindow(Application.Current.MainWindow) as MainWindow).uploadFile = false;
        }
    }
}
