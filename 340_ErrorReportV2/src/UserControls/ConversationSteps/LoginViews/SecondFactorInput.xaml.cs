/*
 * Collects the six-digit second-factor code for an email and password gathered earlier, then logs
 * in. Each key press re-validates the code and toggles the login button. Enter or the button
 * starts login, which swaps the button for a spinner and calls the login API. The wait is padded
 * to a random 2.5 to 4 seconds before the status code is handled. On success the user is
 * registered, and the main window is updated or a registration dialog opens; failures show a
 * message row and restore the button.
 */
using ErrorReportV2.Classes;
using ErrorReportV2.Logic;
using ErrorReportV2.Properties;
using System;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WPFStyles = QuaneVex.WPFStyles;

namespace ErrorReportV2.UserControls.ConversationSteps.LoginViews
{
    /// <summary>
    /// Interaktionslogik für SecondFactorInput.xaml
    /// </summary>
    public partial class SecondFactorInput : UserControl
    {
        /// <summary>
        /// Both come from the constructor; the password is read as plain text at login and cleared
        /// after a complete login.
        /// </summary>
        string email;
        WPFStyles.PasswordBoxUC passwordBox;

        /// <summary>
        /// Chooses between returning from the login view and opening the ticket view, and is passed
        /// to the registration dialog; its default false selects BackFromLogin.
        /// </summary>
        bool defaultLogin;

        #region constructor

        public SecondFactorInput(string _email, WPFStyles.PasswordBoxUC _passwordBox)
        {
            InitializeComponent();

            email = _email;
            passwordBox = _passwordBox;

            bubble.Email = email;
            this.lblEmail.Content = email;
        }

        #endregion

        #region validation

