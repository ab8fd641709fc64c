/*
 * Turns controller callbacks into updates of the current assay's data set and into events
 * published through the Prism EventAggregator. doWaitForUserAction picks the request to publish
 * from the requested action, saving the analysis file where needed, and remembers it so
 * doResendWaitForUserAction can replay it. Calibration completion writes per-analyte LED
 * statistics to the audit log and pushes the assay's stored LED, gain and offset values back to
 * the controller. Ticks flow from doControllerNewTick through SendTickToAssay and PrepareTickData
 * into PlateTickDataSets and RateSpans. Command history entries are added as "Started" by
 * AddCommandHistoryToAssay and closed by SetProtocolItemCompeted, and SendBasicInfoToAssay must
 * set LastRunOn before any tick is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using XFECore;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using System.Security;
using Xfe.Instrument.Controller.Exceptions;
using Xfe.Instrument.Controller.Enums;

namespace ControllerBase
{
    public abstract partial class XFeControllerBase
    {
        /// <summary>
        /// Assay-related actions (package load, validation, plate completion, progress) send the
        /// result file path held in _CurrentResultFileName rather than Message. Every other action
        /// forwards Message unchanged. The args are published on ClientAttentionRequestedEvent_BG
        /// and may be kept in PreviousAttentionRequestArgs for a later resend.
        /// </summary>
        public void doWaitForUserAction(String Message, Boolean ShowCancel, MIRONO.Infrastructure.Events.ClientAttentionRequest RequestedAction, string Qualifier = null)
        {
            // Both branches trace the same action, message and cancel flag; Qualifier is added
            // only when the caller supplied one.
            if (Qualifier != null)
            {
                MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("doWaitForUserAction; Wait for user action {0} {1} {2} {3} ", RequestedAction.ToString(), Message, ShowCancel, Qualifier);

            }
            else
            {
                MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("doWaitForUserAction; Wait for user action {0} {1} {2}", RequestedAction.ToString(), Message, ShowCancel);
            }
            // Stays false when no test service provider is registered; the flag travels in every
            // args object built below so subscribers can tell test runs apart.
            bool runningTests = false;
            if (TestServiceProvider != null)
            {
                runningTests = TestServiceProvider.RunningTests;
            }

            ClientAttentionRequestedEventArgs args = null;

            MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("doWaitForUserAction; Client Attention Request: {0}-{1}", RequestedAction.ToString(), Message);

            if (RequestedAction == MIRONO.Infrastructure.Events.ClientAttentionRequest.LoadAssayPackage)
            {
                // Kit usage is counted only when the assay carries a non-empty kit barcode and a
                // kit barcode service is present. The usage is also audit-logged and reported as a
                // protocol item that starts and then completes as ReadKitBarcode.
                if ((_currentAssay.AssayKitBarcode.Length > 0) && (KitBarcodeService != null))
                {
                    KitBarcodeService.IncrementUsageCount(_currentAssay.AssayKitBarcode, _currentAssay.AssayKitSWID, _currentAssay.Name, DateTime.Now);
                    MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("doWaitForUserAction; KitBarcodeService incrementing usage of kit: " + _currentAssay.AssayKitBarcode + " " + _currentAssay.AssayKitSWID);

                    ControllerCommunication.AddEntryToAuditLog(AuditLogEntryType.AssayStatus, "KitBarcodeService incrementing usage of kit: " + _currentAssay.AssayKitBarcode + " " + _currentAssay.AssayKitSWID);
                    // The status text is the kit barcode and SWID joined by a space, with zero
                    // elapsed time and the current time.
                    CControllerProtocolItemStatus KitBarcodeItemStatus = new CControllerProtocolItemStatus(27, TimeSpan.Zero, DateTime.Now, 0, _currentAssay.AssayKitBarcode + " " + _currentAssay.AssayKitSWID, 0, "");
                    doControllerNextProtocolItem(KitBarcodeItemStatus, true);
                    doControllerProtocolItemCompleted(ProtocolSubInstruction.ReadKitBarcode, "", -1);
                }

                String value;
                AssayHelper.ValidateAssay(AppAndInstrumentLocator, (MIRONO.Infrastructure.Interfaces.IXfeAssay)_currentAssay, out value);

                // A failed conversion is only traced, so _CurrentResultFileName keeps whatever
                // path it held before and that older path is what gets published.
                try
                {
                    _CurrentResultFileName = FileManager.ConvertRuntimeFileToAnalysisFileAndSaveToAssaysDirectory(_currentAssay);
                }
                catch (Exception e)
                {

                    MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteError("doWaitForUserAction; " + e.Message);
                }
                // The request actually sent can differ from the one asked for: an assay with a
                // blank FileName is sent as ValidateAssayResults, a cartridge assay as
                // LoadCartridgeAssayPackage, and only the remaining assays keep LoadAssayPackage.
                if (String.IsNullOrWhiteSpace(_currentAssay.FileName))
                {
                    args = new MIRONO.Infrastructure.Events.ClientAttentionRequestedEventArgs(MIRONO.Infrastructure.Events.ClientAttentionRequest.ValidateAssayResults, _CurrentResultFileName, ShowCancel, runningTests, Qualifier);
                }
                else if ((CurrentAssay as XfeAssay).AssayType == AssayType.CartridgeAssay)
                {
                    //This is a cartridge assay
                    args = new MIRONO.Infrastructure.Events.ClientAttentionRequestedEventArgs(MIRONO.Infrastructure.Events.ClientAttentionRequest.LoadCartridgeAssayPackage, _CurrentResultFileName, ShowCancel, runningTests, Qualifier);
                }
                else
                {
                    args = new MIRONO.Infrastructure.Events.ClientAttentionRequestedEventArgs(MIRONO.Infrastructure.Events.ClientAttentionRequest.LoadAssayPackage, _CurrentResultFileName, ShowCancel, runningTests, Qualifier);
                }

            }
            else if (RequestedAction == MIRONO.Infrastructure.Events.ClientAttentionRequest.ValidateAssayResults)
            {
                String value;
                AssayHelper.ValidateAssay(AppAndInstrumentLocator, (MIRONO.Infrastructure.Interfaces.IXfeAssay)_currentAssay, out value);

                try
                {
                    if (_currentAssay.AssayType != AssayType.CartridgeAssay)
                    {
                        _CurrentResultFileName = FileManager.ConvertRuntimeFileToAnalysisFileAndSaveToAssaysDirectory(_currentAssay);

                    }


                }
                catch (Exception e)
                {
                    MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteError("doWaitForUserAction; " + e.Message);
                }
                args = new MIRONO.Infrastructure.Events.ClientAttentionRequestedEventArgs(MIRONO.Infrastructure.Events.ClientAttentionRequest.ValidateAssayResults, _CurrentResultFileName, ShowCancel, runningTests, Qualifier);
            }
            else if (RequestedAction == MIRONO.Infrastructure.Events.ClientAttentionRequest.ProcessCompleteAssayType1AndAssayType2Plate)
            {
                // Same non-cartridge conversion rule as the validation branch, but without calling
                // ValidateAssay first.
                try
                {
                    if (_currentAssay.AssayType != AssayType.CartridgeAssay)
                    {
                        _CurrentResultFileName = FileManager.ConvertRuntimeFileToAnalysisFileAndSaveToAssaysDirectory(_currentAssay);

                    }


                }
                catch (Exception e)
                {
                    MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteError("doWaitForUserAction; " + e.Message);
                }

                args = new MIRONO.Infrastructure.Events.ClientAttentionRequestedEventArgs(MIRONO.Infrastructure.Events.ClientAttentionRequest.ProcessCompleteAssayType1AndAssayType2Plate, _CurrentResultFileName, ShowCancel, runningTests, Qualifier);
            }
            else if (RequestedAction == MIRONO.Infrastructure.Events.ClientAttentionRequest.ProcessCompleteCartridgeAssayPlate)
            {
                // Unlike the branches above, this one converts the runtime file whatever the assay
                // type.
                String value;
                AssayHelper.ValidateAssay(AppAndInstrumentLocator, (MIRONO.Infrastructure.Interfaces.IXfeAssay)_currentAssay, out value);
                try
                {
                    _CurrentResultFileName = FileManager.ConvertRuntimeFileToAnalysisFileAndSaveToAssaysDirectory(_currentAssay);

                }
                catch (Exception e)
                {
                    MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteError("doWaitForUserAction; " + e.Message);

                }
                args = new MIRONO.Infrastructure.Events.ClientAttentionRequestedEventArgs(MIRONO.Infrastructure.Events.ClientAttentionRequest.ProcessCompleteCartridgeAssayPlate, _CurrentResultFileName, ShowCancel, runningTests, Qualifier);
            }
            else if (RequestedAction == MIRONO.Infrastructure.Events.ClientAttentionRequest.AssayProgress)
            {
                // Progress requests validate the assay but do not rewrite the analysis file; the
                // last known result path is sent.
                String value;
                AssayHelper.ValidateAssay(AppAndInstrumentLocator, (MIRONO.Infrastructure.Interfaces.IXfeAssay)_currentAssay, out value);

                args = new MIRONO.Infrastructure.Events.ClientAttentionRequestedEventArgs(MIRONO.Infrastructure.Events.ClientAttentionRequest.AssayProgress, _CurrentResultFileName, ShowCancel, runningTests, Qualifier);
            }
            else
            {
                // Any other request carries the caller's Message as its text.
                args = new MIRONO.Infrastructure.Events.ClientAttentionRequestedEventArgs(RequestedAction, Message, ShowCancel, runningTests, Qualifier);
            }

            if (args != null)
            {
                EventAggregator.GetEvent<
                    MIRONO.Infrastructure.Events.ClientAttentionRequestedEvent_BG>().Publish(args);

                // This test reads the published args, so it fails when the load request was
                // remapped above. In that case no data check runs; otherwise a failed ValidateData
                // publishes a second, modal data-problem request after the load request.
                if (args.ClientAttentionRequest == MIRONO.Infrastructure.Events.ClientAttentionRequest.LoadAssayPackage)
                {
                    String errorMessage = "";
                    if (!AssayHelper.ValidateData(AppAndInstrumentLocator, (MIRONO.Infrastructure.Interfaces.IXfeAssay)_currentAssay, out errorMessage))
                    {
                        MIRONO.Infrastructure.Events.ClientAttentionRequestedEventArgs dataProblemArgs = new MIRONO.Infrastructure.Events.ClientAttentionRequestedEventArgs(MIRONO.Infrastructure.Events.ClientAttentionRequest.AssayDataProblemModal, errorMessage, ShowCancel, runningTests, Qualifier);
                        EventAggregator.GetEvent<
                            MIRONO.Infrastructure.Events.
                                ClientAttentionRequestedEvent_BG>().Publish(dataProblemArgs);
                    }
                }
            }


            // Continue and PrepareFor requests are never stored, so a resend replays the last
            // request that was not one of these seven.
            if (RequestedAction != MIRONO.Infrastructure.Events.ClientAttentionRequest.ContinueHarvest &&
        RequestedAction != MIRONO.Infrastructure.Events.ClientAttentionRequest.ContinueInjector &&
    RequestedAction != MIRONO.Infrastructure.Events.ClientAttentionRequest.ContinueInjectorApply &&
    RequestedAction != MIRONO.Infrastructure.Events.ClientAttentionRequest.ContinueInjectorRemove &&
    RequestedAction != MIRONO.Infrastructure.Events.ClientAttentionRequest.PrepareForReadyToRun &&
    RequestedAction != MIRONO.Infrastructure.Events.ClientAttentionRequest.PrepareForRunRun &&
    RequestedAction != MIRONO.Infrastructure.Events.ClientAttentionRequest.PrepareForRunCollect)
            {
                PreviousAttentionRequestArgs = args;
            }
        }

        /// <summary>
        /// Republishes the same stored args object and does nothing when none has been stored yet.
        /// While tests run, it also asks the test service provider to resend its own last request.
        /// </summary>
        public void doResendWaitForUserAction()
        {
            if (PreviousAttentionRequestArgs != null)
            {
                EventAggregator.GetEvent<MIRONO.Infrastructure.Events.ClientAttentionRequestedEvent_BG>().Publish(PreviousAttentionRequestArgs);
            }
            if ((TestServiceProvider != null) && (TestServiceProvider.RunningTests))
            {
                TestServiceProvider.ResendLastTestRequest();
            }
        }




        /// <summary>
        /// Audit-logs the completion, adds per-analyte LED statistics on success and publishes the
        /// success flag. It then writes each analyte's stored calibration back to the controller
        /// and finally reports an end-of-calibration protocol item.
        /// </summary>
        public void doControllerCalibrationCompleted(bool Success, MIRONO.Client.Domain.CalibrationCompletionCode CalibrationCompletionCode, string Message, bool PlaybackCalibrationSet = false, XFECore.IXFE_Calibration theCalibration = null)
        {
            MIRONO.Infrastructure.Events.CalibrationCompletedEventData CalibrationCompletedEventData;

            // Written for every completion, successful or not, as the completion code followed by
            // the message.
            _controllerCommunication.AddEntryToAuditLog(MIRONO.Infrastructure.Diagnostics.AuditLogEntryType.AssayInformation, CalibrationCompletionCode.ToString() + " " + Message);

            // Per-analyte statistics are logged only on success and are read from theCalibration.
            if (Success == true)
            {
                foreach (var analyteName in _controllerEO.GetAvailableAnalytes())
                {



                    // The finished line reads like "<analyte> Target: <target> Average LED: <mean>
                    // Num Bad: 2 Bad Wells: 3,7".
                    var auditMessage = analyteName + " Target: " + theCalibration.GetCalibrationData(analyteName).EmissionTarget.ToString();
                    double analyteMean = 0;
                    foreach (var aneMean in theCalibration.GetCalibrationData(analyteName).LEDValues)
                    {
                        double dtot = (double)aneMean;
                        analyteMean += dtot;
                    }
                    // Plain arithmetic mean of the LED values, e.g. 100, 200 and 250 give 183.33;
                    // Convert.ToInt32 below rounds to the nearest integer, with halves going to
                    // the even neighbour, so 182.5 becomes 182.
                    analyteMean = analyteMean / (theCalibration.GetCalibrationData(analyteName).LEDValues.Count);
                    List<int> analyteBadLEDIndexes = new List<int>();
                    for (int i = 0; i < theCalibration.GetCalibrationData(analyteName).LEDCalibrationQuality.Count; i++)
                    {
                        if (theCalibration.GetCalibrationData(analyteName).LEDCalibrationQuality[i] == CalibrationQuality.Bad)
                        {
                            // Stored as one-based well numbers, so quality index 0 is reported as
                            // well 1.
                            analyteBadLEDIndexes.Add(i + 1);
                        }

                    }
                    auditMessage = auditMessage + " Average LED: " + Convert.ToInt32(analyteMean).ToString() + " Num Bad: " + analyteBadLEDIndexes.Count.ToString();
                    if (analyteBadLEDIndexes.Count > 0)
                    {
                        char[] charsToTrim = { ',' };
                        auditMessage = auditMessage + " Bad Wells: ";
                        // Each bad well is appended followed by a comma and the final comma is
                        // trimmed, so indexes [2, 5] yield "Bad Wells: 2,5".
                        auditMessage = analyteBadLEDIndexes.Aggregate(auditMessage, (current, badWell) => current + (badWell.ToString() + ","));


                        auditMessage = auditMessage.TrimEnd(charsToTrim);
                    }

                    _controllerCommunication.AddEntryToAuditLog(MIRONO.Infrastructure.Diagnostics.AuditLogEntryType.AssayInformation, auditMessage);

                }
            }



            // Subscribers receive only the success flag; the detailed values went to the audit
            // log.
            CalibrationCompletedEventData = new MIRONO.Infrastructure.Events.CalibrationCompletedEventData();
            CalibrationCompletedEventData.Success = Success;
            EventAggregator.GetEvent<MIRONO.Infrastructure.Events.ControllerCalibrationCompletedEvent_BG>().Publish(CalibrationCompletedEventData);

            DateTime finishTime = DateTime.Now;
            // Elapsed time is measured from _protocolStartTime and is carried by the
            // end-of-calibration item below.
            TimeSpan TimeSinceStart = finishTime - _protocolStartTime;
            // Every analyte the controller reports is written back from the assay's data set;
            // analytes without a stored calibration are skipped.
            foreach (var analyteName in ControllerEO.GetAvailableAnalytes())
            {
                int NumberOfRows = ControllerEO.NumRowsPerAnalyte;
                int NumberOfCols = ControllerEO.NumColumnsPerAnalyte;

                if ((CurrentAssay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName.ContainsKey(analyteName))
                {
                    var analyteCal =
                       (CurrentAssay as XfeAssay)
                           .AssayDataSet.AnalyteCalibrationsByAnalyteName[analyteName];
                    // The board is resolved once per analyte and used for every LED, gain and
                    // offset write below.
                    var controllerBoard = ControllerEO.MapBoard(analyteName);

                    for (int row = 0; row < NumberOfRows; row++)
                    {
                        for (int col = 0; col < NumberOfCols; col++)
                        {
                            //write LED value back to controller
                            long codedLed = analyteCal.LedValues[row][col];
                            // Logical row and column are mapped to the board's own position before
                            // the LED and gain values are written, so the data set stays in
                            // logical layout.
                            var mappedPoint = ControllerEO.MapAnalyteOnBoard(analyteName, row, col);
                            ControllerEO.SetLEDValue(controllerBoard, mappedPoint.Row, mappedPoint.Column, codedLed);
                            //write Gain value back to controller
                            int GainDirect = analyteCal.GainValues[row][col];
                            ControllerEO.SetLEDGainValue(controllerBoard, mappedPoint.Row, mappedPoint.Column, GainDirect);
                            // One offset is written per channel. With other than six columns, e.g.
                            // 3 rows by 8 columns, offsets[0..7] are written on row 0 and indexed
                            // by column. With six columns, offsets are written on column 0 and
                            // indexed by row, so OffsetValues must cover the columns or the rows
                            // respectively.
                            if (row == 0 && NumberOfCols != 6)
                            {
                                long HighOffset = analyteCal.OffsetValues[col];
                                int channel = ControllerEO.MapChannelOnBoard(analyteName, col);
                                ControllerEO.SetHighGainOffset(controllerBoard, channel, HighOffset);
                            }
                            else if (col == 0 && NumberOfCols == 6)
                            {
                                long HighOffset = analyteCal.OffsetValues[row];
                                int channel = ControllerEO.MapChannelOnBoard(analyteName, row);
                                ControllerEO.SetHighGainOffset(controllerBoard, channel, HighOffset);
                            }
                        }
                    }
                }
            }

            // Reported only after every value has been written back to the controller.
            var calibrationEndTime = new CControllerProtocolItemStatus(19, TimeSinceStart, finishTime, 0, "End Calibration", 0, "");

            doControllerNextProtocolItem(calibrationEndTime, false);
        }

        /// <summary>
        /// Raised by doXFEApplicationExceptionEvent and, through it, by both exception reporting
        /// methods below.
        /// </summary>
        public event XFEApplicationExceptionEventHandler XFEApplicationExceptionEvent;           // event

        /// <summary>
        /// The null check means nothing happens when no handler is attached; the sender is always
        /// this controller.
        /// </summary>
        public void doXFEApplicationExceptionEvent(string Message,
            Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType XFEApplicationExceptionType)
        {
            if (XFEApplicationExceptionEvent != null)
            {
                var args = new XFEApplicationExceptionEventArgs(Message, XFEApplicationExceptionType);
                XFEApplicationExceptionEvent.Invoke(this, args);
            }
        }

        /// <summary>
        /// Raised by doXFEInstrumentControllerExceptionEvent when
        /// ReportInstrumentControlerAndApplicationExceptions receives a controller exception.
        /// </summary>
        public event XFEInstrumentControllerExceptionEventHandler XFEInstrumentControllerExceptionEvent; // event

        /// <summary>
        /// Mirrors doXFEApplicationExceptionEvent: args are built and the event raised only when a
        /// handler is attached.
        /// </summary>
        public void doXFEInstrumentControllerExceptionEvent(string Message, Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType XFEInstrumentControllerExceptionType)
        {
            if (XFEInstrumentControllerExceptionEvent != null)
            {
                var args = new XFEInstrumentControllerExceptionEventArgs(Message, XFEInstrumentControllerExceptionType);
                XFEInstrumentControllerExceptionEvent.Invoke(this, args);

            }
        }
        /// <summary>
        /// Tracing depends on CreateCalibrationDebugFile, but the FindLED step event is always
        /// published. Value becomes SetValue and DarkEmission becomes OutputValue in the event
        /// data.
        /// </summary>
        public void doCalibrationFoundLED(string Analyte, int Channel, int Value, int DarkEmission, MIRONO.Client.Domain.CalibrationQuality CalibrationQuality, string message)
        {
            if (CreateCalibrationDebugFile)
            {
                MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("doCalibrationFoundLED; AutoLEDCalibrationEngine CalibrationFoundLEDNotification: Well {0}, Analyte {1}, Calibration: {2}, Message: {3} ", Channel, Analyte, CalibrationQuality, message);

            }
            EventAggregator.GetEvent<MIRONO.Infrastructure.Events.CalibrationEvent_BG>().Publish(new CalibrationEventData
            {
                Step=MIRONO.Client.Domain.CalibrationStep.FindLED,
                Analyte= Analyte,
                Channel    = Channel,
                Quality    =CalibrationQuality,
                SetValue = Value,
                OutputValue = DarkEmission,
                Message = message
            });

        }

        /// <summary>
        /// NewTick should always be the first tick from a new protocol or a Null tick AFTER all tick data requests are complete
        /// </summary>
        public void doControllerNewTick(CXFE_PlateTickData NewTick,
            bool NewRate, bool CalibrationTick = false, bool VisibleTick = true)
        {
            // Calibration ticks return at once and publish nothing. A non-null tick is stored via
            // SendTickToAssay, and a null tick with NewRate publishes a null rate range. Every
            // non-calibration call ends by publishing NewTickEvent, even with null data.
            MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteDebug("doControllerNewTick; OnNewTickHandler");

            if (CalibrationTick == false)
            {
                if (NewTick != null)
                    SendTickToAssay(NewTick, NewRate, VisibleTick);
            }
            else
            {
                MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteDebug("doControllerNewTick; CalibrationNewTick");
                return;
            }

            // A null tick that starts a new rate is signalled by publishing the rate range event
            // with a null payload.
            if (NewTick == null)
            {
                if (NewRate == true)
                {
                    RateRangeEventData RateRange = null;
                    EventAggregator.GetEvent<MIRONO.Infrastructure.Events.NewRateRangeEvent_BG>().Publish(RateRange);
                }
            }
            // CalibrationTick is always false here, since calibration ticks returned earlier;
            // FirstTick repeats NewRate.
            TickEventData tedata = new TickEventData();
            tedata.Data = NewTick;
            tedata.FirstTick = NewRate;
            tedata.CalibrationTick = CalibrationTick;
            EventAggregator.GetEvent<MIRONO.Infrastructure.Events.NewTickEvent_BG>().Publish(tedata);


        }

        /// <summary>
        /// Raises the application exception event first, then hands a new exception to
        /// ExceptionHelper with the type and message on separate lines.
        /// </summary>
        public void ReportLocalApplicationException(string exMessage, Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType exType)
        {
            XFEApplicationException ex = new XFEApplicationException(exMessage, exType);
            doXFEApplicationExceptionEvent(exMessage, exType);
            ExceptionHelper.HandleException(ex, $"{exType}\n{exMessage}");
        }

        /// <summary>
        /// Returns true after raising the matching event and handing the exception to
        /// ExceptionHelper. Returns false for any other exception type so the caller can deal with
        /// it.
        /// </summary>
        public bool ReportInstrumentControlerAndApplicationExceptions(Exception ex)
        {
            if (ex is XFEInstrumentControllerException)
            {
                XFEInstrumentControllerException isx = (XFEInstrumentControllerException)ex;
                doXFEInstrumentControllerExceptionEvent(isx.Message, isx.XFEInstrumentControllerExceptionType);
                ExceptionHelper.HandleException(ex, $"{isx.XFEInstrumentControllerExceptionType}\n{isx.Message}");
                return true;
            }
            if (ex is XFEApplicationException)
            {
                XFEApplicationException isx = (XFEApplicationException)ex;
                doXFEApplicationExceptionEvent(isx.Message, isx.XFEApplicationExceptionType);
                ExceptionHelper.HandleException(ex, $"{isx.XFEApplicationExceptionType}\n{isx.Message}");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Virtual so derived controllers can change the tick before it is stored; SendTickToAssay
        /// calls it first.
        /// </summary>
        public virtual void PrepareTickData(CXFE_PlateTickData NewTick, bool NewRate)
        {

            //This section fixes up timing so that all wells use the tick creation time
            //when every well carries the same creation time.
            foreach (string analyte in NewTick.Analytes)
            {
                var currentTickDataForAnalyte = NewTick.GetTickData(analyte);

                // Only uniform timing is rewritten, e.g. wells all stamped at t=1s in a tick
                // created at t=3s all become 3s. Ticks whose wells carry different times keep
                // their per-well times.
                if (currentTickDataForAnalyte.CreationTimes.All(d => d == currentTickDataForAnalyte.CreationTimes[0]))
                {
                    for (int well = 0; well < currentTickDataForAnalyte.NumWells; well++)
                    {
                        NewTick.GetTickData(analyte).CreationTimes[well] = NewTick.CreationTime;
                    }
                }
            }
        }

        /// <summary>
        /// Converts the tick into one PlateTickDataSet, appends it to the assay and starts or
        /// extends a rate span. LastRunOn must already hold the run start, as set by
        /// SendBasicInfoToAssay.
        /// </summary>
        public void SendTickToAssay(CXFE_PlateTickData NewTick, bool NewRate, bool Visible)
        {
            PrepareTickData(NewTick, NewRate);

            var AssayStartTime = _currentAssay.LastRunOn.Value;

            // The tick's offset from the run start; each well gets its own offset below from its
            // creation time.
            TimeSpan TimeSinceStart = NewTick.CreationTime - AssayStartTime;

            double TrayTemperature = NewTick.Temperature;
            double EnvironmentalTemperature = NewTick.EnvTemperature;

            SerializableDictionary<string, AnalyteDataSet> analyteDataSets = new SerializableDictionary<string, AnalyteDataSet>();
            foreach (string analyteName in NewTick.Analytes)
            {
                List<int> Emission_ON = new List<int>(), Emission_OFF = new List<int>(), Reference_ON = new List<int>(), Reference_OFF = new List<int>();
                List<double> InitialCorrectedEmission = new List<double>();
                List<double> CorrectedEmission = new List<double>();
                List<TimeSpan> NewTimeSinceStart = new List<TimeSpan>();

                // Copies NumberOfWells entries per analyte, so each analyte's arrays must hold at
                // least that many. InitialCorrectedEmission is filled with zeros rather than read
                // from the tick.
                for (int well = 0; well < NewTick.NumberOfWells; well++)
                {
                    Emission_ON.Add(NewTick.GetTickData(analyteName).Emission_ON[well]);
                    Emission_OFF.Add(NewTick.GetTickData(analyteName).Emission_OFF[well]);
                    Reference_ON.Add(NewTick.GetTickData(analyteName).Reference_ON[well]);
                    Reference_OFF.Add(NewTick.GetTickData(analyteName).Reference_OFF[well]);
                    InitialCorrectedEmission.Add(0);
                    CorrectedEmission.Add(NewTick.GetTickData(analyteName).CorrectedEmission[well]);
                    var wellDate = NewTick.GetTickData(analyteName).CreationTimes[well] - AssayStartTime;
                    NewTimeSinceStart.Add(wellDate);

                }
                // SetHash is called once all values are in place and before the set is stored.
                AnalyteDataSet analyteDataSet = new AnalyteDataSet(analyteName, TimeSinceStart, NewTimeSinceStart, NewTick.NumberOfWells, NewTick.Temperature, true, Emission_ON, Emission_OFF, Reference_ON, Reference_OFF, InitialCorrectedEmission, CorrectedEmission);
                analyteDataSet.SetHash();
                analyteDataSets.Add(analyteName, analyteDataSet);

            }
            PlateTickDataSet plateTickDataSet = new PlateTickDataSet { TimeStamp = TimeSinceStart, TrayTemperature = TrayTemperature, EnvironmentalTemperature = EnvironmentalTemperature, AnalyteDataSetsByAnalyteName = analyteDataSets };
            // The new tick's index in PlateTickDataSets is Count - 1, which the rate span logic
            // below uses.
            _currentAssay.AssayDataSet.PlateTickDataSets.Add(plateTickDataSet);

            int numberOfRateTicks = _currentAssay.AssayDataSet.PlateTickDataSets.Count();
            int StartTickIndex = numberOfRateTicks - 1;
            int EndTickIndex = StartTickIndex;
            // With NewRate a span covering only the new tick is started. Otherwise the last span
            // is extended, e.g. 3 stored ticks in span 0..2 plus a new tick give span 0..3, while
            // NewRate would give a new span 3..3. A tick without NewRate therefore needs an
            // existing span.
            if (NewRate)
            {
                RateSpan rateSpan = new RateSpan(StartTickIndex, EndTickIndex, false);
                _currentAssay.AssayDataSet.RateSpans.Add(rateSpan);
            }
            else
            {
                StartTickIndex = _currentAssay.AssayDataSet.RateSpans[_currentAssay.AssayDataSet.RateSpans.Count - 1].StartTickIndex;
                EndTickIndex = numberOfRateTicks - 1;
                _currentAssay.AssayDataSet.RateSpans[_currentAssay.AssayDataSet.RateSpans.Count - 1].EndTickIndex = EndTickIndex;
            }
            EventAggregator.GetEvent<MIRONO.Infrastructure.Events.NewRateRangeEvent_BG>();
        }






        /// <summary>
        /// Sets the well volume from the plate type when one is known, then fills the O2 modifiers.
        /// A true result from FillO2DataModifier returns true at once without filling the pH
        /// modifiers; otherwise pH is filled and false is returned.
        /// </summary>
        public bool SendPlateInfoToAssay()
        {
            MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("SendPlateInfoToAssay; Sending");

            if (ControllerBarcode.GetPlateType(null).Length > 0)
            {
                _currentAssay.WellVolume =
                (decimal)PlateService.VolumeFromPlateType(
                    ControllerBarcode.GetPlateType(null));
            }

            O2DataModifiers tmpModifiers = _currentAssay.AssayDataSet.O2DataModifiers;
            if (FillO2DataModifier(ref tmpModifiers))
                return true;
            pHDataModifiers tmpModifiersPH = _currentAssay.AssayDataSet.pHDataModifiers;
            FillpHDataModifier(ref tmpModifiersPH);
            return false;
        }

        /// <summary>
        /// A negative index means the latest history entry, and an empty history returns at once.
        /// An index past the end skips the update, but the barcode step still runs.
        /// </summary>
        public void SetProtocolItemCompeted(ControllerProtocolItemCompletedEventArgs args, int index = -1)
        {
            MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteDebug("SetProtocolItemCompeted; OnProtocolItemCompletedEventHandler Thread {0} {1}", Thread.CurrentThread.ManagedThreadId, args.Status);

            if (index < 0)
                index = _currentAssay.AssayDataSet.CommandHistory.Count - 1;
            if (index < 0)
                return;
            if (index < _currentAssay.AssayDataSet.CommandHistory.Count)
            {
                _currentAssay.AssayDataSet.CommandHistory[index].EndTime = args.CompletionTime;
                _currentAssay.AssayDataSet.CommandHistory[index].CompletionStatus = args.Status;
            }
            // After a plate type or barcode read, a barcode entered by the user is recorded as an
            // extra successful "Manual Barcode Input" entry. It copies the start and end times of
            // the last history entry.
            if ((args.ProtocolIndex == ProtocolSubInstruction.ReadPlateType)
                || (args.ProtocolIndex == ProtocolSubInstruction.ReadPlateBarcode))
            {
                //Add the code to fix up the user barcode input.
                if(BarcodeFromUser.Length >0)
                {
                    var bh = new CommandHistory
                    {
                        StartTime =
                            _currentAssay.AssayDataSet.CommandHistory[
                                _currentAssay.AssayDataSet.CommandHistory.Count-1].StartTime,
                        EndTime =
                            _currentAssay.AssayDataSet.CommandHistory[
                                _currentAssay.AssayDataSet.CommandHistory.Count - 1].EndTime,
                        InstructionName = "Manual Barcode Input",
                        CommandName = ProtocolSubInstruction.ManualBarcodeInput.ToString(),
                        CommandIndex = 0,
                        CompletionStatus = "Success"
                    };

                    _currentAssay.AssayDataSet.CommandHistory.Add(bh);

                }


            }

        }


        /// <summary>
        /// Records a "Started" entry in the command history, which SetProtocolItemCompeted later
        /// closes, by default on the latest entry.
        /// </summary>
        public void AddCommandHistoryToAssay(ControllerNextProtocolItemEventArgs args)
        {
            // Loop count is the first loop status counter, or 0 when there is no loop status or it
            // is empty.
            int LoopCount = 0;
            if (args.ProtocolItemStatus.LoopStatus != null)
                if (args.ProtocolItemStatus.LoopStatus.Count() > 0)
                    LoopCount = args.ProtocolItemStatus.LoopStatus[0].Counter;

            var protocolItemChange = new MIRONO.Infrastructure.Events.ProtocolItemChange(_currentAssay.FileName)
            {
                TimeSinceStart = args.ProtocolItemStatus.TimeSinceStart,
                Instruction = args.ProtocolItemStatus.CommandCount,
                LoopStatus = LoopCount,
                ProtocolIndex = (ProtocolSubInstruction)args.ProtocolItemStatus.ProtocolIndex
            };

            // Session, Instruction and AssayIdentifier items are not added to the command history.
            if ((protocolItemChange.ProtocolIndex != ProtocolSubInstruction.Session) && 
                (protocolItemChange.ProtocolIndex != ProtocolSubInstruction.Instruction) && 
                (protocolItemChange.ProtocolIndex != ProtocolSubInstruction.AssayIdentifier))
            {

                // Start and end both take the occurrence time; the end is replaced when the item
                // completes.
                var ch = new CommandHistory
                {
                    StartTime = args.ProtocolItemStatus.Occurred,
                    EndTime = args.ProtocolItemStatus.Occurred,
                    InstructionName = args.ProtocolItemStatus.InstructionName
                };
                // The command name is the protocol step name, with the ports appended after a
                // space when present, e.g. "<step> A,B".
                if (String.IsNullOrEmpty(args.ProtocolItemStatus.Ports))
                {
                    ch.CommandName = ((ProtocolSubInstruction)args.ProtocolItemStatus.ProtocolIndex).ToString();
                }
                else
                {
                    ch.CommandName = ((ProtocolSubInstruction)args.ProtocolItemStatus.ProtocolIndex).ToString() + " " + args.ProtocolItemStatus.Ports;
                }

                ch.CommandIndex = args.ProtocolItemStatus.CommandCount;
                ch.CompletionStatus = "Started";
                _currentAssay.AssayDataSet.CommandHistory.Add(ch);
            }
        }

        /// <summary>
        /// LastRunOn becomes the zero point for all tick times in SendTickToAssay, so it must be
        /// set before ticks arrive.
        /// </summary>
        public void SendBasicInfoToAssay(DateTime StartTime, string CartridgeBarcode, string PlateBarcode)
        {
            _currentAssay.LastRunOn = StartTime;
            _currentAssay.CartridgeBarcode = CartridgeBarcode;
            // Each barcode is stored both on the assay and on its cartridge or plate object.
            _currentAssay.Cartridge.SetBarcode(CartridgeBarcode);
            _currentAssay.PlateBarcode = PlateBarcode;
            _currentAssay.Plate.SetBarcode(PlateBarcode);
            _currentAssay.InstrumentSerialNumber = InstrumentSerialNumber;
        }
    }
}
