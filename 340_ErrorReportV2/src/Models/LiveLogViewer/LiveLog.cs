/*
 * Holds the lines of a live log together with the line whose content is longest, and raises
 * PropertyChanged when that line changes so bindings refresh. Lines is not watched here; a caller
 * must pass each new line to TryUpdateLongestLine.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ErrorReportV2.Models.LiveLogViewer
{
    public class LiveLog : INotifyPropertyChanged
    {
        public ObservableCollection<LiveLogLine> Lines { get; set; } = new ObservableCollection<LiveLogLine>();

        private LiveLogLine _longestLine;
        public LiveLogLine LongestLine
        {
            get { return _longestLine; }
            set
            {
                // Compares references, so setting the same instance raises no event.
                if (_longestLine != value)
                {
                    _longestLine = value;
                    OnPropertyChanged(nameof(LongestLine));
                }
            }
        }

        public void TryUpdateLongestLine(LiveLogLine line)
        {
            // A null line or null content compares false and changes nothing, and ties keep the
            // earlier line. With no current longest line the threshold is 0, so any non-empty line
            // takes over but an empty one does not.
            if (line?.Content?.Length > (LongestLine?.Content?.Length ?? 0))
            {
                LongestLine = line;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
