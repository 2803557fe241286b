using ErrorReportV2.Classes;
using ErrorReportV2.UserControls;
using ErrorReportV2.UserControls.ConversationSteps;
using ErrorReportV2.UserControls.ConversationSteps.CustomToast;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Controls;

namespace ErrorReportV2.Logic
{
    /// <summary>
    /// Class to automatically update the current conversation view
    /// </summary>
    public class ConversationUpdater
    {
        #region Variables
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Bool to check if a update is running rigth now
        /// </summary>
        bool isUpdating = false;

        MainWindow main;

        //in Milliseconds
        double updateIntervallInMS = TimeSpan.FromSeconds(30).TotalMilliseconds;
        DateTime lastUpdate = DateTime.UtcNow;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so every UI access below
        /// goes through the Dispatcher.
        /// </summary>
        private Timer timer = new Timer(); // declared outside of main
        #endregion

        /// <summary>
        /// Constructor for ConversationUpdater
        /// </summary>
        /// <param name="mainWindow">Reference to the MainWindow</param>
        public ConversationUpdater(MainWindow mainWindow)
        {
            timer.AutoReset = true;
            timer.Interval = updateIntervallInMS;
            timer.Enabled = true;

            // The handler ignores the timer's arguments; checkForUpdates is called with nulls.
            timer.Elapsed += delegate { checkForUpdates(null, null); };

            timer.Start();
            // main is assigned after the timer starts; this is only harmless because the first
            // tick comes a full interval (30 s) later.
            main = mainWindow;
        }

        /// <summary>
        /// Get the current active view and if it is a conversationOverview start getting updates
        /// </summary>
        /// <param name="source">Source of the event</param>
        /// <param name="e">Event arguments</param>
        private void checkForUpdates(object source, ElapsedEventArgs e)
        {
            // Skips a tick while an earlier search is still running, so searches never overlap;
            // the flag is cleared at the end of searchForUpdate or right here when no overview is
            // shown.
            if (!isUpdating)
            {
                isUpdating = true;
                UserControl currentControl = null;

                // CurrentConversationControl is a UI object and must be read on the dispatcher
                // thread.
                main.Dispatcher.Invoke(() =>
                {
                    currentControl = main.CurrentConversationControl;
                });

                // Updates are only searched while one of the two conversation views is visible;
                // other views skip the tick.
                if (currentControl is ConversationOverview || currentControl is ConversationTicketOverview)
                {
                    Task.Run(() => searchForUpdate());
                }
                else
                {
                    isUpdating = false;
                }
            }
        }

        /// <summary>
        /// Get all uppdated tickets of the user associated with the email of the current user
        /// </summary>
        /// <returns>boolean if nothing could be found</returns>
        private async Task searchForUpdate()
        {
            try
            {
                // The previous timestamp is the lower bound of this query and lastUpdate moves
                // forward before the call, so a failed request does not repeat the same window
                // later.
                DateTime tempTime = lastUpdate;
                lastUpdate = DateTime.UtcNow;
                string email = String.Empty;
                this.main.Dispatcher.Invoke(() =>
                {
                    email = this.main.UserEmail;

                });

                ReturnUpdatedEntries updateRequestTest = await Task.Run(() =>
                {
                    // The request covers changes since tempTime, in UTC, for the current user's
                    // email.
                    return ErtAPIActions.getAllUpdatedUserTickets(email, tempTime);
                });

                // Sound and icon flash fire whenever any entry came back, even if all its
                // conversations turn out to be the user's own and no toast is shown.
                if (updateRequestTest.api_answer != ConnectionTyp.NoTickets && updateRequestTest.api_answer != ConnectionTyp.NoConnection && updateRequestTest.updatedEntries.Count > 0)
                {
                    notifyUser();

                    //Remove new conversations which originate from the current customer self
                    List<UpdateEntry> updateEntryList = new List<UpdateEntry>();
                    foreach (UpdateEntry entry in updateRequestTest.updatedEntries)
                    {
                        // Walks backwards so removing an item does not shift the indexes still to
                        // visit.
                        for (int i = entry.conversations.Count - 1; i >= 0; i--)
                        {
                            // Drops replies written by the user themself, so only others' replies
                            // count as new.
                            if (entry.conversations[i].support_email == main.UserEmail)
                            {
                                entry.conversations.Remove(entry.conversations[i]);
                            }
                        }
                        // Entries with nothing left after filtering get no toast, but still get
                        // their status applied below.
                        if (entry.conversations.Count > 0)
                            updateEntryList.Add(entry);
                    }
                    //Set the new Ticket status even when the last status could be the new one
                    setNewTicketStates(updateRequestTest.updatedEntries);

                    //Check if it is empty then nothing is new
                    if (updateEntryList.Count > 0)
                        showCustomToast(updateEntryList);
                }
            }
            catch (Exception e)
            {
                log.Error($"Search for updates failed, {e}");
            }

            // Reached on both success and failure, so a thrown error never blocks later ticks.
            isUpdating = false;
        }

