using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace QuaneVex.WPFStyles
{
    /// <summary>
    /// Interaction logic for LoadingWave.xaml
    /// </summary>
    public partial class LoadingWave : UserControl
    {
        #region members

        private double value = 0;
        /// <summary>
        /// Parsed once per instance; the Color setter replaces it with a fresh brush, so instances
        /// never share it.
        /// </summary>
        private Brush waveColor = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF63B8FF");
        private int waveHeight = 10;
        private Duration duration = new TimeSpan(0,0,0,1,500);

        #endregion

        #region constructor
        public LoadingWave()
        {
            InitializeComponent();
        }

        #endregion

        #region properties
        /// <summary>
        /// Sets the height of the wave
        /// </summary>
        [System.ComponentModel.Description("WaveHeight 1 min 100 max")]
        public int WaveHeight
        {
            get { return waveHeight; }
            set { 
                waveHeight = value;
                // Only the grid row is resized; the stored value is not clamped to the 1..100
                // range the description names.
                rowWaveHeight.Height = new GridLength(waveHeight);
            }
        }

        /// <summary>
        /// Sets the color of the loading wave
        /// </summary>
        [System.ComponentModel.Description("Color in Hex string")]
        public string Color
        {
            get
            {
                return waveColor.ToString();
            }
            set
            {
                // ConvertFromString throws on an unparsable string, and the cast fails for a
                // non-solid brush such as a gradient.
                waveColor = (SolidColorBrush)new BrushConverter().ConvertFromString(value);
                loadingCircle.Fill = waveColor;
                path.Fill = waveColor;
                rectangle.Fill = waveColor;
            }
        }

        /// <summary>
        /// Sets the height of the wave content
        /// </summary>
        [System.ComponentModel.Description("Percentage of filling, ranging from +1.0 (empty) to 0.0 (full)")]
        //1.0 means completely unfilled, while a percentage of value 0.0 means complete filling.
        public double Value
        {
            get { return value; }
            set { 
                this.value = value;
                // The value is written straight to the Y offset, so its units are whatever the
                // XAML transform expects; no clamping is applied.
                translateTransform.Y = value;
            }
        }

        #endregion
    }
}
