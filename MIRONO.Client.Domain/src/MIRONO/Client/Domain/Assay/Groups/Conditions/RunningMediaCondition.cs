/*
 * Condition holding a list of running media. Dispose empties the list, and DeepClone builds a new
 * list of shallow-cloned media.
 */
using System.Collections.Generic;
using MIRONO.Client.Domain.Library;
using MIRONO.Infrastructure.Diagnostics;

using System;

namespace MIRONO.Client.Domain.Assay.Groups.Conditions
{
    public class RunningMediaCondition : ConditionBase
    {

        #region Private Fields

        private List<XFeMedia> _runningMedia;

        #endregion

        #region Constructors

        public RunningMediaCondition()
        {
            RunningMedia = new List<XFeMedia>();
        }

        #endregion

        #region Public Properties and Methods

        /// <summary>
        /// Any exception, such as a NullReferenceException when RunningMedia was set to null, goes
        /// to ExceptionHelper instead of the caller.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                base.Dispose();
                RunningMedia.Clear();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            
        }

        public List<XFeMedia> RunningMedia
        {
            get { return _runningMedia; }
            set { _runningMedia = value; }

        }

        /// <summary>
        /// Because the list is new, adding or removing media on the clone leaves the original's
        /// list unchanged. A null element throws here.
        /// </summary>
        public override object DeepClone()
        {
            var runningMediaCondition = (RunningMediaCondition)base.DeepClone();
            runningMediaCondition.RunningMedia = new List<XFeMedia>();
            foreach (var runningMedia in RunningMedia)
            {
                runningMediaCondition.RunningMedia.Add((XFeMedia)runningMedia.ShallowClone());
            }

            return runningMediaCondition;
        }



        #endregion
    }
}
