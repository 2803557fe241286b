// MainWindow members that the rollback, certificate-skip-mode and file-depot screens call; state
// and helpers only, no navigation.
// - loadStepBar(..., visibility): the step bar as before, shown or hidden (Rollback hides it while
//   the list loads).
// - IconBlink(): draws attention to the window when a job finished in the background (flashes the
//   taskbar button until the window is in front).
// - loadingLineDots: the loading indicator the rollback screen shows while the hotfix list loads,
//   placed at the left of the footer.
// - selectedInternalRollbackId: the rollback chosen in the rollback list.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ErrorReportV2.UserControls
{
    public partial class MainWindow
    {
        public string selectedInternalRollbackId;

        private QuaneVex.WPFStyles.LoadingLineDots _loadingLineDots;

        public QuaneVex.WPFStyles.LoadingLineDots loadingLineDots
        {
            get
            {
                if (_loadingLineDots == null)
                {
                    _loadingLineDots = new QuaneVex.WPFStyles.LoadingLineDots
                    {
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Visibility = Visibility.Hidden
                    };
                    GridContentFooter.Children.Add(_loadingLineDots);
                }
                return _loadingLineDots;
            }
        }

        public void loadStepBar(bool decreaseRectangle, int steps, int currentstep, Visibility visibility)
        {
            loadStepBar(decreaseRectangle, steps, currentstep);
            GridStepbar.Visibility = visibility;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        private const uint FLASHW_ALL = 3;
        private const uint FLASHW_TIMERNOFG = 12;

        public void IconBlink()
        {
            if (IsActive)
            {
                return;
            }
            var info = new FLASHWINFO
            {
                hwnd = new WindowInteropHelper(this).Handle,
                dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG,
                uCount = uint.MaxValue,
                dwTimeout = 0
            };
            info.cbSize = (uint)Marshal.SizeOf(info);
            FlashWindowEx(ref info);
        }
    }
}
