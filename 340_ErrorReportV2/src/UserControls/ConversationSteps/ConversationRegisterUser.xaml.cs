/*
 * Shows a progress window that registers each ticket through the API one at a time, pacing the
 * steps so the whole run takes roughly twelve seconds. The ticket work starts from the
 * constructor: computeTickets updates the header label per ticket, runs each API call on a worker
 * thread and logs any failure. The user registration is completed only when every ticket
 * succeeded; otherwise an error box is shown instead. Either way control passes to continueLogin,
 * which sets up the main window for the logged-in email, and then this window closes.
 */
using ErrorReportV2.Logic;
using ErrorReportV2.ViewModels;
using log4net.Repository.Hierarchy;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ErrorReportV2.UserControls.ConversationSteps
{
    /// <summary>
    /// Interaction logic for ConversationRegisterUser.xaml
    /// </summary>
    public partial class ConversationRegisterUser : Window
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region variable
        private String email = String.Empty;
        private bool defaultLogin;
        private List<long> ticketIds = new List<long>();
        private const int TOTAL_DELAY_MM = 12000;

        #endregion

        /// <summary>
        /// The arguments are stored before computeTickets runs, because that method reads the
        /// email, the flag and the id list, and it starts as soon as the window is constructed.
        /// </summary>
        public ConversationRegisterUser(String email, bool defaultLogin, List<long> ticketIds)
        {
            InitializeComponent();

            this.email = email;
            this.defaultLogin = defaultLogin;
            this.ticketIds = ticketIds;
            computeTickets();
        }

        /// <summary>
        /// Registers the tickets of this email and completes the user registration
        /// </summary>
        private async void computeTickets()
        {
            // counter is 1-based for display, so the first ticket of three reads as 1 of 3.
            int counter = 1;
            int stepCount = ticketIds.Count;
            bool successWithoutError = true;
            foreach (var item in ticketIds)
            {
                // Progress update for user
                lbl_txtbox_header.Content = string.Format(Properties.Resources.lbl_registerUserProgress, counter, ticketIds.Count);

                // Time measurement of the api call is important because we don't want a long loading time if the API call takes more time.
                Stopwatch sw = Stopwatch.StartNew();

                // Start Task because the ErtAPI will be called
                bool success = await Task.Run(() => ErtAPIActions.registerTicket(item));

                if (!success)
                {
                    successWithoutError = false;
                    log.Error(String.Format("Error while registering the ticket with the id: {0}", item));
                }
                sw.Stop();
                int delayCount = (int)sw.ElapsedMilliseconds;
                // Each ticket waits for its share of the 12000 ms total minus its own call time;
                // for example, 3 tickets and a 1000 ms call wait (12000 - 1000) / 3 = 3666 ms. A
                // call longer than 12000 ms gives a negative value, which Math.Max clamps to 0. An
                // empty list never enters the loop, so stepCount is never zero here.
                await Task.Delay(Math.Max(((TOTAL_DELAY_MM - delayCount) / stepCount), 0));
                counter++;
            }

            // A failure while completing the registration is only logged, and login still
            // continues afterwards.
            if (successWithoutError)
            {
                bool completeSuccess = Task.Run(() => ErtAPIActions.completRegisterUser(email)).Result;
                if (!completeSuccess)
                {
                    log.Error("Error while completing the user registration");
                }
            }
            else
            {
                MessageBox.Show(Properties.Resources.error_registerTicket, Properties.Resources.errorCaption, MessageBoxButton.OK, MessageBoxImage.Hand);
                log.Error("A error occured while registering the tickets, try it again next time");
            }
            continueLogin();
            this.Close();
        }

        /// <summary>
        /// Method to continue with login for normal users and service employees.
        /// </summary>
        private async Task continueLogin()
        {
            // The application's main window is cast to MainWindow to reach its bubble, email,
            // updater and flyout button.
            MainWindow mainWindow = Window.GetWindow(Application.Current.MainWindow) as MainWindow;
            mainWindow.bubble.Email = email;
            await Task.Run(() => mainWindow.bubble.GetGravatarPictures());
            mainWindow.UserEmail = email;
            // An existing conversationUpdater is kept, so repeated logins create only one.
            if (mainWindow.conversationUpdater == null)
            {
                mainWindow.conversationUpdater = new ConversationUpdater(mainWindow);
            }
            mainWindow.btnFlyoutLogin.Content = Properties.Resources.btnLogout;
            // For a default login the ticket view is opened by invoking its click handler with
            // null arguments. Otherwise the conversations are loaded and the step bar is shown.
            if (!defaultLogin)
            {
                mainWindow.getConversations();
                mainWindow.loadStepBar(false, 3, 3, Visibility.Visible);
            }
            else
            {
                mainWindow.NaviTicket_PreviewMouseLeftButtonDown(null, null);
                return;
            }
        }
    }
}
