/*
 * Stores one computed result as a list of data-point lists, with names and units for two
 * variables, the source, a method description and a list of calibration flags. Rows enter through
 * AddData, and CalculatedResultSet reads and edits DataMatrix in place by key. Dispose empties
 * every inner list, the outer list and the calibration list, and passes any exception to
 * ExceptionHelper instead of throwing it.
 */
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Client.Domain.Assay.Data
{
    public class CalculatedResult:IDisposable, ICalculatedResult
    {
        /// <summary>
        /// Outer list of rows. Each inner list is the caller's own list object as passed to
        /// AddData, not a copy, so clearing it here also empties it for anyone else who holds it.
        /// </summary>
        private List<List<DataPoint>> _dataMatrix;

        
        #region Constructors

        public CalculatedResult()
        {
            _dataMatrix = new List<List<DataPoint>>();
        }

        /// <summary>
        /// Creates a result with an empty matrix; validCalibration is kept as the same list
        /// instance the caller passed in.
        /// </summary>
        public CalculatedResult(CalculatedResultType calculatedResultType, SourceType sourceType, string var1Name, UnitOfMeasure var1Units, string var2Name, UnitOfMeasure var2Units, string methodDescription, List<bool> validCalibration)
        {
            _dataMatrix = new List<List<DataPoint>>();
            CalculatedResultType = calculatedResultType;
            SourceType = sourceType;
            Var2Name = var2Name;
            Var1Name = var1Name;
            Var1UnitOfMeasure = var1Units;
            Var2UnitOfMeasure = var2Units;
            MethodDescription = methodDescription;
            ValidCalibration = validCalibration;
        }

        /// <summary>
        /// Copies only the descriptive properties, so the new instance starts with an empty matrix.
        /// ValidCalibration refers to the source's list, so disposing either instance clears the
        /// flags that both of them see.
        /// </summary>
        public CalculatedResult(CalculatedResult calculatedResult)
        {
            _dataMatrix = new List<List<DataPoint>>();
            CalculatedResultType = calculatedResult.CalculatedResultType;
            SourceType = calculatedResult.SourceType;
            Var2Name = calculatedResult.Var2Name;
            Var1Name = calculatedResult.Var1Name;
            Var1UnitOfMeasure = calculatedResult.Var1UnitOfMeasure;
            Var2UnitOfMeasure = calculatedResult.Var2UnitOfMeasure;
            MethodDescription = calculatedResult.MethodDescription;
            ValidCalibration = calculatedResult.ValidCalibration;
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Clears the inner lists before the outer list. Afterwards the object has no rows and can
        /// still receive AddData calls.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_dataMatrix != null)
                {
                    foreach (List<DataPoint> p in _dataMatrix)
                    {
                        p.Clear();
                    }
                    _dataMatrix.Clear();
                }
                if (ValidCalibration != null)
                {
                    ValidCalibration.Clear();
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        #endregion

        #region Public Properties and methods

        public CalculatedResultType CalculatedResultType { get; set; }

        public System.Collections.Generic.List<System.Collections.Generic.List<DataPoint>> DataMatrix
        {
            get { return _dataMatrix; }
            // A null value clears the current matrix instead of storing null, so DataMatrix is
            // never null. Any other value is copied into a new outer list whose inner lists are
            // still shared with the list passed in.
            private set
            {
                if (value == null)
                {
                    _dataMatrix.Clear();
                    return;
                }
                _dataMatrix = new List<List<DataPoint>>(value);
            }
        }

        public string Var1Name { get; private set; }

        public string Var2Name { get; private set; }
        
        public UnitOfMeasure Var1UnitOfMeasure { get; private set; }
        public UnitOfMeasure Var2UnitOfMeasure { get; private set; }

        public string MethodDescription { get; private set; }

        public SourceType SourceType { get; private set; }

        public List<bool> ValidCalibration { get; private set; }

        /// <summary>
        /// Appends the list as one new row at the end of the matrix.
        /// </summary>
        public void AddData(List<DataPoint> dataPoints)
        {
            _dataMatrix.Add(dataPoints);
            
        }

        #endregion
    }
}
