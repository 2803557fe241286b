/*
 * Shows a result message made of an icon label, a header and a description, styled by State.
 * Setting State picks, through a switch, the icon text and one colour shared by the icon and the
 * header. Title and Description fill the header and the text block, IsDarkThemed sets only the
 * description colour, and ShowIcon toggles the icon.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaneVex.WPFStyles
{
    /// <summary>
    /// Interaktionslogik für ResultScreen.xaml
    /// </summary>
    public partial class ResultScreen : UserControl
    {
        string title = string.Empty;
        string description = string.Empty;
        /// <summary>
        /// Starts as Success, but the icon and colours are not applied until State is assigned, so
        /// the XAML decides the initial look.
        /// </summary>
        States state = States.Success;
        bool showIcon = true;
        public States State
        {
            get { return state; }
            set
            {
                state = value;
                // Any value outside the three named members, for example (States)7, falls to
                // default and gets the same icon and colour as Warning.
                switch (state)
                {
                    case States.Success:
                        lblIcon.Content = "\uf058";
                        lblIcon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF67BA68");
                        lblFeedbackHeader.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF67BA68");
                        break;
                    case States.Warning:
                        lblIcon.Content = "\uf06a";
                        lblIcon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFFFCC00");
                        lblFeedbackHeader.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFFFCC00");
                        break;
                    case States.Error:
                        lblIcon.Content = "\uf057";
                        lblIcon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFCC3300");
                        lblFeedbackHeader.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFCC3300");
                        break;
                    default:
                        lblIcon.Content = "\uf06a";
                        lblIcon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFFFCC00");
                        lblFeedbackHeader.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFFFCC00");
                        break;
                }
            }
        }
        public string Title
        {
            get { return title; }
            set 
            { 
                title = value;
                lblFeedbackHeader.Content = title;
            }
        }
        public string Description
        {
            get { return description; }
            set
            {
                description = value;
                txtBlockDescription.Text = description;
            }
        }
        /// <summary>
        /// Switches the description between the built-in white and black brushes; the header and
        /// icon colours stay as State set them.
        /// </summary>
        public bool IsDarkThemed
        {
            get { return isDarkThemed; }
            set
            {
                isDarkThemed = value;
                if(isDarkThemed)
                {
                    txtBlockDescription.Foreground = Brushes.White;
                }
                else
                {
                    txtBlockDescription.Foreground = Brushes.Black;
                }
            }
        }
        public bool ShowIcon
        {
            get { return showIcon; }
            set 
            { 
                showIcon = value;
                // Hidden keeps the icon's layout space reserved rather than collapsing it.
                if(showIcon)
                {
                    lblIcon.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    lblIcon.Visibility = System.Windows.Visibility.Hidden;
                }
            }
        }

        bool isDarkThemed;

        public ResultScreen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Members take 0, 1 and 2 in declaration order, so default(States) is Error even though
        /// the state field starts at Success.
        /// </summary>
        public enum States
        {
            Error,
            Warning,
            Success
        }
    }
}
