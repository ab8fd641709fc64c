/*
 * Copies the fields of a log4net LoggingEvent into a plain object with settable properties, so
 * views can bind to log entries as ordinary properties.
 */
using System;
using log4net.Core;

namespace ObservableCollectionAppender
{
    public class LogEvent
    {
        public LogEvent(LoggingEvent logEvent)
        {
            TimeStamp = logEvent.TimeStamp;
            // TimeStamp and Date start with the same value, but each is settable on its own.
            Date = logEvent.TimeStamp;
            Level = logEvent.Level;
            ThreadName = logEvent.ThreadName;
            RenderedMessage = logEvent.RenderedMessage;
            Domain = logEvent.Domain;
            Identity = logEvent.Identity;
            Logger = logEvent.LoggerName;
            // Location stays null when the event carries no location information.
            if (logEvent.LocationInformation != null)
            {
                Location = logEvent.LocationInformation.FullInfo;
            }
            UserName = logEvent.UserName;
        }

        public DateTime TimeStamp { get; set; }

        public DateTime Date { get; set; }

        public Level Level { get; set; }

        /// <summary>
        /// LevelName is read from Level on each access, so it throws if Level has been set to null.
        /// </summary>
        public string LevelName { get { return Level.DisplayName; } }

        public string ThreadName { get; set; }

        public string RenderedMessage { get; set; }

        public string Domain { get; set; }

        public string Identity { get; set; }

        public string Location { get; set; }

        public string UserName { get; set; }

        public string Logger { get; set; }
    }
}
