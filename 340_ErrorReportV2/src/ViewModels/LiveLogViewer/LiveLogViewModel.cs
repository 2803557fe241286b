using ErrorReportV2.Logic.LiveLogViewer;
using ErrorReportV2.Models.LiveLogViewer;
using System;
using System.Collections.ObjectModel;

namespace ErrorReportV2.ViewModels.LiveLogViewer {

    /// <summary>
    /// Provides a view model for viewing a live log
    /// <remarks>Since this view model has a event listener object as a field, it must implement <see cref="IDisposable"/></remarks>
    /// </summary>
    public class LiveLogViewModel : IDisposable {

        /// <summary>
        /// Provides the contents of a live log for the view to display
        /// </summary>
        public LiveLog LiveLog => this.parser.LiveLog;

        /// <summary>
        /// A shortcut to get the lines of the log
        /// </summary>
        public ObservableCollection<LiveLogLine> Lines => this.LiveLog.Lines;

        /// <summary>
        /// The parser owns the file watching and the LiveLog. The view model only passes calls on
        /// and disposes it.
        /// </summary>
        private readonly LiveLogParser parser;

        /// <summary>
        /// Creates a live log view model that parses a file based on a given file path
        /// </summary>
        /// <param name="filePath">The path to the file to live-parse</param>
        public LiveLogViewModel(string filePath) {
            this.parser = new LiveLogParser(filePath);
        }

        /// <summary>
        /// Stops the live-parsing process
        /// </summary>
        public void Pause() => this.parser.StopWatching();

        /// <summary>
        /// (Re-)Starts the live-parsing process 
        /// </summary>
        public void Start() => this.parser.StartWatching();

        #region IDisposable

        /// <summary>
        /// Disposes the parser (and thus its event listeners) so that no resources are used anymore after the view model is disposed
        /// </summary>
        public void Dispose() {
            // After Dispose, Start and Pause must not be called, since the parser they forward to
            // is disposed.
            this.parser.Dispose();
        }

        #endregion IDisposable
    }
}
