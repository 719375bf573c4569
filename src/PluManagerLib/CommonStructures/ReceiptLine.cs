/*
 * Holds one receipt line (text, bold flag, alignment, line number and a length limit) and raises
 * PropertyChanged after each successful property set, for data binding.
 */
using System;
using System.ComponentModel;

namespace PluManagerLib.CommonStructures
{
    public class ReceiptLine : INotifyPropertyChanged
    {
        #region Fields

        private string text;
        private bool isBold;
        private string alignment;
        private int lineNumber;
        private int lineLengthLimit;

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;
        
        #endregion

        #region Constructors

        /// <summary>
        /// Leaves lineLengthLimit at 0, so any Text set throws until LineLengthLimit is assigned;
        /// reachable only from inside the class.
        /// </summary>
        private ReceiptLine()
        { }

        public ReceiptLine(int length)
        {
            // The stored limit is one above the given length, so length is the longest accepted
            // text: ReceiptLine(32) accepts 32 characters and rejects 33.
            this.lineLengthLimit = length+1;
        }

        #endregion

        #region Properties

        public string Text
        {
            get { return this.text; }
            set
            {
                // An over-long value is still stored before the ArgumentException, but no change
                // notification is raised; a null value throws NullReferenceException here.
                if (value.Length >= this.LineLengthLimit)
                {
                    this.text = value;
                    throw new ArgumentException("Len Error!", "Text");
                }

                this.text = value;
                this.NotifyPropertyChange("Text");
            }
        }


        public bool IsBold
        {
            get { return this.isBold; }
            set { this.isBold = value; this.NotifyPropertyChange("IsBold"); }
        }

        public string Alignment
        {
            get { return this.alignment; }
            set { this.alignment = value; this.NotifyPropertyChange("Alignment"); }
        }

        public int LineNumber
        {
            get { return this.lineNumber; }
            set { this.lineNumber = value; this.NotifyPropertyChange("LineNumber"); }
        }

        public int LineLengthLimit
        {
            get { return this.lineLengthLimit;  }
            // Changing the limit later doesn't recheck the current text.
            set { this.lineLengthLimit = value; this.NotifyPropertyChange("LineLengthLimit"); }
        }

        #endregion

        #region Private Methods

        protected void NotifyPropertyChange(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