        /// <summary>
        /// Sets the status of the entries which are in the update boundery
        /// </summary>
        /// <param name="entries">valid updated entries</param>
        private void setNewTicketStates(List<UpdateEntry> entries)
        {
            try
            {
                main.Dispatcher.Invoke(() =>
                {
                    foreach (UpdateEntry entry in entries)
                    {
                        foreach (FreshDeskTicket currentTicket in main.TicketBracket.ticketEntries)
                        {
                            if (currentTicket.id == entry.id)
                            {
                                // Appends the new conversations to the cached ticket; the
                                // filtering above has already removed the user's own replies from
                                // these lists.
                                currentTicket.conversations = currentTicket.conversations.Concat(entry.conversations).ToList();
                                currentTicket.status = entry.status;
                                currentTicket.statusString = entry.statusString;
                                UserControl view = main.CurrentConversationControl;
                                if (view is ConversationTicketOverview)
                                {
                                    ConversationTicketOverview view2 = view as ConversationTicketOverview;
                                    view2.updateTicketStatus(entry);
                                }
                                else if (view is ConversationOverview)
                                {
                                    ConversationOverview view2 = view as ConversationOverview;
                                    // SelectedTicketEntry may be null when the overview shows no
                                    // ticket.
                                    if (view2.SelectedTicketEntry != null && entry.id == view2.SelectedTicketEntry.id)
                                        view2.setStatus(entry.statusString, entry.status);
                                }
                            }
                        }

                    }
                });

            }
            catch (Exception e)
            {
                log.Error($"Set new Ticket States failed, {e}");
            }

        }

        /// <summary>
        /// This method plays a sound
        /// </summary>
        private void notifyUser()
        {
            this.main.Dispatcher.Invoke(() =>
            {
                // Major 6 with minor 0 or 1 covers Vista and Windows 7; XP is major 5, so it also
                // takes this branch.
                if (Environment.OSVersion.Version.Major <= 6 && Environment.OSVersion.Version.Minor <= 1) // For Windows 7 and older
                {
                    System.Media.SystemSounds.Asterisk.Play(); // because SystemSounds.Notify doesn't work (anymore?) on windows XP
                }
                else
                {
                    System.Media.SystemSounds.Hand.Play();
                }

                try
                {
                    // Resolves the application's main window rather than using main; failure to
                    // blink only logs.
                    var window = System.Windows.Window.GetWindow(System.Windows.Application.Current.MainWindow) as MainWindow;
                    window.IconBlink();

                }
                catch (Exception e)
                {
                    log.Error($"Icon Blink failed, {e}");
                }
            });
        }

