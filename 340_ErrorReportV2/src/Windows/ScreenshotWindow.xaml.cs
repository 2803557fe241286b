/*
 * Shows a movable frame that the user drags and resizes over the screen, then captures either the
 * area under the frame or the whole virtual desktop into a Bitmap. Resizing works through edge
 * rectangles: a mouse press sets ResizeInProcess and captures the mouse, each move while the flag
 * is set recomputes the size and position, and a release clears the flag. Either capture hides and
 * closes this window, then opens a ScreenshotResultWindow and hands it the bitmap, sentMain,
 * ticketStep1 and this window. Cancel closes the frame and shows sentMain again.
 */
using ErrorReportV2.UserControls;
using ErrorReportV2.UserControls.TicketSteps;
using ErrorReportV2.Windows;
using log4net;
using log4net.Config;
using Newtonsoft.Json.Linq;
using QuaneVex.WPFStyles;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Application = System.Windows.Application;

namespace ErrorReportV2.Windows
{
    /// <summary>
    /// Interaktionslogik für ScreenshotWindow.xaml
    /// </summary>
    public partial class ScreenshotWindow : Window
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public MainWindow sentMain;
        public TicketStep1CreateTicket ticketStep1;
        /// <summary>
        /// True between a press and a release on a resize rectangle; mouse moves resize the window
        /// only while it is set.
        /// </summary>
        private bool ResizeInProcess = false;

        public ScreenshotWindow()
        {
            InitializeComponent();
            // Loads the log4net settings from the application configuration each time a frame
            // window is created.
            XmlConfigurator.Configure();
        }

        private void Resize_Init(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Shapes.Rectangle senderRect = sender as System.Windows.Shapes.Rectangle;
            if (senderRect != null)
            {
                ResizeInProcess = true;
                // Mouse capture keeps move events going to the rectangle even after the pointer
                // leaves it during a fast drag.
                senderRect.CaptureMouse();
            }
        }

