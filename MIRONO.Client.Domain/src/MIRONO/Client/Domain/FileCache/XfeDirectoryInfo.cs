/*
 * Describes one directory entry as a bindable object: each property raises PropertyChanged when
 * its value changes, through the notification base class. DateAdded starts at the local time of
 * construction. DirectoryName has no backing field; it is worked out from Directory on every read.
 */
using System;
using System.IO;
using Microsoft.Practices.Prism.ViewModel;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Client.Domain.FileCache
{
    public class XfeDirectoryInfo : NotificationObject, IXfeDirectoryInfo
    {
        public XfeDirectoryInfo()
        {
            // Goes through the property setter, so it raises a change notification, but nothing
            // can be listening yet during construction.
            DateAdded = DateTime.Now;
        }

        private string _name;
        public String Name
        {
            get { return _name; }

            set
            {
                // Skipping equal values avoids firing PropertyChanged for no-op assignments;
                // string equality here compares content, not reference.
                if (_name == value)
                    return;

                _name = value;
                // The lambda lets the base class take the property name from the expression, so
                // renaming the property also renames the notification.
                RaisePropertyChanged(() => Name);
            }
        }

        private string _directory;
        public String Directory
        {
            get { return _directory; }

            set
            {
                if (_directory == value)
                    return;

                _directory = value;
                RaisePropertyChanged(() => Directory);
            }
        }

        private DateTime _dateAdded;
        public DateTime DateAdded
        {
            get { return _dateAdded; }

            set
            {
                if (_dateAdded == value)
                    return;

                _dateAdded = value;
                RaisePropertyChanged(() => DateAdded);
            }
        }

        private bool _isLocked;
        public bool IsLocked
        {
            get { return _isLocked; }

            set
            {
                if (_isLocked == value)
                    return;

                _isLocked = value;
                RaisePropertyChanged(() => IsLocked);
            }
        }

        private bool _isAvailable;

        public bool IsAvailable
        {
            get { return _isAvailable; }

            set
            {
                if (_isAvailable == value)
                    return;

                _isAvailable = value;
                RaisePropertyChanged(() => IsAvailable);
            }
        }

        private bool _isNetworkConnected;
        public bool IsNetworkConnected
        {
            get { return _isNetworkConnected; }

            set
            {
                if (_isNetworkConnected == value)
                    return;

                _isNetworkConnected = value;
                RaisePropertyChanged(() => IsNetworkConnected);
            }
        }

        private DirectoryType _type;
        /// <summary>
        /// Type and DriveType use the same compare-then-notify pattern as the other properties,
        /// here on enum values.
        /// </summary>
        public DirectoryType Type
        {
            get { return _type; }

            set
            {
                if (_type == value)
                    return;

                _type = value;
                RaisePropertyChanged(() => Type);
            }
        }

        private DriveType _driveType;

        public DriveType DriveType
        {
            get { return _driveType; }

            set
            {
                if (_driveType == value)
                    return;

                _driveType = value;
                RaisePropertyChanged(() => DriveType);
            }
        }

        /// <summary>
        /// Has no setter and raises no notification of its own; bindings pick up a new value only
        /// when they read it again.
        /// </summary>
        public string DirectoryName
        {
            get
            {
                try
                {
                    // Null, empty or whitespace-only Directory yields an empty string without
                    // building a DirectoryInfo.
                    if (String.IsNullOrWhiteSpace(Directory))
                        return String.Empty;

                    var di = new DirectoryInfo(Directory);
                    // Returns the last path segment, for example "Run1" for "C:\Data\Run1".
                    return di.Name;
                }
                catch (Exception exception)
                {
                    // Any exception from parsing the path is reported through the helper, and the
                    // getter returns an empty string instead of throwing.
                    ExceptionHelper.HandleException(exception);
                    return String.Empty;
                }
            }
        }
    }
}
