/*
 * Holds one service log record as plain strings plus a creation time, and ties the row's expanded
 * state to the text wrapping a WPF view would show. The constructor sets every string to empty
 * text, starts the entry collapsed with no wrapping, and stamps it with the current local time.
 * Changing IsExpanded also switches TextWrapping: expanding selects Wrap and collapsing selects
 * NoWrap. The class raises no change notification, so a bound view only picks up new values when
 * it reads the properties again.
 */
namespace MIRONO.Infrastructure.Interfaces.Services
{
    using System;
    using System.Windows;

    public class ServiceLogEntry
    {
        private string _date;
        private string _fse;
        private string _service;
        private bool _isExpanded;
        private TextWrapping _wrap;
        private DateTime _dateTime;

        public ServiceLogEntry()
        {
            this.IsExpanded = false;
            this.Date = string.Empty;
            this.FSE = string.Empty;
            this.Service = string.Empty;
            this.TextWrapping = TextWrapping.NoWrap;
            // DateTime.Now is local machine time, not UTC.
            this.CreationDate = DateTime.Now;
        }

        public DateTime CreationDate
        {
            get { return this._dateTime; }
            set { this._dateTime = value; }
        }

        public string Date
        {
            get { return this._date; }
            set { this._date = value; }
        }

        public string FSE
        {
            get { return this._fse; }
            set { this._fse = value; }
        }

        public string Service
        {
            get { return this._service; }
            set { this._service = value; }
        }

        public bool IsExpanded
        {
            get { return this._isExpanded; }
            set
            {
                // Assigning the current value returns early, so a TextWrapping set directly
                // through its own setter is kept until IsExpanded actually flips.
                if (value == this._isExpanded)
                {
                    return;
                }

                this._isExpanded = value;
                
                if (_isExpanded)
                    this.TextWrapping = TextWrapping.Wrap;
                else
                    this.TextWrapping = TextWrapping.NoWrap;
            }
        }

        /// <summary>
        /// This setter is independent of IsExpanded, so the two can disagree until IsExpanded next
        /// changes.
        /// </summary>
        public System.Windows.TextWrapping TextWrapping
        {
            get { return this._wrap; }
            set { this._wrap = value; }
        }
    }
}
