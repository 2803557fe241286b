/*
 * A WPF user control that lets a signed-in user pick a time until which certificate skip mode
 * stays on, save it through CertificateSkipModeHelper, and watch a live countdown of an existing
 * entry. On load it attaches to a shared one-second DispatcherTimer and asks the helper for a
 * stored date and creator. A future date shows the entry card, starts the countdown and locks the
 * duration choices; anything else hides the card and unlocks them. Preset items or a date/time
 * flyout write deactivatedUntil in UTC, which drives the main window's Save button. The public
 * btnSave_Click stores that value and reloads the entry, and when the countdown reaches zero the
 * entry is removed and the choices reopen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using log4net;
using ErrorReportV2.Logic.CertificateSkipMode;

using System.Reflection;
using System.Globalization;

using System.Linq;

namespace ErrorReportV2.UserControls.CertificateSkipModeSteps
{
    // Main UserControl for handling Certificate Skip Mode in the Toolkit.
    public partial class CertificateSkipMode : UserControl
    {
        /// <summary>
        /// Logger named after the declaring type, which is found by reflection.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// UTC target chosen but not yet saved. Null means nothing is chosen, which keeps Save
        /// disabled through UpdateDeactivatedUntilLabel; availabilityTimeSelectBtn(false) resets it
        /// to null.
        /// </summary>
        private DateTime? deactivatedUntil;
        /// <summary>
        /// Main window whose btnContinue is relabelled as Save and enabled or disabled here, and
        /// whose IconBlink is called when the countdown expires.
        /// </summary>
        private MainWindow sentMain;
        
        /// <summary>
        /// Stays null when the credentials lookup in the constructor throws ArgumentException;
        /// LoadExistingCertificateInfo checks for null and locks the choices in that case.
        /// </summary>
        private CertificateSkipModeHelper certificateSkipModeLogic;

        /// <summary>
        /// Written as the creator of a saved entry and used in log lines. btnSave_Click refuses to
        /// save when it equals string.Empty.
        /// </summary>
        private string userEmail;



        /// <summary>
        /// Static, so every instance of this control shares one timer. Each loaded instance adds its
        /// own Tick handler, and Stop in any instance halts ticks for all of them.
        /// </summary>
        private static DispatcherTimer countdownTimer;
        /// <summary>
        /// Guards the double-checked creation in GetOrCreateTimer.
        /// </summary>
        private static readonly object timerLock = new object();

        // Countdown target time (UTC)
        private DateTime? countdownTarget;

        /// <summary>
        /// Colours for the countdown label, picked by remaining time in UpdateCountdownDisplay.
        /// </summary>
        private static readonly SolidColorBrush BrushRed = new SolidColorBrush(Color.FromRgb(231, 76, 60));
        private static readonly SolidColorBrush BrushOrange = new SolidColorBrush(Color.FromRgb(243, 156, 18));
        private static readonly SolidColorBrush BrushGreen = new SolidColorBrush(Color.FromRgb(46, 204, 113));

        /// <summary>
        /// Freezing makes the shared brushes unmodifiable, so one set can serve every instance of
        /// the control.
        /// </summary>
        static CertificateSkipMode()
        {
            BrushRed.Freeze();
            BrushOrange.Freeze();
            BrushGreen.Freeze();
        }



        /// <summary>
        /// The named elements, such as flyoutDatePicker, exist only after InitializeComponent, so
        /// the button and flyout setup must follow it.
        /// </summary>
        public CertificateSkipMode(MainWindow main, string userEmail)
        {
            sentMain = main;
            this.userEmail = userEmail;
            try
            {
                // Only ArgumentException is caught here; any other exception from the lookup or
                // the helper constructor leaves the control constructor.
                var credentials = ErrorReportV2.Logic.SEConfig.SEConfigHelper.GetCCCredentials();
                certificateSkipModeLogic = new CertificateSkipModeHelper(credentials.CustomerNumber, credentials.SecretKey);
            }
            catch (ArgumentException exception)
            {
                log.Error($"Failed to initialize CertificateSkipModeHelper: {exception.Message}");
            }
            InitializeComponent();

            sentMain.btnContinue.Content = ErrorReportV2.Properties.Resources.mainWindowSave;
            sentMain.btnContinue.Visibility = Visibility.Visible;
            flyoutDatePicker.hideInstanly();

            // Stores the shared timer in the static field, creating it on first use.
            countdownTimer = GetOrCreateTimer();
            // Detaching on Unloaded stops an unloaded control from reacting to the shared timer,
            // which itself keeps its running state.
            Unloaded += (s, e) => countdownTimer.Tick -= CountdownTimer_Tick;
        }

        // Updates UI elements and loads existing certificate info when the user control is loaded.
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps a single subscription when Loaded fires again for the
            // same control; removing a handler that is not attached does nothing.
            countdownTimer.Tick -= CountdownTimer_Tick;
            countdownTimer.Tick += CountdownTimer_Tick;
            // The label is drawn first. LoadExistingCertificateInfo may then lock the choices,
            // which refreshes it again.
            UpdateDeactivatedUntilLabel();
            LoadExistingCertificateInfo();
        }

        // Updates the label that shows how long the client is deactivated for, based on the selected time.
        private void UpdateDeactivatedUntilLabel()
        {
            // Both conditions are needed, so while an existing entry has the time selection
            // disabled, Save stays disabled even if a time was held.
            if (deactivatedUntil.HasValue && formItemTimeSelect.IsEnabled)
            {
                // The stored UTC value is shown in local time; for example, a 12:00 UTC target
                // appears as 13:00 in a UTC+1 zone.
                lblDeactivatedUntil.Content = $"{ErrorReportV2.Properties.Resources.certificateSModeDeactUntil} {deactivatedUntil.Value.ToLocalTime():dd.MM.yy} - {deactivatedUntil.Value.ToLocalTime():HH:mm}";
                lblDeactivatedUntil.Visibility = Visibility.Visible;
                sentMain.btnContinue.IsEnabled = true;
                
            }
            else
            {
                lblDeactivatedUntil.Visibility = Visibility.Collapsed;
                sentMain.btnContinue.IsEnabled = false;
            }
        }

        // Loads the existing certificate details from the registry and prepare the UI.
        private void LoadExistingCertificateInfo()
        {
            // Without a helper nothing can be read or saved, so the card is hidden and the choices
            // are locked.
            if (certificateSkipModeLogic == null)
            {
                borderExistingCert.Visibility = Visibility.Collapsed;
                availabilityTimeSelectBtn(false);
                return;
            }

            try
            {
                string dateValue = certificateSkipModeLogic.ReadRegistryValue();
                string enabledByValue = certificateSkipModeLogic.ReadEnabledByValue();

                // An entry counts only when both the date and the creator are returned; if either
                // is missing, it is treated as no entry.
                if (dateValue != null && enabledByValue != null)
                {
                    // RoundtripKind keeps the kind encoded by the "o" string that btnSave_Click
                    // writes, so a UTC value stays UTC when compared with DateTime.UtcNow.
                    if (DateTime.TryParse(dateValue, null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var date))
                    {
                        // An entry that expired while the control was not running is removed at
                        // load. The bool returned by RemoveRegistryValues is not checked on this
                        // path.
                        if (date < DateTime.UtcNow)
                        {
                            certificateSkipModeLogic.RemoveRegistryValues();
                            log.Info($"The existing Certificate Skip Mode entry has expired and was automatically removed.");

                            borderExistingCert.Visibility = Visibility.Collapsed;
                            StopCountdown();
                            availabilityTimeSelectBtn(true);
                            return;
                        }


                        txtEnabledBy.Text =
                            $"{ErrorReportV2.Properties.Resources.certificateSModeCreatedBy}: {enabledByValue}";
                        txtValidUntil.Text =
                            $"{ErrorReportV2.Properties.Resources.certificateSModeValidUn}: {date.ToLocalTime():dd.MM.yyyy HH:mm}";
                        borderExistingCert.Visibility = Visibility.Visible;

                        // The countdown starts before the choices are locked. Locking also clears
                        // deactivatedUntil and disables Save.
                        StartCountdown(date);
                        availabilityTimeSelectBtn(false);
                    }
                    else
                    {
                        // An unparseable date is logged and shown as no entry, but it is not
                        // removed, so the same warning repeats on every load.
                        log.Warn($"The stored date value could not be parsed: {dateValue}");

                        // Hide the certificate skip mode entry card
                        borderExistingCert.Visibility = Visibility.Collapsed;
                        StopCountdown();
                        availabilityTimeSelectBtn(true);
                    }
                }
                else
                {
                    // Hide the certificate skip mode entry card  
                    borderExistingCert.Visibility = Visibility.Collapsed;
                    StopCountdown();
                    availabilityTimeSelectBtn(true);
                }
            }
            catch (Exception exception)
            {
                // Any exception from the helper or from building the display ends in the same
                // state as having no entry.
                log.Error("Error loading the existing certificate info: ", exception);

                borderExistingCert.Visibility = Visibility.Collapsed;
                StopCountdown();
                availabilityTimeSelectBtn(true);
            }
        }




        /// <summary>
        /// One display update runs at once, so the label does not wait a full second for the first
        /// tick.
        /// </summary>
        private void StartCountdown(DateTime target)
        {
            countdownTarget = target;
            lblCountdown.Visibility = Visibility.Visible;
            UpdateCountdownDisplay();
            countdownTimer.Start();
        }

        /// <summary>
        /// The timer is shared, so stopping it here halts ticks for every instance. Clearing the
        /// target makes later ticks on this instance do nothing.
        /// </summary>
        private void StopCountdown()
        {
            countdownTimer.Stop();
            countdownTarget = null;
            lblCountdown.Visibility = Visibility.Collapsed;
        }

        // Processes the countdown timer tick and refresh the display or stops when the target is reached.
        private void CountdownTimer_Tick(object sender, EventArgs e)
        {
            // Another instance can restart the shared timer after this one stopped, so ticks may
            // still arrive here with no target; they are ignored without stopping the timer.
            if (countdownTarget == null)
            {
                return;
            }

            UpdateCountdownDisplay();
        }

        // Computes the remaining time and updates the countdown label with formatting and color context.
        private void UpdateCountdownDisplay()

        {
            // A direct call with no target stops the timer and hides the label.
            if (countdownTarget == null)
            {
                StopCountdown();
                return;
            }

            // Both operands are UTC. For example, a target of 12:00:00Z at 11:58:30Z leaves
            // 00:01:30, which is shown in red.
            TimeSpan countdownRemaining = countdownTarget.Value - DateTime.UtcNow;

            string formatted;
            // At or past zero the control stops the timer, blinks the icon, removes the entry,
            // hides the card and reopens the choices, and no time text is drawn.
            if (countdownRemaining <= TimeSpan.Zero)
            {
                StopCountdown();
                
                try
                {
                    // IconBlink is wrapped so that a failure there is only logged and the removal
                    // below still runs.
                    sentMain.IconBlink();
                }
                catch (Exception exception)
                {
                    log.Error("Icon Blink failed", exception);
                }

                // Remove the registry values when the countdown expires
                certificateSkipModeLogic.RemoveRegistryValues();

                // Hide the certificate skip mode entry card
                borderExistingCert.Visibility = Visibility.Collapsed;
                log.Info($"Certificate Skip Mode has expired and was automatically removed.");

                availabilityTimeSelectBtn(true);
                return;
            }
            if (countdownRemaining < TimeSpan.Zero)
                countdownRemaining = TimeSpan.Zero;


            // Whole days are shown as a prefix. For example, 1 day 2 h 3 min 4 s gives "1d
            // 02:03:04", while 5 h 6 min gives "05:06:00", because Hours is the 0–23 component.
            if (countdownRemaining.TotalDays >= 1)
            {
                formatted = $"{(int)countdownRemaining.TotalDays}d {countdownRemaining.Hours:D2}:{countdownRemaining.Minutes:D2}:{countdownRemaining.Seconds:D2}";
            }
            else
            {
                formatted = $"{countdownRemaining.Hours:D2}:{countdownRemaining.Minutes:D2}:{countdownRemaining.Seconds:D2}";
            }

            // The resource text is joined directly to the time, with no separator added here.
            lblCountdown.Content = $"{ErrorReportV2.Properties.Resources.certificateSModeTimerRemaining}{formatted}";

            // Color keyed by remaining time until expiry: under 2 min = red, under 10 min = orange, otherwise green.
            if (countdownRemaining <= TimeSpan.FromMinutes(2))
            {
                // The thresholds are inclusive: exactly 2:00 left is red, exactly 10:00 left is
                // orange, and 10:01 is green.
                lblCountdown.Foreground = BrushRed;
            }
            else if (countdownRemaining <= TimeSpan.FromMinutes(10))
            {
                lblCountdown.Foreground = BrushOrange;
            }
            else
            {
                lblCountdown.Foreground = BrushGreen;
            }
        }

        // Handles the remove certificate button click and removes the registry entry after user confirmation.
        private void btnRemoveCert_Click(object sender, RoutedEventArgs e)
        {
            // Only a Yes answer goes on to removal; No leaves everything as it is.
            var result = MessageBox.Show(
                ErrorReportV2.Properties.Resources.certificateSModeReallyActivated,
                ErrorReportV2.Properties.Resources.certificateSModeRemoveEntry,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                // On true the card and countdown go away and the choices reopen. On false the card
                // stays and an error box is shown.
                if (certificateSkipModeLogic.RemoveRegistryValues())
                {
                    borderExistingCert.Visibility = Visibility.Collapsed;
                    StopCountdown();


                    log.Info($"Certificate Skip Mode entry was removed by user: {userEmail}.");
                    availabilityTimeSelectBtn(true);
                }
                else
                {
                    log.Error($"Failed to remove the Certificate Skip Mode entry for user {userEmail}.");
                    MessageBox.Show(ErrorReportV2.Properties.Resources.certificateSModeCouldNotRemoved, 
                        ErrorReportV2.Properties.Resources.errorGeneric, 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Error);
                }
            }
        }

        // Sets the deactivation target to the sum of the current UTC time and the provided duration.
        private void SetDeactivatedUntil(TimeSpan duration)
        {
            // Presets count from the moment of the click, so choosing 1 hour at 10:15 UTC gives
            // 11:15 UTC. The label refresh then enables Save if the time selection item is
            // enabled.
            deactivatedUntil = DateTime.UtcNow.Add(duration);
            UpdateDeactivatedUntilLabel();
        }

        // Handles preview clicks on the flyout area to show or hide the date and time picker.
        private void flyoutTimeSelect_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // OK starts disabled each time the flyout area is clicked. Only ValidateDateTimeInput
            // enables it again.
            btnOkDatePicker.IsEnabled = false;
            if (sender is FrameworkElement sentFrameworkElement)
            {
                // Opening clears any message and fills in the current local date, hour and minute.
                // Setting these texts fires the TextChanged validators. The filled-in time is
                // never accepted as it is, because it must be more than one minute ahead.
                if (!flyoutDatePicker.IsShown)
                {
                    flyoutDatePicker.show();
                    SetDatePickerInfo(null);
                    txtDate.Text = DateTime.Now.Date.ToString("d");
                    txtHours.Text = DateTime.Now.Hour.ToString("D2");
                    txtMinutes.Text = DateTime.Now.Minute.ToString("D2");
                }
                else
                {
                    flyoutDatePicker.hide();
                }
            }
        }

        // Handles the one hour duration selection and sets the deactivation target.
        private void formItem1Hour_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Preset of one hour from now.
            SetDeactivatedUntil(TimeSpan.FromHours(1));
        }

        // Handles the one day duration selection and sets the deactivation target.
        private void formItem1Day_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Preset of one day from now.
            SetDeactivatedUntil(TimeSpan.FromDays(1));
        }

        // Handles the one week duration selection and sets the deactivation target.
        private void formItem1Week_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Preset of seven days from now.
            SetDeactivatedUntil(TimeSpan.FromDays(7));
        }

        // Saves the current certificate skip mode entry to the registry and log the registry edit.
        public void btnSave_Click()
        {
            // Without a chosen time nothing is written and only a warning is logged.
            if (deactivatedUntil.HasValue)
            {
                if (userEmail != string.Empty)
                {
                    log.Info($"User {userEmail} activate certificate skip mode until {deactivatedUntil.Value}");
                    // The "o" round-trip format is what LoadExistingCertificateInfo parses back
                    // with RoundtripKind.
                    certificateSkipModeLogic.CreateRegistryKeyAndValue(deactivatedUntil.Value.ToString("o"), userEmail);

                    // The choices are locked and Save disabled before reloading. The reload then
                    // shows the card and starts the countdown if the helper returns the new entry.
                    availabilityTimeSelectBtn(false);
                    sentMain.btnContinue.IsEnabled = false;
                    LoadExistingCertificateInfo();
                }
                else
                {
                    MessageBox.Show(ErrorReportV2.Properties.Resources.LoginInfoCertificateSMode, ErrorReportV2.Properties.Resources.errorGeneric, MessageBoxButton.OK, MessageBoxImage.Error);
                }

            }
            else
            {
                log.Warn($"No deactivation time set, nothing to save");
            }
        }

        // Shows or hides info/warning messages below the DateTime picker fields.
        private void SetDatePickerInfo(string message)
        {
            // A null or empty message hides the label and clears its content.
            if (string.IsNullOrEmpty(message))
            {
                lblDatePickerInfo.Visibility = Visibility.Collapsed;
                lblDatePickerInfo.Content = string.Empty;
            }
            else
            {
                lblDatePickerInfo.Content = message;
                lblDatePickerInfo.Visibility = Visibility.Visible;
            }
        }

        // Prevents non-numeric input in the TextBoxes.
        private void NumericOnly_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Marking the event handled drops any typed text that contains a non-digit, so signs
            // such as '-' and separators cannot be typed into the fields.
            e.Handled = e.Text.Any(c => !char.IsDigit(c));
        }

        // Validates the date and time input fields and update UI feedback.
        private void ValidateDateTimeInput()
        {
            // isValid tracks the date and isValidTime tracks the hour and minute.
            // SetDatePickerInfo overwrites the label, so a message from the time checks replaces
            // one from the date check.
            bool isValid = false;
            bool isValidTime = false;

            string datePartString = txtDate.Text.Trim();
            string hourString = txtHours.Text.Trim();
            string minuteString = txtMinutes.Text.Trim();

            // The date must have a two-digit day, a two-digit month and a four-digit year
            // separated by dots. Earlier days are rejected, and today passes on to the time check
            // below.
            if (DateTime.TryParseExact(datePartString, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime selectedDate))
            {
                isValid = true;
                if (selectedDate.Date < DateTime.Now.Date)
                {
                    isValid = false;
                    SetDatePickerInfo(ErrorReportV2.Properties.Resources.dateTimePickerSelectFutureDate);
                }
                
            }
            else if (!isValid)
            {
                // An empty date field stays invalid but shows no message.
                if (!string.IsNullOrWhiteSpace(datePartString))
                {
                    SetDatePickerInfo(ErrorReportV2.Properties.Resources.dateTimePickerSelectDate);
                }
            }

            // Both fields must hold integers, with the hour from 0 to 23 and the minute from 0 to
            // 59.
            if (!string.IsNullOrWhiteSpace(hourString) &&
                !string.IsNullOrWhiteSpace(minuteString) &&
                int.TryParse(hourString, out int hour) &&
                int.TryParse(minuteString, out int minute) &&
                hour >= 0 && hour <= 23 &&
                minute >= 0 && minute <= 59)
            {
                isValidTime = true;

                if (isValid)
                {
                    if (selectedDate.Date == DateTime.Now.Date)
                    {
                        // For today the time must be more than one minute ahead. For example, at
                        // 14:30:20, entering 14:31 gives 14:31:00, which is not after 14:31:20, so
                        // it is rejected; 14:32 passes.
                        if (selectedDate.AddHours(hour).AddMinutes(minute) <= DateTime.Now.AddMinutes(1))
                        {
                            isValidTime = false;
                            SetDatePickerInfo(ErrorReportV2.Properties.Resources.dateTimePickerSelectFutureTime);
                        }
                    }
                }
                
            }
            else if (!string.IsNullOrWhiteSpace(hourString) || !string.IsNullOrWhiteSpace(minuteString))
            {
                // Show error if either hour or minute is invalid, but not if both are empty.
                if (!string.IsNullOrWhiteSpace(hourString) && int.TryParse(hourString, out hour) && (hour < 0 || hour > 23))
                {
                    // This branch gives messages only for numbers out of range, such as hour 24 or
                    // minute 60.
                    SetDatePickerInfo(ErrorReportV2.Properties.Resources.dateTimePickerEnterValidHour);
                }
                else if (!string.IsNullOrWhiteSpace(minuteString))
                {
                    if (int.TryParse(minuteString, out minute) && (minute < 0 || minute > 59))
                    {
                        SetDatePickerInfo(ErrorReportV2.Properties.Resources.dateTimePickerEnterValidMinute);

                    }
                }
            }

            // The message is cleared only when everything is valid; otherwise the last message set
            // stays visible.
            if (isValid && isValidTime)
            {
                
                SetDatePickerInfo(null);
            }
            // Update OK button state
            btnOkDatePicker.IsEnabled = isValid && isValidTime;

        }

        // Triggers validation when hour text changes after initialization.
        private void txtHours_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // TextChanged can fire while the XAML is still loading and btnOkDatePicker is still
            // null, so validation is skipped until then.
            if (btnOkDatePicker != null)
                ValidateDateTimeInput();
        }

        // Triggers validation when minute text changes after initialization.
        private void txtMinutes_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (btnOkDatePicker != null)
                ValidateDateTimeInput();
        }

        // Triggers validation when date text changes after initialization.
        private void txtDate_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (btnOkDatePicker != null)
                ValidateDateTimeInput();
        }

        /// <summary>
        /// OK checks again on its own, in the order hour, minute, date. The first failure shows its
        /// message and keeps the flyout open.
        /// </summary>
        private void btnOk_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!int.TryParse(txtHours.Text, out int hour) || hour < 0 || hour > 23)
            {
                SetDatePickerInfo(ErrorReportV2.Properties.Resources.dateTimePickerEnterValidHour);
                return;
            }

            if (!int.TryParse(txtMinutes.Text, out int minute) || minute < 0 || minute > 59)
            {
                SetDatePickerInfo(ErrorReportV2.Properties.Resources.dateTimePickerEnterValidMinute);
                return;
            }

            if (!DateTime.TryParseExact(txtDate.Text.Trim(), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime selectedDate))
            {
                SetDatePickerInfo(ErrorReportV2.Properties.Resources.dateTimePickerSelectDate);
                return;
            }

            // This builds a local wall-clock time. A past date fails the one-minute check below,
            // so no separate past-day test is needed.
            DateTime selectedDateTime = selectedDate.AddHours(hour).AddMinutes(minute);

            if (selectedDateTime <= DateTime.Now.AddMinutes(1))
            {
                SetDatePickerInfo(ErrorReportV2.Properties.Resources.dateTimePickerSelectFutureTime);
                return;
            }

            // Convert from local time to UTC for storage
            deactivatedUntil = DateTime.SpecifyKind(selectedDateTime, DateTimeKind.Local).ToUniversalTime();
            // The refresh shows the chosen time and enables Save when the time selection item is
            // enabled.
            UpdateDeactivatedUntilLabel();

            // Close flyout after a valid selection
            flyoutDatePicker.hide();

        }

        // Hides the date and time picker and leaves the selected deactivation time unchanged.
        private void btnCancelDatePicker_Click(object sender, RoutedEventArgs e)
        {
            // Hiding the flyout leaves deactivatedUntil and the Save state as they were.
            flyoutDatePicker.hide();
        }

        // Returns the existing countdown timer or creates a thread safe instance when needed.
        private static DispatcherTimer GetOrCreateTimer()
        {
            // Double-checked locking creates a single timer for all instances. A DispatcherTimer
            // built without a dispatcher binds to the dispatcher of the creating thread.
            if (countdownTimer == null)
            {
                lock (timerLock)
                {
                    if (countdownTimer == null)
                    {
                        countdownTimer = new DispatcherTimer
                        {
                            Interval = TimeSpan.FromSeconds(1)
                        };
                    }
                }
            }
            return countdownTimer;
        }


        // Enables or disables the time selection items and refreshes the deactivation label.
        private void availabilityTimeSelectBtn(bool isAvailable)
        {
            // When locking, deactivatedUntil is also cleared, so a time picked earlier cannot be
            // saved while an entry exists.
            if (isAvailable)
            {
                formItemTimeSelect.IsEnabled = true;
                formItemTimeSelect.Opacity = 1;

                formItem1Hour.IsEnabled = true;
                formItem1Hour.Opacity = 1;
                formItem1Day.IsEnabled = true;
                formItem1Day.Opacity = 1;
                formItem1Week.IsEnabled = true;
                formItem1Week.Opacity = 1;
            }
            else
            {
                deactivatedUntil = null;
                formItemTimeSelect.IsEnabled = false;
                formItemTimeSelect.Opacity = 0.5;
                formItem1Hour.IsEnabled = false;
                formItem1Hour.Opacity = 0.5;
                formItem1Day.IsEnabled = false;
                formItem1Day.Opacity = 0.5;
                formItem1Week.IsEnabled = false;
                formItem1Week.Opacity = 0.5;
            }
            // The label and Save state are refreshed after the change. After locking this always
            // hides the label and disables Save.
            UpdateDeactivatedUntilLabel();

        }

    }
}
