/*
 * A log4net appender that turns each logging event into a LogEvent and adds it to an
 * ObservableCollection through a given WPF Dispatcher, so a UI can bind to the log. The appender
 * is found by name among the repository's appenders. SetCollection must supply a dispatcher before
 * anything is recorded, while GetCollection only hands back the collection, creating it if needed.
 * Events logged while the collection or the dispatcher is still missing are dropped.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using log4net.Appender;
using log4net.Core;
using System.Windows.Threading;

namespace log4net.Appender
{
    public class ObservableCollectionAppender : AppenderSkeleton
    {
        public ObservableCollection<global::ObservableCollectionAppender.LogEvent> Collection;

        /// <summary>
        /// Returns false for a null name or when no appender with that name is of this type.
        /// Otherwise it sets the dispatcher on the first match and creates the collection only if
        /// it is absent, so existing entries and bindings survive, and returns true.
        /// </summary>
        public static bool SetCollection(Dispatcher distpather, string appenderName)
        {
            if (appenderName == null)
            {
                return false;
            }
            ObservableCollectionAppender observableCollectionAppender = LogManager.GetRepository().GetAppenders().Where(appender =>
            {
                return appender.Name == appenderName;
            }).OfType<ObservableCollectionAppender>().FirstOrDefault();
            if (observableCollectionAppender == null)
            {
                return false;
            }
            observableCollectionAppender.Dispatcher = distpather;
            if (observableCollectionAppender.Collection == null)
            {
                observableCollectionAppender.Collection = new ObservableCollection<global::ObservableCollectionAppender.LogEvent>();
            }
            return true;
        }

        /// <summary>
        /// Returns null for a null name or when nothing matches. The collection is created on first
        /// request, so SetCollection and GetCollection, called in either order, share one instance.
        /// </summary>
        public static ObservableCollection<global::ObservableCollectionAppender.LogEvent> GetCollection(string appenderName)
        {
            if (appenderName == null)
            {
                return null;
            }
            return LogManager.GetRepository().GetAppenders().Where(appender =>
            {
                return appender.Name == appenderName;
            }).Select(appender =>
            {
                return appender as ObservableCollectionAppender;
            }).Where(observableAppender =>
                observableAppender != null).Select(
                observableAppender =>
                {
                    return observableAppender.Collection ?? (observableAppender.Collection = new ObservableCollection<global::ObservableCollectionAppender.LogEvent>());
                }).FirstOrDefault();
        }

        public Dispatcher Dispatcher { get; set; }


        public string LocationInfo { get; set; }

        protected override bool RequiresLayout
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Both Collection and Dispatcher must be set, or the event is discarded without any error.
        /// </summary>
        protected override void Append(LoggingEvent LoggingEvent)
        {
            if (Collection == null || Dispatcher == null)
            {
                return;
            }
            if (Collection == null)
            {
                Collection = new ObservableCollection<global::ObservableCollectionAppender.LogEvent>();
            }
            // The LogEvent is built and added inside the queued delegate, on the dispatcher's
            // thread, because a collection bound to WPF controls must change on their thread.
            // BeginInvoke does not wait, so entries appear asynchronously.
            Dispatcher.BeginInvoke(new Action(() => Collection.Add(new global::ObservableCollectionAppender.LogEvent(LoggingEvent))));
        }
    }
}
