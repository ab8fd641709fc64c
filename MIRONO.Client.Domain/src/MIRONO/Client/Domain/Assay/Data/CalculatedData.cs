/*
 * Maps an integer key, called a well number in Dispose, to that key's list of IDataPoint, and tags
 * the whole set with a source type and a calculation type. Dispose empties each value list but
 * keeps every key.
 */
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Client.Domain.Assay.Data
{
    public class CalculatedData : Dictionary<int, List<IDataPoint>>, ICalculatedData, IDisposable
    {
        #region Constrictor/Destrictor

        public CalculatedData()
        {

        }

        /// <summary>
        /// Clearing a value list does not change the dictionary itself, so looping over Keys does
        /// not throw. Afterwards Count is unchanged and each key maps to an empty list. A null
        /// value throws, goes to ExceptionHelper, and later keys stay uncleared.
        /// </summary>
        public void Dispose()
        {

            try
            {
                foreach (int wellNumber in Keys)
                {
                    this[wellNumber].Clear();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        public SourceType SourceType { set; get; }
        public CalculationType CalculationType { get; set; }
    }
}
