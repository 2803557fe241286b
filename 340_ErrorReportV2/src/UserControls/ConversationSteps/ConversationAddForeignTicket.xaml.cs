/*
 * Runs a two-stage dialog for linking tickets to the current user. In the first stage the user
 * types comma-separated ticket ids. The click handler rejects ids the main window already holds,
 * asks the API to send a verification code for them, and on success stores the returned
 * id-to-value map in savedIdsDic and adds the tickets to the overview. switchToCodeInput then
 * replaces the content grid with one generated code-entry grid per distinct value in that map,
 * sets codeInputMode, and rewires the main button to close the window. Each generated grid's
 * controls carry the grid index in their names and Tag, which the handlers pass to
 * findElementByName to reach sibling controls; the window closes once every grid is verified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ErrorReportV2.Classes;
using ErrorReportV2.Logic;
using ErrorReportV2.Properties;
using HtmlAgilityPack;
using QuaneVex.WPFStyles;

namespace ErrorReportV2.UserControls.ConversationSteps {
  /// <summary>
  /// Interaction logic for ConversationAddForeignTicket.xaml
  /// </summary>
  public partial class ConversationAddForeignTicket : Window {
    #region Sentry-config

    /// <summary>
    /// Logger named after this class, used below when the id map or a ticket id is empty.
    /// </summary>
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    #endregion
    /// <summary>
    /// Ticket overview that receives added, refreshed and activated tickets.
    /// </summary>
    private ConversationTicketOverview overview;
    /// <summary>
    /// False during id entry and true after switchToCodeInput; it selects which branch of
    /// txt_foreignId_TextChanged runs.
    /// </summary>
    private bool codeInputMode = false;
    /// <summary>
    /// Number of code grids built and not yet verified; when a verification brings it to zero the
    /// window closes.
    /// </summary>
    private int activeCodeGrids = 0;
    /// <summary>
    /// Set by the id-entry branch of TextChanged: true only when every comma-separated part parses
    /// as an int.
    /// </summary>
    private bool isValid = true;
    /// <summary>
    /// Distinct values from savedIdsDic, in first-seen order; each one yields one code grid, and
    /// its position becomes that grid's name suffix.
    /// </summary>
    private List<string> emails = new List<string>();
    /// <summary>
    /// Maps a ticket id to a grouping value, taken either from the API answer or set to the literal
    /// "FromTicket"; ids that share a value share one code grid.
    /// </summary>
    private Dictionary<string, string> savedIdsDic = new Dictionary<string, string>();

    /// <summary>
    /// With startOnCodeInput the id step is skipped: the single ticketId is mapped to "FromTicket",
    /// which gives exactly one code grid. The default ticketId of 0 would become the key "0".
    /// </summary>
    public ConversationAddForeignTicket(ConversationTicketOverview overview, bool startOnCodeInput = false, long ticketId = 0) {
      InitializeComponent();
      this.overview = overview;
      if (startOnCodeInput) {
        savedIdsDic.Add(ticketId.ToString(), "FromTicket");
        switchToCodeInput();
      }
    }

    /// <summary>
    /// Must run after savedIdsDic is filled, because emails is derived from its values and
    /// buildCodeInputView reads both.
    /// </summary>
    private void switchToCodeInput() {
      foreach (string val in savedIdsDic.Values) {
        if (!emails.Contains(val)) {
          emails.Add(val);
        }
      }
      btn_addForeignTicket.Content = Properties.Resources.done;
      btn_addForeignTicket.IsEnabled = true;
      gd_content.Children.Clear();
      // Rows are cleared along with the children because buildCodeInputView adds one row per grid
      // and places grid n in row n.
      gd_content.RowDefinitions.Clear();
      buildCodeInputView();
      codeInputMode = true;      
      // Swapping the handler makes the main button, now labelled done, close the window instead of
      // requesting codes again; without the removal both handlers would run.
      btn_addForeignTicket.PreviewMouseLeftButtonDown -= btn_addForeignTicket_PreviewMouseLeftButtonDown;
      btn_addForeignTicket.PreviewMouseLeftButtonDown += cancel_PreviewMouseLeftButtonDown;
    }

    /// <summary>
    /// For each value in emails, builds a grid of eight rows: content rows 0, 2, 4 and 6
    /// (description, code box, error label, send button) separated by 8-pixel spacers, with a
    /// 24-pixel gap at the bottom.
    /// </summary>
    private void buildCodeInputView() {
      int gridCount = 0;
      foreach (string email in emails) {
        gd_content.RowDefinitions.Add(
            new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
        );
        // The "_n" suffix here, together with Tag = n on the controls, is what the handlers use
        // later to locate this grid and its controls.
        Grid codeInputGrid = new Grid { Name = "gd_content_" + gridCount };
        codeInputGrid.RowDefinitions.Add(
            new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
        );
        codeInputGrid.RowDefinitions.Add(
            new RowDefinition { Height = new GridLength(8, GridUnitType.Pixel) }
        );
        codeInputGrid.RowDefinitions.Add(
            new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
        );
        codeInputGrid.RowDefinitions.Add(
            new RowDefinition { Height = new GridLength(8, GridUnitType.Pixel) }
        );
        codeInputGrid.RowDefinitions.Add(
            new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
        );
        codeInputGrid.RowDefinitions.Add(
            new RowDefinition { Height = new GridLength(8, GridUnitType.Pixel) }
        );
        codeInputGrid.RowDefinitions.Add(
            new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
        );
        codeInputGrid.RowDefinitions.Add(
            new RowDefinition { Height = new GridLength(24, GridUnitType.Pixel) }
        );
        // Counted once per value, before the ids for that value are looked up.
        activeCodeGrids++;
        List<string> tempIds = new List<string>();
        string description = "";
        // Collects every ticket id mapped to this value; these ids are the text shown in the
        // description.
        foreach (var item in savedIdsDic) {
          if (item.Value == email) {
            tempIds.Add(item.Key);
          }
        }
        if (tempIds.Count != 0) {
          if (tempIds.Count == 1) {
            description = string.Format(Properties.Resources.description_codeInput, tempIds[0]);
          }
          else {
            foreach (var item in tempIds) {
              description += item.ToString() + ", ";
            }
            // Removes the trailing ", ". For example, ids 12 and 34 build "12, 34, ", which
            // becomes "12, 34" before it is formatted into the plural resource.
            description = description.Remove(description.Length - 2);
            description = string.Format(Properties.Resources.description_codeInputs, description);
          }
          // A read-only, transparent, non-hit-testable textbox, so the description wraps like a
          // label but cannot be edited or focused.
          Textbox description_txtbox = new Textbox {
            Name = "lbl_txtbox_header_" + gridCount,
            TextWrapping = TextWrapping.Wrap,
            Text = description,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "/Resources/Fonts/#Roboto"),
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            IsHitTestVisible = false
          };
          Grid.SetRow(description_txtbox, 0);
          codeInputGrid.Children.Add(description_txtbox);

          // Tag carries the grid index so txt_foreignId_TextChanged can find this grid's button
          // and error label.
          Textbox txt_foreignId = new Textbox {
            Name = "txt_foreignId_" + gridCount,
            Width = 216,
            Height = 25,
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "/Resources/Fonts/#Roboto"),
            Tag = gridCount,
          };
          txt_foreignId.TextChanged += txt_foreignId_TextChanged;
          Grid.SetRow(txt_foreignId, 2);
          codeInputGrid.Children.Add(txt_foreignId);

          Label lbl_error = new Label {
            Name = "lbl_error_" + gridCount,
            Foreground = Brushes.Red,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Hidden
          };
          Grid.SetRow(lbl_error, 4);
          codeInputGrid.Children.Add(lbl_error);

          // This local shadows the window's btn_addForeignTicket field. It starts disabled until
          // TextChanged sees a six-character numeric code.
          PrimaryButton btn_addForeignTicket = new PrimaryButton() {
            Name = "btn_addForeignTicket_" + gridCount,
            Content = Properties.Resources.btn_addTicket,
            Width = 140,
            Height = 35,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsEnabled = false,
            Tag = gridCount,
          };
          btn_addForeignTicket.PreviewMouseLeftButtonDown += btn_sendCode_PreviewMouseLeftButtonDown;
          Grid.SetRow(btn_addForeignTicket, 6);
          codeInputGrid.Children.Add(btn_addForeignTicket);

          // Grid n goes into row n of gd_content, matching the row added at the top of this
          // iteration.
          Grid.SetRow(codeInputGrid, gridCount);
          gd_content.Children.Add(codeInputGrid);
          gridCount++;
        }
      }
    }

    /// <summary>
    /// Handles the main button in id-entry mode. Text such as "12, 34" becomes ["12","34"] once
    /// spaces are removed. Because isValid was set by TextChanged, int.Parse here only sees
    /// int-parsable parts. If any id is already in the main window, the method stops before any API
    /// call.
    /// </summary>
    private void btn_addForeignTicket_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
      if (txt_foreignId.Text.Length > 0 && isValid) {
        string[] ticketIdArray = txt_foreignId.Text.Replace(" ", "").Split(',');

        foreach (var item in ticketIdArray) {
          if ((Application.Current.MainWindow as MainWindow).isTicketAlreadyAdded(int.Parse(item))) {
            MessageBox.Show(Properties.Resources.error_ticketAlreadyAdded, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
          }
        }

        var email = (Application.Current.MainWindow as MainWindow).UserEmail;
        loadingSpinner.Visibility = Visibility.Visible;

        // The API call runs on the thread pool, but Result waits for it synchronously, so this
        // handler does not return until the answer arrives.
        var result = Task.Run(() => {
          return ErtAPIActions.requestVerificationCode(ticketIdArray, email);
        });

        var resultAnswer = result.Result;
        switch (resultAnswer.verifyEmailAnswerEnum) {
          case (VerifyEmailAnswerEnum.CODE_ALREADY_SEND): {
              MessageBox.Show(Properties.Resources.error_codeAlreadySend, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
              // The entered tickets are grouped into one code grid, as with startOnCodeInput.
              foreach (var item in ticketIdArray) {
                savedIdsDic[item] = "FromTicket";
              }
              switchToCodeInput();
              break;
            }
          case (VerifyEmailAnswerEnum.OK): {
              // On OK the API's map replaces savedIdsDic; the tickets are added to the overview
              // before the code view is built from that same map.
              savedIdsDic = resultAnswer.dicOfIds;
              addTicketToUser();
              switchToCodeInput();

              break;
            }
          case (VerifyEmailAnswerEnum.INVALID_EMAIL): { //email and ticketID'owner dont match!
              MessageBox.Show(Properties.Resources.error_invalidEmail, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
              break;
            }
          case (VerifyEmailAnswerEnum.INVALID_ID): { //ticketID is not valid
              MessageBox.Show(Properties.Resources.error_invalidId, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
              break;
            }
          case (VerifyEmailAnswerEnum.API_ERROR): {
              MessageBox.Show(Properties.Resources.error_apiError, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
              break;
            }
          case (VerifyEmailAnswerEnum.IDENTICAL_EMAILS): {
              MessageBox.Show(Properties.Resources.error_identicalEmails, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
              break;
            }
          case (VerifyEmailAnswerEnum.TICKETS_NOT_MATCHING_EMAIL): {
              MessageBox.Show(Properties.Resources.error_ticketsNotMatchingEmail, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
              break;
            }
        }
        // Reached for every answer, so the spinner is hidden whether the request succeeded or
        // failed.
        loadingSpinner.Visibility = Visibility.Hidden;
      }
      else {
        // Shown when the box is empty or when the last TextChanged found a non-integer part.
        lbl_error.Content = Properties.Resources.foreignTicketError;
        lbl_error.Visibility = Visibility.Visible;
      }
    }

    /// <summary>
    /// Handles the send button of one generated grid. The Tag gives its index n, from which the
    /// grid "gd_content_n" and that grid's own textbox and error label are found.
    /// </summary>
    private void btn_sendCode_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
      int gridCount = (int)(sender as PrimaryButton).Tag;
      var ticketGrid = findElementByName<Grid>(gd_content, "gd_content_" + gridCount);
      if (ticketGrid == null) {
        return;
      }
      Textbox txt_foreignId = findElementByName<Textbox>(ticketGrid, "txt_foreignId_" + gridCount);
      Label lbl_error = findElementByName<Label>(ticketGrid, "lbl_error_" + gridCount);

      lbl_error.Content = string.Empty;
      lbl_error.Visibility = Visibility.Hidden;

      // Accepts six or more characters that parse as an int. TextChanged enables the button only
      // at exactly six, so this is a second, looser check of the same input.
      if (txt_foreignId.Text.Length >= 6 && int.TryParse(txt_foreignId.Text, out int temp)) {
        var email = (Application.Current.MainWindow as MainWindow).UserEmail;
        var code = txt_foreignId.Text;
        loadingSpinner.Visibility = Visibility.Visible;

        var result = Task.Run(() => {
          return ErtAPIActions.sendVerificationCode(email, code);
        });

        var tickets = result.Result;
        switch (tickets) {
          // A verified grid is collapsed rather than removed, so the remaining grids keep their
          // rows and indices.
          case (VerifyCodeReturnTyp.VERIFIED): {
              ticketGrid.Visibility = Visibility.Collapsed;
              activeCodeGrids--;
              overview.refreshTickets();

              // Closes once all grids counted in buildCodeInputView have been verified.
              if (activeCodeGrids == 0) {
                this.Close();
              }
              break;
            }
          case (VerifyCodeReturnTyp.WRONG_CODE): {
              MessageBox.Show(Properties.Resources.error_wrongCode, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
              break;
            }
          case (VerifyCodeReturnTyp.EXPIRED_CODE): {
              MessageBox.Show(Properties.Resources.error_expiredCode, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
              break;
            }
          case (VerifyCodeReturnTyp.API_Error): {
              MessageBox.Show(Properties.Resources.error_apiError, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
              break;
            }
        }
        loadingSpinner.Visibility = Visibility.Hidden;
      }
      else {
        lbl_error.Content = Properties.Resources.foreignTicketError;
        lbl_error.Visibility = Visibility.Visible;
        return;
      }
    }

    /// <summary>
    /// Adds each key of savedIdsDic to the overview; a null or empty map is logged instead.
    /// </summary>
    private void addTicketToUser() {
      if (savedIdsDic != null && savedIdsDic.Count > 0) {
        foreach (var item in savedIdsDic) {
          overview.addTicket(item.Key);
        }
      }
      else {
        log.Error("saved Ids Dic is empty, cant add tickets to overview");
      }
    }

    /// <summary>
    /// Hands a non-empty id to the overview and closes the window; an empty id is logged and the
    /// window stays open.
    /// </summary>
    private void activateForeignTicket(string ticketId) {
      if (ticketId != string.Empty) {
        overview.activateForeignTicket(ticketId);
        this.Close();
      }
      else {
        log.Error("saved Ticket ID is empty, cant update ticket in overview");
      }
    }

    private void cancel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
      this.Close();
    }

    /// <summary>
    /// One handler serves both modes. In code mode the generated textboxes raise it and their Tag
    /// locates their grid; in id-entry mode it works on the window's own textbox, button and label.
    /// </summary>
    private void txt_foreignId_TextChanged(object sender, TextChangedEventArgs e) {
      if (codeInputMode) { //ticket code input
        int gridCount = (int)(sender as Textbox).Tag;

        Grid ticketGrid = findElementByName<Grid>(gd_content, "gd_content_" + gridCount);
        if (ticketGrid == null) {
          return;
        }
        Textbox txt_foreignId = findElementByName<Textbox>(ticketGrid, "txt_foreignId_" + gridCount);
        PrimaryButton btn_addForeignTicket = findElementByName<PrimaryButton>(ticketGrid, "btn_addForeignTicket_" + gridCount);
        Label lbl_error = findElementByName<Label>(ticketGrid, "lbl_error_" + gridCount);

        if (txt_foreignId == null || btn_addForeignTicket == null || lbl_error == null) {
          return;
        }

        lbl_error.Content = string.Empty;
        lbl_error.Visibility = Visibility.Hidden;

        if (btn_addForeignTicket == null || txt_foreignId == null) {
          return;
        }

        // Exactly six characters that parse as an int enable the send button: "123456" enables it,
        // while "12345" or "12a456" disable it.
        if (txt_foreignId.Text.Length == 6 && int.TryParse(txt_foreignId.Text, out int temp)) {
          btn_addForeignTicket.IsEnabled = true;
        }
        else {
          btn_addForeignTicket.IsEnabled = false;
        }
      }
      else {
        lbl_error.Content = string.Empty;
        lbl_error.Visibility = Visibility.Hidden;

        // Each comma-separated part is trimmed and must parse as an int. "12, 34" is valid, "12,"
        // fails on its empty last part, and an empty box fails as well.
        string[] itemArray = txt_foreignId.Text.Split(',');
        isValid = true;
        foreach (var item in itemArray) {
          if (!int.TryParse(item.Trim(), out int temp)) {
            isValid = false;
            break;
          }
        }
        btn_addForeignTicket.IsEnabled = isValid;
      }
    }

    /// <summary>
    /// Depth-first search of the visual tree below parent. It returns the first FrameworkElement
    /// that has the given Name and is also a T, or null when parent is null or nothing matches.
    /// </summary>
    public T findElementByName<T>(DependencyObject parent, string name) where T : FrameworkElement {
      if (parent == null) {
        return null;
      }

      int count = VisualTreeHelper.GetChildrenCount(parent);
      for (int i = 0; i < count; i++) {
        DependencyObject child = VisualTreeHelper.GetChild(parent, i);
        FrameworkElement childElement = child as FrameworkElement;
        // A child whose name matches but whose type differs is not returned; the search continues
        // into that child's own children.
        if (childElement != null && childElement.Name == name && childElement is T) {
          return childElement as T;
        }
        else {
          T resultElement = findElementByName<T>(child, name);
          if (resultElement != null)
            return resultElement;
          else {
            continue;
          }
        }
      }
      return null;
    }
  }
}