        private void Resize_End(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Shapes.Rectangle senderRect = sender as System.Windows.Shapes.Rectangle;
            if (senderRect != null)
            {
                ResizeInProcess = false;
                senderRect.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Lets Window_SizeChanged skip only the first event.
        /// </summary>
        private bool firstResize = true;

        /// <summary>
        /// The pointer position is taken relative to the window stored in the rectangle's Tag. Each
        /// edge word found in the lower-cased name applies its own rule, and the checks are
        /// independent, so a name containing both top and left resizes both axes. Right and bottom
        /// set the size from the pointer plus 5.
        /// </summary>
        private void Resizeing_Form(object sender, MouseEventArgs e)
        {
            if (ResizeInProcess)
            {
                System.Windows.Shapes.Rectangle senderRect = sender as System.Windows.Shapes.Rectangle;
                Window mainWindow = senderRect.Tag as Window;
                if (senderRect != null)
                {
                    double width = e.GetPosition(mainWindow).X;
                    double height = e.GetPosition(mainWindow).Y;
                    senderRect.CaptureMouse();
                    if (senderRect.Name.ToLower().Contains("right"))
                    {
                        width += 5;
                        if (width > 0)
                            mainWindow.Width = width;
                    }

                    if (senderRect.Name.ToLower().Contains("left"))
                    {
                        // The shift and the width change are equal and opposite, so the right edge
                        // stays put. With the pointer at X -20, the value becomes -25, Left moves
                        // 25 to the left and Width grows by 25.
                        width -= 5;
                        mainWindow.Left += width;
                        width = mainWindow.Width - width;
                        if (width > 0)
                        {
                            mainWindow.Width = width;
                        }
                    }

                    if (senderRect.Name.ToLower().Contains("bottom"))
                    {
                        height += 5;
                        if (height > 0)
                            mainWindow.Height = height;
                    }

                    if (senderRect.Name.ToLower().Contains("top"))
                    {
                        // Same rule vertically: Top moves by the offset and Height changes by its
                        // negation.
                        height -= 5;
                        mainWindow.Top += height;
                        height = mainWindow.Height - height;
                        if (height > 0)
                            mainWindow.Height = height;
                    }
                }
            }
        }

        private void btnTakeScreenshot_Click(object sender, RoutedEventArgs e)
        {
            // WPF positions are in device-independent units, and this transform scales them to
            // physical pixels. At 150% scaling M11 is 1.5, so Left 100 and Width 400 become 150
            // and 600.
            var toDevice = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice;
            // The window is hidden before copying so that the frame is not drawn into the captured
            // pixels.
            Hide();
            // The window's WPF size and position are converted to device pixels so the capture
            // matches the frame at any display scaling.
            int pxLeft = Convert.ToInt32(Left * toDevice.M11);
            int pxTop = Convert.ToInt32(Top * toDevice.M22);
            int pxWidth = Convert.ToInt32(Width * toDevice.M11);
            int pxHeight = Convert.ToInt32(Height * toDevice.M22);
            // The bitmap is not disposed here; after this method it is reachable only through the
            // result window.
            Bitmap memoryImage = new Bitmap(pxWidth, pxHeight);
            System.Drawing.Graphics memoryGraphics = System.Drawing.Graphics.FromImage(memoryImage);
            memoryGraphics.CopyFromScreen(pxLeft, pxTop, 0, 0, new System.Drawing.Size(pxWidth, pxHeight), System.Drawing.CopyPixelOperation.SourceCopy);
            var resultWindow = new ScreenshotResultWindow();
            resultWindow.bitmap = memoryImage;
            // The result window is 50 units larger than the frame in each dimension, and
            // scrollbars stay hidden for a frame-sized capture.
            resultWindow.Height = this.Height + 50;
            resultWindow.Width = this.Width + 50;
            resultWindow.sentMain = sentMain;
            resultWindow.ticketStep1 = ticketStep1;
            resultWindow.capturePoints = this;
            resultWindow.imageScrollviewer.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Hidden;
            resultWindow.imageScrollviewer.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Hidden;
            this.Close();
            resultWindow.Show();
        }

        private void middleDrag_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                try
                {
                    lblMove.Visibility = Visibility.Hidden;
                    // DragMove throws when the left button is no longer pressed; the empty catch
                    // ignores that case, and the move hint stays hidden either way.
                    this.DragMove();
                }
                catch { }
            }
        }

        private void btnAllScreens_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            // VirtualScreen spans all monitors, so Left and Top can be negative when a monitor
            // sits left of or above the primary one. Copying from those coordinates puts the whole
            // desktop at the bitmap's origin.
            var left = System.Windows.Forms.SystemInformation.VirtualScreen.Left;
            var top = System.Windows.Forms.SystemInformation.VirtualScreen.Top;
            var width = System.Windows.Forms.SystemInformation.VirtualScreen.Width;
            var height = System.Windows.Forms.SystemInformation.VirtualScreen.Height;

            using (var memoryImage = new Bitmap(width, height))
            {
                // The Graphics object is released as soon as the copy finishes.
                using (var memoryGraphics = System.Drawing.Graphics.FromImage(memoryImage))
                {
                    memoryGraphics.CopyFromScreen(left, top, 0, 0, new System.Drawing.Size(width, height), System.Drawing.CopyPixelOperation.SourceCopy);
                }
                var resultWindow = new ScreenshotResultWindow();
                resultWindow.bitmap = memoryImage;
                resultWindow.WindowState = WindowState.Normal;
                resultWindow.sentMain = sentMain;
                resultWindow.ticketStep1 = ticketStep1;
                resultWindow.capturePoints = this;
                // The whole desktop is usually larger than the result window, so scrollbars are
                // shown for this capture.
                resultWindow.imageScrollviewer.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Visible;
                resultWindow.imageScrollviewer.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Visible;
                this.Close();
                resultWindow.Show();
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Close and back to ticket window
            this.Close();
            sentMain.Show();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Ignore the first size change, which happens while the window renders itself
            if (firstResize)
            {
                firstResize = false;
                return;
            }

            // Hide the resize notice once the user resizes the window
            lblResize.Visibility = Visibility.Hidden;
        }
    }
}
