using System;
using System.Threading;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>
    /// Calculator requests made one at a time, each answered through its owner's synchronizer event
    /// (the export service's and the data-QC calculator's). Each request gets an event of its own,
    /// and a reply is handled only while its request is the one waited for, so a reply that comes
    /// after its wait timed out neither releases a later wait nor writes into the data of a later one.
    /// </summary>
    public class CalculatorReplies
    {
        private readonly object replylock = new object();
        private readonly Func<AutoResetEvent> getSynchronizer;
        private readonly Action<AutoResetEvent> setSynchronizer;

        public CalculatorReplies(Func<AutoResetEvent> getSynchronizer, Action<AutoResetEvent> setSynchronizer)
        {
            this.getSynchronizer = getSynchronizer;
            this.setSynchronizer = setSynchronizer;
        }

        /// <summary>
        /// Gives the request about to be made an event of its own and returns the callback to hand
        /// to GetData.
        /// </summary>
        public Action<ICalculatedData, Exception> Awaited(Action<ICalculatedData, Exception> callback)
        {
            var synchronizer = new AutoResetEvent(false);
            lock (replylock)
            {
                setSynchronizer(synchronizer);
            }
            return (calcedData, ex) =>
            {
                lock (replylock)
                {
                    if (getSynchronizer() == synchronizer)
                    {
                        callback(calcedData, ex);
                    }
                }
            };
        }

        /// <summary>
        /// Waits for the reply to the last request. On a timeout the request is given up, so a
        /// later reply to it is dropped; one handled just before the timeout still counts.
        /// </summary>
        public bool WaitForReply(int timeout)
        {
            AutoResetEvent synchronizer = getSynchronizer();
            if (synchronizer.WaitOne(timeout))
            {
                return true;
            }
            lock (replylock)
            {
                setSynchronizer(new AutoResetEvent(false));
                return synchronizer.WaitOne(0);
            }
        }
    }
}
