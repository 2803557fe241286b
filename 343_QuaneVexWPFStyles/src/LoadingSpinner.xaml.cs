/*
 * Wraps five dot animations in one control and starts them when the control is constructed. Its
 * Start, Stop, Pause and Resume methods apply the same call to each animation, using the control
 * itself as the containing element. Start and Stop also show and hide the control, while Pause and
 * Resume leave visibility alone. IsDarkThemed repaints the five dots with one of two fixed colors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaneVex.WPFStyles
{
    /// <summary>
    /// Interaction logic for LoadingSpinner.xaml
    /// </summary>
    public partial class LoadingSpinner : UserControl
    {
        #region VarsAndProps
        bool isDarkThemed;
        #endregion
       
        #region Methods
        public LoadingSpinner()
        {
            InitializeComponent();
            // Starts the dots as soon as the control is built, so a new spinner is visible and
            // running without a call to Start.
            Start();
        }

        public void Start()
        {
            this.Visibility = Visibility.Visible;

            // The true argument makes each animation controllable, which the Stop, Pause and
            // Resume calls with this same element need in order to act on it.
            LoadingDot1.Begin(this, true);
            LoadingDot2.Begin(this, true);
            LoadingDot3.Begin(this, true);
            LoadingDot4.Begin(this, true);
            LoadingDot5.Begin(this, true);
        }

        public void Restart()
        {
            Stop();
            Start();
        }

        public void Resume()
        {
            LoadingDot1.Resume(this);
            LoadingDot2.Resume(this);
            LoadingDot3.Resume(this);
            LoadingDot4.Resume(this);
            LoadingDot5.Resume(this);
        }

        public void Stop()
        {
            LoadingDot1.Stop(this);
            LoadingDot2.Stop(this);
            LoadingDot3.Stop(this);
            LoadingDot4.Stop(this);
            LoadingDot5.Stop(this);
            // Hidden rather than Collapsed, so the spinner keeps its layout space while stopped.
            this.Visibility = Visibility.Hidden;
        }

        public void Pause()
        {
            LoadingDot1.Pause(this);
            LoadingDot2.Pause(this);
            LoadingDot3.Pause(this);
            LoadingDot4.Pause(this);
            LoadingDot5.Pause(this);
        }

        public bool IsDarkThemed
        {
            get
            {
                return isDarkThemed;
            }
            set
            {
                // Every set repaints all five dots, even when the value is the same; the field
                // only records the choice for the getter.
                isDarkThemed = value;
                if (isDarkThemed)
                {
                    this.dot1.Fill = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF23AEF3");
                    this.dot2.Fill = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF23AEF3");
                    this.dot3.Fill = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF23AEF3");
                    this.dot4.Fill = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF23AEF3");
                    this.dot5.Fill = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF23AEF3");

                }
                else
                {
                    this.dot1.Fill = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF006699");
                    this.dot2.Fill = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF006699");
                    this.dot3.Fill = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF006699");
                    this.dot4.Fill = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF006699");
                    this.dot5.Fill = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF006699");
                }
            }
        }
        #endregion
    }
}