        /// <summary>
        /// Enter starts login; every other key re-checks the code.
        /// </summary>
        private async void txt_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                await switchToLoading(true);
                login();
            }
            else
            {
                validateInput();
            }
        }

        /// <summary>
        /// Valid only when the text is exactly six characters and parses as an int, e.g. "123456"
        /// enables the button while "12345" or "12a456" disables it. Each check also collapses the
        /// error row.
        /// </summary>
        private void validateInput()
        {
            //hide error msg
            row_feedback.Height = new GridLength(0, GridUnitType.Pixel);

            bool isInputValid = true;

            int n;
            if (!int.TryParse(txt_2fa.Text, out n) || txt_2fa.Text.Length != 6)
                isInputValid = false;

            if (isInputValid)
                btn_login.IsEnabled = true;
            else
                btn_login.IsEnabled = false;
        }

        /// <summary>
        /// Expands the error row to its content height; callers don't await it, being async void.
        /// </summary>
        private async void showFeedback(string message)
        {
            //show error message
            row_feedback.Height = new GridLength(1, GridUnitType.Auto);
            lblLoginError.Content = message;
            
            //set button
            await switchToLoading(false);
        }

        /// <summary>
        /// Awaiting the short background sleep hands control back to the dispatcher so the button
        /// and spinner change renders before the caller continues.
        /// </summary>
        private async Task switchToLoading(bool isLoading)
        {
            if (isLoading)
            {
                btn_login.IsEnabled = false;
                btn_login.Visibility = Visibility.Hidden;
                spinner.Visibility = Visibility.Visible;
            }
            else
            {
                btn_login.IsEnabled = true;
                btn_login.Visibility = Visibility.Visible;
                spinner.Visibility = Visibility.Hidden;
            }

            //Performance optimization
            await Task.Run(() => { Thread.Sleep(10); });
        }

        #endregion

        #region login

        private void btn_login_PreviewMouseLeftButtonDownAsync(object sender, MouseButtonEventArgs e)
        {
            login();
        }

        private async void login()
        {
            MainWindow mainWindow = Window.GetWindow(Application.Current.MainWindow) as MainWindow;

            await switchToLoading(true);

            //Fake Delay with a Stopwatch and a Anime
            Stopwatch stopwatchFakeDelay = new Stopwatch();
            stopwatchFakeDelay.Start();

            SeLogin result = await SeApiActions.loginQuaneVex(email, passwordBox.PlainPassword, txt_2fa.Text);

            stopwatchFakeDelay.Stop();
            // The stopwatch measures the API call so that only the remaining part of the random
            // target duration is awaited.
            await Task.Delay(calculateDelayTimespan(stopwatchFakeDelay.ElapsedMilliseconds));

            switch (result.code)
            {
                case HttpStatusCode.OK:
                    {
                        // Null shows an unknown error, an empty list completes the login here, and
                        // a non-empty list opens the registration dialog with those ids.
                        var photoIds = await ErtAPIActions.registerUser(email);
                        if (photoIds != null)
                        {
                            if (photoIds.Count == 0)
                            {
                                passwordBox.Password.Clear();
                                //update main window content
                                mainWindow.bubble.Email = email;
                                // Avatar download runs on a background thread so the UI is not
                                // blocked.
                                await Task.Run(() =>
                                {
                                    mainWindow.bubble.GetGravatarPictures();
                                });

                                mainWindow.UserEmail = email;

                                //Start Update Listener
                                if (mainWindow.conversationUpdater == null)
                                {
                                    // Created on the first successful login only; later logins
                                    // reuse it.
                                    mainWindow.conversationUpdater = new ConversationUpdater(mainWindow);
                                }

                                mainWindow.flyoutLogin.Title = String.Format(Properties.Resources.flyoutLoginUserTitle, result.name);
                                mainWindow.btnFlyoutLogin.Content = Properties.Resources.btnLogout;

                                if (!defaultLogin)
                                    mainWindow.BackFromLogin();
                                else
                                    mainWindow.NaviTicket_PreviewMouseLeftButtonDown(null, null);
                            }
                            else
                            {
                                ConversationRegisterUser conversation = new ConversationRegisterUser(email, defaultLogin, photoIds)
                                {
                                    Owner = Application.Current.MainWindow,
                                    Topmost = true
                                };

                                conversation.Activate();
                                // ShowDialog blocks until the dialog closes; only then is the
                                // button restored.
                                conversation.ShowDialog();
                                await switchToLoading(false);
                            }
                        }
                        else
                        {
                            showFeedback(Properties.Resources.error_unknown);
                        }
                        break;
                    }

                case HttpStatusCode.BadGateway:
                    {
                        // Besides the message, the main window switches to the no-connection
                        // conversation.
                        showFeedback(Properties.Resources.error_apiOffline);
                        (Window.GetWindow(Application.Current.MainWindow) as MainWindow).navigateToNoConnectionConversation();
                        break;
                    }

                case HttpStatusCode.BadRequest:
                    {
                        showFeedback(Properties.Resources.error_loginFailed);
                        break;
                    }

                case HttpStatusCode.Unauthorized:
                    {
                        // The message depends on whether a code was entered at all.
                        if(String.IsNullOrEmpty(txt_2fa.Text))
                        {
                            showFeedback(Properties.Resources.error_pwFailed);
                        }
                        else
                        {
                            showFeedback(Properties.Resources.error_pw2fFailed);
                        }
                        break;
                    }

                default:
                    {
                        showFeedback(Properties.Resources.error_unknown);
                        break;
                    }
            }
        }

        /// <summary>
        /// Subtracts the elapsed time from a random target of 2500 to 3999 ms, e.g. target 3000
        /// with 800 ms elapsed waits 2200 ms, while 4200 ms elapsed gives a negative value and a
        /// zero delay.
        /// </summary>
        private TimeSpan calculateDelayTimespan(long elapsedMs)
        {
            int delayInMS = Convert.ToInt32(new Random().Next(2500, 4000) - elapsedMs);
            if (delayInMS > 0)
                return new TimeSpan(TimeSpan.TicksPerMillisecond * delayInMS);
            else
                return new TimeSpan(0);
        }

        #endregion

        private void btn_login_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            login();
        }
    }
}
