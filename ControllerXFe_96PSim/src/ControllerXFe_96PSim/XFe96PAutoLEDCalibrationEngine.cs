/*
 * Runs LED calibration for the simulated 96P instrument by having the EO controller board do the
 * search and then collecting its results. DoAutoLED checks gains, runs AutoLED and records the
 * elapsed time in CoarseDuration. For each analyte name in Boards, AutoLED derives target and
 * tolerance parameters, starts the board procedure and polls the board status until its running
 * bit clears. It then reads per-row pass flags, LED DAC and high-gain ADC values and writes them
 * into each well's calibration data. An abort flag, checked before each analyte and on every poll,
 * ends the run early with a partial-success code.
 */
using System;
using System.Collections.Generic;
using ControllerBase;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument;
using MIRONO.Infrastructure.Instrument.Controller;
using XFECore;


namespace ControllerXFe_96PSim
{
    public class XFe96PAutoLEDCalibrationEngine : AutoLEDCalibrationEngine{

        public XFe96PAutoLEDCalibrationEngine(IControllerEO EOController, IControllerMonitoring ControllerMonitoring, IControllerLCD ControllerLCD, IXFE_Calibration Calibration, bool Multiboard, int NumAcq, IXFECalibrationConfiguration CalibrationConfig, IEventAggregator eventAggregator)
            : base(EOController, ControllerMonitoring, ControllerLCD, Calibration, Multiboard, NumAcq, CalibrationConfig, eventAggregator)
        {         

        }

