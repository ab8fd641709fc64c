/*
 * Wraps one service log entry for display. The constructor copies the entry's date, FSE and
 * service text, then pads the date to a two-digit month and day so it can be parsed into EntryDate
 * for sorting. Service returns text shaped by SplitLineToMultiline according to IsExpanded, while
 * OriginalService returns the stored text unchanged. Changing IsExpanded switches TextWrapping and
 * raises a change for Service, so a bound view re-reads the collapsed or full text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Text;
using System.Windows;
using Microsoft.Practices.Prism.ViewModel;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Widgets.StatusWidget.ViewModel
{
    public class ServiceEntryViewModel : NotificationObject, IDisposable, IServiceEntryViewModel
    {
        private DateTime _entryDate;
        private string _date;
        private string _fse;
        private string _service;
        private bool _isExpanded;
        private TextWrapping _textWrapping;
        private int _textHeight;

        public ServiceEntryViewModel(ServiceLogEntry entry)
        {
            Date = entry.Date;
            FSE = entry.FSE;
            Service = entry.Service;
            _textHeight = 50;
            _textWrapping = TextWrapping.NoWrap;
            // _isExpanded already defaults to false, so this assignment returns early in the
            // setter and raises no notification.
            IsExpanded = false;

            // Format the date to compare dates
            var dateString = Date;
            // A first slash at index 1 means a one-digit month, and prepending a zero turns
            // "3/5/2021" into "03/5/2021".
            var index = dateString.IndexOf('/');
            if (index < 2) 
                dateString = "0" + dateString;
            index = dateString.LastIndexOf('/');
            // After month padding, the last slash sits at index 5 when the day has two digits;
            // index 4 means a one-digit day, so a zero is inserted before it.
            if (index < 5)
            {
                // With "03/5/2021" the last slash is at 4: monthPart is "03/", dayAndYear is
                // "5/2021", and the result is "03/05/2021".
                var monthPart = dateString.Substring(0, index - 1);
                var dayAndYear = dateString.Substring(index - 1, dateString.Length - index + 1);
                dateString = monthPart + "0" + dayAndYear;
            }

            // A date string in any other layout throws here and stops construction. The parse uses
            // the invariant culture.
            EntryDate = DateTime.ParseExact(dateString, "MM/dd/yyyy", CultureInfo.InvariantCulture);
        }

        #region Properties

        public string Date
        {
            get
            {
                return _date;
            }

            set
            {
                if (_date == value)
                    return;

                _date = value;

                RaisePropertyChanged(() => Date);
            }
        }

        public DateTime EntryDate
        {
            get
            {
                return _entryDate;
            }

            set
            {
                if (_entryDate == value)
                    return;

                _entryDate = value;

                RaisePropertyChanged(() => EntryDate);
            }
        }

        public string FSE
        {
            get
            {
                return _fse;
            }

            set
            {
                if (_fse == value)
                    return;

                _fse = value;

                RaisePropertyChanged(() => FSE);
            }
        }

        public string Service
        {
            get
            {
                // The getter's result depends on IsExpanded, so code that needs the stored text,
                // such as the export, reads OriginalService instead.
                return SplitLineToMultiline(_service);
            }

            set
            {
                if (_service == value)
                    return;

                _service = value;

                RaisePropertyChanged(() => Service);
            }
        }
        public string OriginalService
        {
            get
            {
                return _service;
            }
        }
        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }

            set
            {
                if (_isExpanded == value)
                    return;

                _isExpanded = value;

                RaisePropertyChanged(() => IsExpanded);
                if (IsExpanded)
                    TextWrapping = TextWrapping.Wrap;
                else
                    TextWrapping = TextWrapping.NoWrap;

                // Service's getter depends on IsExpanded, so this notification makes bindings
                // fetch the collapsed or full text after a toggle.
                RaisePropertyChanged(() => Service);
            }
        }

        public int TextHeight
        {
            get
            {
                return _textHeight;
            }

            set
            {
                if (_textHeight == value)
                    return;

                _textHeight = value;

                RaisePropertyChanged(() => TextHeight);
            }
        }

        public TextWrapping TextWrapping
        {
            get
            {
                return _textWrapping;
            }

            set
            {
                if (_textWrapping == value)
                    return;

                _textWrapping = value;

                RaisePropertyChanged(() => TextWrapping);
            }
        }

        #endregion

        public void Dispose()
        {
        }

        /// <summary>
        /// Text with no '\n' is returned as is; a null input throws at Split. Otherwise a collapsed
        /// entry shows its first line plus "...", and an expanded entry rejoins the lines with a
        /// carriage return (char 13): "a\nb\nc" gives "a..." or "a\rb\rc".
        /// </summary>
        public string SplitLineToMultiline(string input)
        {
            var joined = new StringBuilder();

            var lines = input.Split('\n');
            if (lines.Length == 1)
                return input;

            if (!IsExpanded)
                return lines[0] + "...";

            var newlines = new List<string>();
            foreach (var line in lines)
            {
                newlines.Add(line);
            }

            int currentLineNo = 1;
            foreach (var item in newlines)
            {
                // currentLineNo starts at 1, so every line except the last gets a trailing
                // carriage return.
                if (currentLineNo < newlines.Count)
                {
                    joined.Append(item + (char) 13);
                    currentLineNo++;
                }
                else
                {
                    joined.Append(item);
                }
            }

            return joined.ToString();
        }
    }
}
