/*
 * Holds the display state for one reading: the reading, its formatted result text, its status and
 * an optional data range. Each setter raises PropertyChanged after it stores a new value, so bound
 * views can refresh.
 */
using System.ComponentModel;
using Calrira.Utilities;

namespace BrilaNo.UIModel
{
    public class ReadingDataModel : IReadingDataModel, INotifyPropertyChanged
    {
        ReadingModel reading;
        string resultDisplay;
        StatusModel readingStatus;
        Option<ReadingDataRange> dataRange;

        public ReadingDataModel() { }

        public ReadingModel Reading
        {
            get { return reading; }
            // A value is stored and announced only if != says it differs from the stored one, and
            // handlers run after the field is updated, so they read the new value.
            set { if (reading != value) { reading = value; propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Reading))); } }
        }

        /// <summary>
        /// Interface callers get the same reading typed as IReadingModel, and only through a
        /// getter.
        /// </summary>
        IReadingModel IReadingDataModel.Reading => Reading;
        
        public string ResultDisplay
        {
            get { return resultDisplay; }
            set { if (resultDisplay != value) { resultDisplay = value; propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ResultDisplay))); } }
        }

        public StatusModel ReadingStatus
        {
            get { return readingStatus; }
            set { if (readingStatus != value) { readingStatus = value; propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ReadingStatus))); } }
        }
        
        public Option<ReadingDataRange> DataRange
        {
            get { return dataRange; }
            set { if (dataRange != value) { dataRange = value; propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DataRange))); } }
        }
        
        private event PropertyChangedEventHandler propertyChanged;
        /// <summary>
        /// Handlers are kept in the private propertyChanged delegate, which every setter invokes
        /// directly.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged { add { propertyChanged += value; } remove { propertyChanged -= value; } }
    }
}