        /// <summary>
        /// CoarseDuration spans both CheckGainForZero and the AutoLED run, including abort and
        /// error paths, since AutoLED returns a code instead of throwing.
        /// </summary>
        public override CalibrationCompletionCode DoAutoLED(object Boards, bool ManualCalibration = false, bool AcceptSaturation = false , bool NewCalibration = false)
        {
          
            DateTime startTime = DateTime.Now; 
            CheckGainForZero(Boards);
            CalibrationCompletionCode calstatus = AutoLED(Boards, ManualCalibration, AcceptSaturation);
            DateTime endTime = DateTime.Now;
            CoarseDuration = endTime - startTime;
            return calstatus;
        }
        /// <summary>
        /// Clearing _AbortCalibration at the start means only an abort raised during this call can
        /// stop it. Every path ends the calibration. Success calls EndCalibration(true, -1), and an
        /// abort calls EndCalibration(false, 100). Any exception, including a Boards value that is
        /// not an IList&lt;string&gt;, calls EndCalibration(false, 40) and returns the canceled
        /// error code.
        /// </summary>
        public override CalibrationCompletionCode AutoLED(object Boards, bool ManualCalibration = false, bool AcceptSaturation = false)
        {          
            _AbortCalibration = false;          

            try{
                int rightSamples  = 15;//Always 15 samples for 96p

                TraceHelper.WriteInfo("AutoLED; AutoLED Started");
                TraceHelper.WriteInfo("AutoLED; CONFIGURATION validity Percentage {0} Targets {1} {2} Num Points {3}  Final validity percentage {4} Manual {5} Accept Saturation {6}",
                                     _calibrationConfig.ValidityPercentage,
                                     _calibrationConfig.LEDTargets[0],
                                     _calibrationConfig.LEDTargets[1],
                                     _calibrationConfig.NumCalibrationPoints,
                                     _calibrationConfig.FinalValidityPercentage,
                                     ManualCalibration.ToString(),
                                     AcceptSaturation.ToString()    );

                _Calibrating = true;
                if (_AbortCalibration == true){
                    EndCalibration(false, 100);
                    TraceHelper.WriteError("AutoLED; AutoLED ABORTED");
                    return CalibrationCompletionCode.PART_COMPLETE_CALIBRATION_PARTIALY_SUCCEEDED_ABORTED;
                }               

                //Datatypes for using all the platforms with calibration engine
                IList<string> boards = (IList<string>)Boards;
                int activeZones = 0;
                activeZones = _EOController.NumChannelsPerAnalyte;
                int numBoards = boards.Count;                
                // The progress total is wells per analyte times the number of analytes, and
                // SetActionProgress is called once per row and column below.
                StartActionProgressMode("Calib. LED", _EOController.NumWellsPerAnalyte * numBoards);

                // Each analyte's results form a grid of _numAcq rows by NumChannelsPerAnalyte
                // columns, flattened row-major.
                int rows = _numAcq;
                int columns = activeZones; 
                int size = columns * rows;
                List<long> emValues = new List<long>();
                List<int> ledValues = new List<int>();
                List<bool> isLEDValid = new List<bool>();
                List<double> emZeroes = new List<double>();

                for ( int i = 0; i < activeZones; i++)
                {
                    emValues.Add(0);
                    ledValues.Add(0);
                    isLEDValid.Add(false);
                    emZeroes.Add(0);
                }

                // This list of size zeros is the template copied into emAssay and ledAssay for
                // every analyte.
                List<long> zeroVector = new List<long>();
                for (int j = 0; j < size; j++)
                {
                    zeroVector.Add(0);                    
                }

                List<int> channelState = new List<int>(activeZones);
                channelState.AddRange(ledValues);
                               
                foreach (string Analyte in boards)
                {                 
                    BoardAddress LEDBrd = _EOController.MapBoard(Analyte);
            
                    if (_AbortCalibration == true){
                        EndCalibration(false, 100);
                        TraceHelper.WriteError("AutoLED; AutoLED ABORTED");
                        return CalibrationCompletionCode.PART_COMPLETE_CALIBRATION_PARTIALY_SUCCEEDED_ABORTED;
                    }

                    if (_createDebugFile == true){
                        TraceHelper.WriteInfo("AutoLED; Analyte : " + Analyte);
                    }
                    
                    long ledTarget = GetLEDTarget(Analyte);
                    // The int cast binds to ValidityPercentage before the doubling, so a value of
                    // 10 gives 20.
                    int ledMaxIter = (int)_calibrationConfig.ValidityPercentage * 2;
                    int ledCurrIter = 0;
                    long measureTargetMSB = 50000;
                    long tolerMeasureTargetMSB;

                    // Analyte names compare case-insensitively through ToUpper. Around the 50000
                    // target, O2 gets a tolerance of 1500, pH 8000 and any other analyte 5000.
                    if (string.Equals(Analyte.ToUpper(), "O2"))
                    {
                        tolerMeasureTargetMSB = 1500;
                    }
                    else if (string.Equals(Analyte.ToUpper(), "PH"))
                    {
                        tolerMeasureTargetMSB = 8000;
                    }
                    else
                    {
                        tolerMeasureTargetMSB = 5000;
                    }

                    long tolerMeasureHysteresis = 350;
                    // This is integer arithmetic on long: a target of 30000 gives 4500, and any
                    // target below 7 gives 0.
                    long pergThreshold = 15 * ledTarget / 100;

                    // The target is recorded before the board runs, so the calibration data
                    // carries it even if the run is aborted.
                    _Calibration.GetCalibrationData(Analyte).EmissionTarget = (int)ledTarget;

                    if (_createDebugFile == true)
                    {
                        TraceHelper.WriteInfo("AutoLED; Target : " + ledTarget.ToString());
                    }

                    // The lists are prefilled because a list created only with a capacity has
                    // Count 0, and the indexed writes further down would throw
                    // ArgumentOutOfRangeException.
                    List<long> emAssay = new List<long>(size);
                    emAssay.AddRange(zeroVector);

                    List<long> ledAssay = new List<long>(size);
                    ledAssay.AddRange(zeroVector);

                    // Each row appends 12 flags, so the list is indexed as Row * 12 plus the
                    // physical column, not by the flattened well index.
                    List<bool> isValid = new List<bool>(size);

                    long maxLED = _calibrationConfig.MaximumLED;

                    if (_createDebugFile == true)
                    {
                        TraceHelper.WriteInfo("AutoLED; Maximum LED : " + maxLED.ToString());
                    }

                    (_EOController as ControllerEOXFe_96PSim).SetCalibrationParameters(LEDBrd, ledTarget, ledMaxIter, rightSamples, (int)pergThreshold, ledCurrIter, measureTargetMSB, tolerMeasureTargetMSB, maxLED, tolerMeasureHysteresis);
                    (_EOController as ControllerEOXFe_96PSim).StartAutoLED(LEDBrd);

                    bool isCalibrationDone = false;
                    while (isCalibrationDone == false){
                        if (_AbortCalibration == true){
                            EndCalibration(false, 100);
                            (_EOController as ControllerEOXFe_96PSim).CancelProcedure(BoardAddress.ALL);
                            TraceHelper.WriteError("AutoLED; AutoLED Aborted");
                            return CalibrationCompletionCode.PART_COMPLETE_CALIBRATION_PARTIALY_SUCCEEDED_ABORTED;
                        }

                        // Resetting first makes WaitOne pause up to 800 ms between status polls
                        // unless the handle is set meanwhile. The loop has no iteration cap and
                        // ends only when the status bit clears or an abort is seen.
                        _waitHandle.Reset();
                        _waitHandle.WaitOne(800);

                        byte[] reply = _EOController.GetArgusBoardStatus(LEDBrd);

                        if (ControllerMonitoring.BitStatus(1, reply[2]) == false) //We assume that when calibration has stopped then it has been completed
                        {
                            isCalibrationDone = true;
                        }
                    }              

                    for (int Row = 0; Row < rows; Row++){
                        byte[] reply = (_EOController as ControllerEOXFe_96PSim).GetLEDRowResult(LEDBrd, Row);
                        int colTemp = 0;
                        for (int c = 0; c < 12; c++)
                        {
                            // Flags for columns 0 to 7 come from bits 0 to 7 of reply[0]. Columns
                            // 8 to 11 come from bits 0 to 3 of reply[1] through colTemp, so column
                            // 10 reads bit 2 of reply[1].
                            if (c <= 7)
                            {
                                isValid.Add(ControllerMonitoring.BitStatus(c, reply[0]));
                            }
                            else
                            {
                                isValid.Add(ControllerMonitoring.BitStatus(colTemp, reply[1]));
                                colTemp++;
                            }
                        }
                    }
                    // These arrays are sized for 12 physical columns, and a columns value above 12
                    // throws IndexOutOfRangeException in the loops below.
                    long[] adcArgus = new long[12];
                    long[] ledDAC = new long[12];
                    for (int Row = 0; Row < rows; Row++){                  
                       
                        for (int col = 0; col < columns; col++){  
                            adcArgus[col] = (_EOController as ControllerEOXFe_96PSim).GetHighGain_ADC(LEDBrd, Row, col);                            
                        }
                        for (int col = 0; col < columns; col++){                            
                            ledDAC[col] = (_EOController as ControllerEOXFe_96PSim).GetLED_DAC(LEDBrd, Row, col);
                        }
                        for (int col = 0; col < columns; col++)
                        {
                    
                            // With 3 columns, Row 2 and col 1 give index 7; the same index
                            // addresses the assay lists and the calibration data arrays.
                            int index = Row * columns + col;

                            // Values are taken from the physical column that MapAnalyteOnBoard
                            // returns for this analyte and well, not from col itself.
                            ledAssay[index] = ledDAC[_EOController.MapAnalyteOnBoard(Analyte, Row, col).Column];
                            emAssay[index] = adcArgus[_EOController.MapAnalyteOnBoard(Analyte, Row, col).Column];

                            // The long readings are narrowed to int for the calibration data.
                            _Calibration.GetCalibrationData(Analyte).LEDValues[index] = (int)ledAssay[index];
                            _Calibration.GetCalibrationData(Analyte).Emissions[index] = (int)emAssay[index];
                            // Reads the pass flag of the same physical column as the values above,
                            // at 12 flags per row in the validity list.
                            if (isValid[Row * 12 + _EOController.MapAnalyteOnBoard(Analyte, Row, col).Column])
                            {
                                // Pass and fail both report through doCalibrationFoundLED; only
                                // the quality value and the message text differ.
                                _Calibration.GetCalibrationData(Analyte).LEDCalibrationQuality[index] = CalibrationQuality.LED_NORMAL;
                                doCalibrationFoundLED(Analyte, index, _Calibration.GetCalibrationData(Analyte).LEDValues[index], _Calibration.GetCalibrationData(Analyte).Emissions[index], _Calibration.GetCalibrationData(Analyte).LEDCalibrationQuality[index], "LED Row: " + Row.ToString() + " Col: " + col.ToString() + " PASSED");
                            }
                            else
                            {
                                _Calibration.GetCalibrationData(Analyte).LEDCalibrationQuality[index] = CalibrationQuality.LED_BLEACH_OR_DARK;
                                doCalibrationFoundLED(Analyte, index, _Calibration.GetCalibrationData(Analyte).LEDValues[index], _Calibration.GetCalibrationData(Analyte).Emissions[index], _Calibration.GetCalibrationData(Analyte).LEDCalibrationQuality[index], "LED Row: " + Row.ToString() + " Col: " + col.ToString() + " FAILED");
                            }

                            SetActionProgress(Analyte);                
                        }
                    }

                    if (_createDebugFile == true)
                    {
                        TraceHelper.WriteInfo("AutoLED; AUTOLED Analyte : " + Analyte + " COMPLETED");
                    }

                }                
            
                TraceHelper.WriteInfo("AutoLED; COMPLETED");
                // Reaching this line means every analyte finished its board run and readout
                // without an abort or an exception.
                EndCalibration(true, -1);
                return CalibrationCompletionCode.COARSECALIB_COMPLETE_CALIBRATION_SUCCEEDED;
            }
            catch (Exception e){
                ControllerMonitoring.XFECommunication.PublishError("XFe96PAutoLEDCalibrationEngine.AUTOLED; Exception Caught. Ending Assay  {0} {1}", e.Message, e.GetType().ToString());
                EndCalibration(false, 40);
                return CalibrationCompletionCode.ERROR_CALIBRATION_FAILED_CANCELED;
            }
        }
    }
}
