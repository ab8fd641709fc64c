/*
 * Carries one status change of a data QC test as a payload with only private setters, and
 * publishes it through a Prism composite presentation event so subscribers get all five values
 * together.
 */
using Microsoft.Practices.Prism.Events;
using System;

namespace DataQCTestBase
{
    public class DataQCTestStatusChange
    {
        /// <summary>
        /// Data defaults to null and message to an empty string, so a caller reporting a bare
        /// status passes only the first three arguments.
        /// </summary>
        public DataQCTestStatusChange(
            Guid id,
            string targetAssay,
            DataQCTestStatusChangeEventType status,
            object data = null,
            string message = "")
        {
            Status = status;
            Message = message;
            Id = id;
            Data = data;
            TargetAssay = targetAssay;
        }

        public DataQCTestStatusChangeEventType Status { get; private set; }
        public string Message { get; private set; }
        public Guid Id { get; private set; }
        public object Data { get; private set; }
        public string TargetAssay { get; private set; }
    }

    public class DataQCTestStatusChanged : CompositePresentationEvent<DataQCTestStatusChange>
    {
    }
}