        /// <summary>
        /// The attribute has no effect on a method; the UI work runs inside Dispatcher.Invoke
        /// instead.
        /// </summary>
        [STAThread]
        private void showCustomToast(List<UpdateEntry> updatedEntries)
        {
            try
            {
                this.main.Dispatcher.Invoke(() =>
                {
                    UserControl view = main.CurrentConversationControl;

                    log.Debug($"Add {updatedEntries.Count()} Notifications");

                    // Counts one notification per updated ticket before deciding which are already
                    // on screen; those are subtracted again below.
                    this.main.addNotifications(updatedEntries.Count());

                    if (view is ConversationTicketOverview)
                    {
                        ConversationTicketOverview view2 = view as ConversationTicketOverview;
                        view2.setNotificationStates(updatedEntries);

                        CustomToastWindow customToast = new CustomToastWindow(this.main);
                        customToast.showMessage(this, GlobalDictionaryClass.gravatarDic, updatedEntries);
                        customToast.Show();
                        customToast.Activate();
                    }
                    else if (view is ConversationOverview) //at this point it could be that the SelectedEntry is null if the user is on another ticketOverview site
                    {
                        ConversationOverview view2 = view as ConversationOverview;

                        // With one entry, an update to the ticket open on screen is shown at once
                        // and its notification taken back.
                        if (updatedEntries.Count == 1)
                        {
                            if (updatedEntries[0].conversations.Count > 0)
                            {
                                if (view2.SelectedTicketEntry != null && updatedEntries[0].id == view2.SelectedTicketEntry.id)//Can also be done if there is more than one update entry
                                {
                                    log.Debug("Updated Ticket is the selected Ticket");//If you are in a detailview of a ticket it is already notifed when you are in a subsite
                                    this.main.addNotifications(-1);

                                    view2.updateCurrentTicket(updatedEntries[0].conversations);
                                }
                                else // The selected one isnt in the notfication list. so set the found updated ticket in the TicketBracket to a notification
                                {
                                    // Marks only the first matching cached ticket, then stops both
                                    // loops.
                                    bool foundE = false;
                                    foreach (UpdateEntry entry in updatedEntries)
                                    {
                                        foreach (FreshDeskTicket currentTicket in this.main.TicketBracket.ticketEntries)
                                        {
                                            if (currentTicket.id == entry.id)
                                            {
                                                log.Debug("Found updated Ticket in TicketEntries");
                                                currentTicket.notification++;
                                                foundE = true;
                                                break;
                                            }
                                        }
                                        if (foundE)
                                            break;
                                    }
                                }
                            }
                        }
                        else if (updatedEntries.Count > 1)
                        {
                            // Iterates a copy because matching entries are removed from
                            // updatedEntries inside the loop.
                            foreach (UpdateEntry entry in updatedEntries.ToList())
                            {
                                if (view2.SelectedTicketEntry != null && entry.id == view2.SelectedTicketEntry.id)
                                {
                                    this.main.addNotifications(-1);
                                    view2.updateCurrentTicket(entry.conversations);
                                    // Removed entries are not shown in the toast, which gets the
                                    // list that remains.
                                    updatedEntries.Remove(entry);
                                }
                            }

                            foreach (UpdateEntry entry in updatedEntries)
                            {
                                foreach (FreshDeskTicket currentTicket in this.main.TicketBracket.ticketEntries)
                                {
                                    if (currentTicket.id == entry.id)
                                    {
                                        log.Debug("Found updated Ticket in TicketEntries");
                                        // No break here, so every cached ticket with that id gets
                                        // a notification.
                                        currentTicket.notification++;
                                    }
                                }
                            }
                        }
                        else
                        {
                            log.Error($"Updated Entries count is {updatedEntries.Count()}");
                        }


                        // Still shown if the list became empty after removing the open ticket.
                        CustomToastWindow customToast = new CustomToastWindow(this.main);
                        customToast.showMessage(this, GlobalDictionaryClass.gravatarDic, updatedEntries);
                        customToast.Show();
                        customToast.Activate();
                    }
                    else
                    {
                        log.Debug("Current Control is not an Overview");
                    }
                });
            }
            catch (Exception e)
            {
                // Failures here are logged at Debug level with the message only, unlike the other
                // methods.
                log.Debug(e.Message);
            }
        }

        /// <summary>
        /// Show the ticket the user clicked on in the updatetoast or open the updateEntries in the conversationTicketOverview
        /// </summary>
        /// <param name="updateEntries">The update entries the user has</param>
        public void showNotifedTicket(List<UpdateEntry> updateEntries)
        {
            try
            {
                log.Debug($"Show Notified Ticket,Count: {updateEntries.Count}");

                //When there is just one updated ticket show it, otherwise open the ticketoverview and show the updated tickets
                if (updateEntries.Count == 1)
                {
                    // Opens the single ticket and clears all its notifications from the global
                    // count; if it is not cached, nothing happens.
                    foreach (FreshDeskTicket currentTicket in this.main.TicketBracket.ticketEntries)
                    {
                        if (currentTicket.id == updateEntries[0].id)
                        {
                            this.main.addNotifications((-1) * currentTicket.notification);
                            currentTicket.notification = 0;
                            this.main.navigateToConversationOverview(currentTicket);
                            this.main.Activate();
                            break;
                        }
                    }
                }
                else if (updateEntries.Count > 1)
                {
                    // For several tickets the ticket list is opened instead of any one ticket.
                    this.main.navigateToConversationTicketOverview();
                    this.main.Activate();
                }
                else
                {
                    log.Error($"Updated Entries count is {updateEntries.Count()}");
                }
            }
            catch (Exception e)
            {
                log.Error(e);
                // Errors here surface to the user, since this runs from a click on the toast.
                System.Windows.Forms.MessageBox.Show(Properties.Resources.error_unknown, Properties.Resources.errorCaption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
    }
}
