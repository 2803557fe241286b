/*
 * Item types for the ticket's attachment list: one wraps a file on disk, the other holds a
 * screenshot both as a WPF ImageSource for display and as the source GDI Bitmap. Both implement
 * ITicketItem so one collection can hold either kind. Both raise PropertyChanged so bound list
 * rows refresh when a value changes.
 */
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media;
using ErrorReportV2.Classes;

namespace ErrorReportV2.UserControls.TicketSteps
{
    public class FilesForTicket : ITicketItem, INotifyPropertyChanged
    {
        private string _path = "";
        public string Path
        {
            get 
            {
                return _path;
            }
            // Only a path to an existing file is accepted: the full path is stored and FileName is
            // set from the file's name, so "C:\a\..\b.txt" becomes "C:\b.txt" with FileName
            // "b.txt". A path to a missing file leaves Path and FileName unchanged, and new
            // FileInfo throws for null or empty text.
            set
            {
                if (_path != value)
                {
                    FileInfo file = new FileInfo(value);
                    if (file.Exists)
                    {
                        _path = file.FullName;
                        this.FileName = file.Name;
                        OnPropertyChanged("Path");
                    }
                    OnPropertyChanged("Path");
                }
            }
        }
        private string _fileName = "";
        public string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                if (_fileName != value)
                {
                    _fileName = value;
                    OnPropertyChanged("FileName");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class ScreenshotForTicket : ITicketItem, INotifyPropertyChanged
    {

        private ImageSource _image { get; set; }
        private Bitmap _bitmap { get; set; }


        public ImageSource Image
        {
            get
            {
                return _image;
            }
            set
            {
                if (_image != value)
                {
                    _image = value;
                    OnPropertyChanged("Image");
                }
            }
        }
        /// <summary>
        /// Kept next to Image so a list entry can be matched back to its bitmap by reference when
        /// it is removed.
        /// </summary>
        public Bitmap Bitmap
        {
            get
            {
                return _bitmap;
            }
            set
            {
                if (_bitmap != value)
                {
                    _bitmap = value;
                    OnPropertyChanged("Bitmap");
                }
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
