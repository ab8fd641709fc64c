/*
 * Turns assay state changes published on a Prism event aggregator into outgoing notifications, and
 * also listens to four other event streams whose handlers branch on the event value without acting
 * on it. MEF creates one shared instance, assigns the aggregator import and then calls
 * OnImportsSatisfied, which runs Initialize. Initialize builds the XfeNotificationService and,
 * when an aggregator is found, subscribes the five handlers. An assay event picks a subject key
 * and a body key by change type and resolves each through the static GetUIString. It appends the
 * assay name and the machine name to the body and passes the result, with the assay, to Send. The
 * notification service and the aggregator live in fields that the handlers depend on, so nothing
 * can be sent before Initialize has run.
 */
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using System;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using WPFLocalizeExtension.Extensions;
using Xfe.Services.Notification;

namespace Mirono.Services.Notification
{
    /// <summary>
    /// CreationPolicy.Shared makes the container keep a single instance, so all the subscriptions
    /// and the notification service belong to that one instance.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IXfeService))]
    public class ServiceModule : IXfeService, IDisposable, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// This field is created once in Initialize and used by OnAssayStateChangeEvent. If an
        /// event arrived before Initialize, the field would still be null.
        /// </summary>
        private XfeNotificationService _notificationService;
        /// <summary>
        /// Only two assignments touch this flag: the initializer here and the one in Initialize.
        /// Once it is set it stays true for the life of the instance, so the code after the guard
        /// in Initialize runs at most once per instance, however many times the method is called.
        /// </summary>
        private bool _initialized = false;
        /// <summary>
        /// Backing store for the EventAggregator property. It is filled either by MEF through the
        /// property setter or by the getter's locator fallback. Initialize reads it only through
        /// the property, never through this field, so the fallback always gets its chance to run.
        /// </summary>
        private IEventAggregator _eventAggregator;

        /// <summary>
        /// Initializes the service.
        /// </summary>
        public void Initialize()
        {
            // The guard sits inside the try, so the flag check, the service constructor and the
            // locator lookup in the EventAggregator getter all fall under the single catch below.
            // If the constructor on the next line throws, _initialized is already true,
            // _notificationService stays null and no handler is subscribed on this instance.
            try
            {
                // The flag is set before any subscription is made, so a repeated call never
                // subscribes the handlers twice. It also means a call that throws part way through
                // is not retried, and the handlers already subscribed stay in place.
                if (_initialized)
                    return;
                _initialized = true;

                // The service is built before any handler is subscribed. By the time the
                // aggregator can call OnAssayStateChangeEvent, the field is therefore already set
                // on this instance. No later code replaces it, so one service object carries every
                // notification this instance sends.
                _notificationService = new XfeNotificationService();

                // When the property getter yields null, the service is still marked initialized
                // but stays unsubscribed, and no notification is ever sent.
                if (this.EventAggregator != null)
                {                    
                    // This is the only handler that sends anything, and it has no try/catch of its
                    // own. An exception thrown in it, for example from Send, goes back to the
                    // publisher instead of through ExceptionHelper.
                    this.EventAggregator.GetEvent<AssayStateChangeEvent>().Subscribe(OnAssayStateChangeEvent);                    
                    // Each GetEvent call returns the aggregator's event object for that payload
                    // type. The five subscriptions are therefore independent, and their order here
                    // does not change which handler receives which event.
                    this.EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(OnSystemStatusChangeEvent);
                    this.EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(OnClientAttentionRequestedEvent);
                    // This is the only subscription given ThreadOption.BackgroundThread. The
                    // others use Prism's default, which runs the handler on the publisher's
                    // thread.
                    this.EventAggregator.GetEvent<ProtocolItemChangeEvent_BG>().Subscribe(OnProtocolItemChangeEvent, ThreadOption.BackgroundThread);
                    // The SubscriptionToken that Prism's Subscribe returns is discarded in all
                    // five calls. No member of this class can later remove a single subscription
                    // by token; the handlers stay attached to whichever aggregator the property
                    // returned at this moment.
                    this.EventAggregator.GetEvent<DeviceStatusChangeEvent_BG>().Subscribe(OnDeviceStatusChangeEvent);
                }
            }
            catch (Exception exc)
            {
                // Exceptions thrown during initialization go to ExceptionHelper instead of
                // reaching MEF, so a failed setup does not stop the composition.
                ExceptionHelper.HandleException(exc);
            }
        }

        /// <summary>
        /// The empty string acts as a sentinel for "nothing to send". Each case that should produce
        /// a message must assign a subject that is not blank, or the check after the switch skips
        /// Send without any trace.
        /// </summary>
        private void OnAssayStateChangeEvent(AssayStateChangeEventArgs obj)
        {
            string subject = string.Empty;
            // Each case that sets a subject also sets the body. The empty default therefore
            // survives only on paths where Send is skipped anyway, so Send never receives an empty
            // body together with a real subject.
            string body = string.Empty;
            // Stays false unless a case opts in. The value goes unchanged to Send as its fourth
            // argument, next to the assay itself.
            bool attachPdf = false;

            // ChangeType is read from obj without a null check. A null event argument throws a
            // NullReferenceException on this read, before any resource lookup is made.
            switch (obj.ChangeType)
            {
                case AssayStateChangeType.AssayFailed:
                    // Subject and body come from two separate keys, looked up one after the other.
                    // The subject is the value tested by the send check below, so a blank subject
                    // resource suppresses the message even when the body resource resolves.
                    subject = GetUIString("NotificationErrorSubject");
                    // Every body follows the same pattern: assay name, a space, the localized
                    // text, a space, the machine name. For example, "Run1 has failed. Please
                    // review error report</br> at LAB-PC". The resource texts end in words such as
                    // "at", so the machine name reads as the place where the run happened. The
                    // texts also contain "</br>", so the body is meant to be read as HTML.
                    body = obj.Assay.Name + " " + GetUIString("NotificationErrorBody")+ " " + Environment.MachineName;
                    // Every case ends in break, so exactly one key pair and one attachPdf value
                    // apply to each event.
                    break;
                // Cancellation, like failure, start, calibration and pause, is sent without a PDF.
                // Only the two end-of-run states further down request one.
                case AssayStateChangeType.AssayCanceled:
                    // The key is spelled "Notfication" here and in Strings.Designer.cs. Correcting
                    // the spelling in only one of the two places would make the lookup fail and
                    // return "Key:..." instead of the text.
                    subject =  GetUIString("NotficationCancelAssaySubject");
                    body = obj.Assay.Name + " " + GetUIString("NotificationCancelAssayBody") + " " + Environment.MachineName;
                    break;
                case AssayStateChangeType.AssayStarted:
                    // Worked example: AssayStarted for an assay named "A7" resolves
                    // NotificationRunAssaySubject as the subject. The body becomes "A7", a space,
                    // the NotificationRunAssayBody text, a space and the machine name. attachPdf
                    // stays false, so Send receives the subject, that body, obj.Assay and false.
                    subject = GetUIString("NotificationRunAssaySubject");
                    body = obj.Assay.Name + " " + GetUIString("NotificationRunAssayBody") + " " + Environment.MachineName;
                    break;                
                // CalibrationDone builds its body from obj.Assay.Name like the run events do. A
                // calibration event must therefore carry an Assay too, or the concatenation on the
                // next line throws.
                case AssayStateChangeType.CalibrationDone:
                    subject = GetUIString("NotificationCalibrationCompleteSubject");
                    body = obj.Assay.Name + " " + GetUIString("NotificationCalibrationCompleteBody") + " " + Environment.MachineName;
                    break;
                // Pause uses the same subject and body pattern as start. Each handled event sends
                // its own message, so an assay that is started, paused and later completed
                // produces three separate notifications.
                case AssayStateChangeType.AssayPaused:
                    subject = GetUIString("NotificationPauseAssaySubject");
                    body = obj.Assay.Name + " " + GetUIString("NotificationPauseAssayBody") + " " + Environment.MachineName;
                    break;                
                case AssayStateChangeType.AssayInAnalysis:
                    // Analysis and completion share the attachment flag but use different keys. A
                    // run that reports both states sends two messages with the PDF requested, one
                    // for each state.
                    subject = GetUIString("NotificationAnalysisAssaySubject");
                    body = obj.Assay.Name + " " + GetUIString("NotificationAnalysisAssayBody") + " " + Environment.MachineName;
                    // Only the analysis and completion cases set attachPdf. Every other case
                    // passes false to Send.
                    attachPdf = true;
                    break;
                case AssayStateChangeType.AssayCompleted:
                    subject = GetUIString("NotificationRunCompletedSubject");
                    // Both keys of this case must exist in the Strings resources. Otherwise
                    // GetUIString returns its "Key:" text, and that text is sent in place of the
                    // localized wording.
                    body = obj.Assay.Name + " " + GetUIString("NotificationRunCompletedBody") + " " + Environment.MachineName;
                    attachPdf = true;
                    break;                    
                // Change types that are not listed leave the subject empty, so nothing is sent for
                // them.
                default:
                    break;
            }

            // Only the cases handled in the switch set a subject, so every other change type sends
            // nothing. GetUIString never returns an empty string for a missing key, because it
            // returns "Key:" plus the name. A handled case is therefore only skipped if its
            // resource value itself is blank.
            if (!string.IsNullOrWhiteSpace(subject))
            {
                // obj.Assay is used both for the body text above and here, so an event with a null
                // Assay throws a NullReferenceException before this point is reached.
                _notificationService.Send(subject, body, obj.Assay, attachPdf);
            }            
        }

        #region Event Handlers

        /// <summary>
        /// This handler has a case for each protocol sub-instruction, but none of them does any
        /// work yet.
        /// </summary>
        private void OnProtocolItemChangeEvent(ProtocolItemChange obj)
        {
            // This subscription uses ThreadOption.BackgroundThread, so Prism dispatches the call
            // asynchronously and the publisher does not wait for it. Any exception raised here is
            // therefore reported through ExceptionHelper from that background thread, not from the
            // publisher's thread.
            try
            {                
                // There is no default branch. ProtocolIndex values that are not listed simply fall
                // out of the switch, so every value ends the same way.
                switch (obj.ProtocolIndex)
                {
                    case ProtocolSubInstruction.Aspirate:
                        break;
                    case ProtocolSubInstruction.Dispense:
                        break;
                    case ProtocolSubInstruction.DispenseProbe:
                        break;
                    case ProtocolSubInstruction.DispenseManifold:
                        break;
                    case ProtocolSubInstruction.EjectPlate:
                        break;
                    case ProtocolSubInstruction.InPostWash:
                        break;
                    case ProtocolSubInstruction.ManifoldWaste:
                        break;
                    case ProtocolSubInstruction.MixManifold:
                        break;
                    case ProtocolSubInstruction.MixProbe:
                        break;
                    case ProtocolSubInstruction.MovePlate:
                        break;
                    case ProtocolSubInstruction.Pause:
                        break;
                }
            }
            catch (Exception exc)
            {
                // Receives exceptions from the read of obj.ProtocolIndex, which includes the
                // NullReferenceException thrown when the payload is null.
                ExceptionHelper.HandleException(exc);
            }
        }

        /// <summary>
        /// The system status cases also do no work. Only exceptions thrown while evaluating
        /// obj.Status reach the catch block.
        /// </summary>
        private void OnSystemStatusChangeEvent(SystemStatusChange obj)
        {
            // This handler runs on the publisher's thread. Its try/catch keeps any exception from
            // travelling back to the publisher, which the assay handler does not do.
            try
            {
                switch (obj.Status)
                {
                    case SystemStatusChangeEventType.LateCommunication:
                        break;   
                    case SystemStatusChangeEventType.NoCommunication:
                        break;
                    case SystemStatusChangeEventType.Unknown:
                        break;
                    case SystemStatusChangeEventType.Unsupported:
                        break;
                    case SystemStatusChangeEventType.ReagentControlFailed:
                        break;
                    case SystemStatusChangeEventType.CalibrationRequired:
                        break;
                    case SystemStatusChangeEventType.CartridgeInStock:
                        break;
                    case SystemStatusChangeEventType.CartridgeOutStock:
                        break;
                    case SystemStatusChangeEventType.ControlComplete:
                        break;
                    case SystemStatusChangeEventType.BarcodeReadWarning:
                        break;
                    case SystemStatusChangeEventType.BarcodeReadWarningTemperature:
                        break;
                    case SystemStatusChangeEventType.Ready:
                        break;
                    case SystemStatusChangeEventType.NotInitialized:
                        break;
                    case SystemStatusChangeEventType.TransmissionTimeout:
                        break;
                    // The default branch also takes integer values cast to the enum that match no
                    // named member. The switch therefore ends normally for any value Status can
                    // hold.
                    default:
                        break;
                }
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        /// <summary>
        /// This handler has a case for each attention request, but none of them takes any action
        /// yet.
        /// </summary>
        private void OnClientAttentionRequestedEvent(ClientAttentionRequestedEventArgs e)
        {
            // A null e throws on the read of ClientAttentionRequest below. That exception is
            // reported through ExceptionHelper and does not reach the publisher.
            try
            {
                // Every listed request, None included, ends in break, and the default branch does
                // the same. The outcome of this handler does not depend on which request arrives.
                switch (e.ClientAttentionRequest)
                {
                    case ClientAttentionRequest.None:
                        break;
                    case ClientAttentionRequest.PrincipalDataError:
                        break;
                    case ClientAttentionRequest.PrincipalBufferMissing:
                        break;
                    case ClientAttentionRequest.PrincipalCalibratorMissing:
                        break;
                    case ClientAttentionRequest.PrincipalCartridgeMissing:
                        break;
                    case ClientAttentionRequest.PrincipalCartridgeInvalid:
                        break;
                    case ClientAttentionRequest.PrincipalCartridgeUsed:
                        break;
                    case ClientAttentionRequest.PrincipalCartridgeInvalidLot:
                        break;
                    case ClientAttentionRequest.PrincipalCartridgeInvalidSerialNumber:
                        break;
                    case ClientAttentionRequest.PrincipalCartridgeInvalidControlLot:
                        break;
                    case ClientAttentionRequest.PrincipalCassetteBadMarker:
                        break;
                    case ClientAttentionRequest.PrincipalCassetteUnknown:
                        break;
                    case ClientAttentionRequest.PrincipalCassetteInvalid:
                        break;
                    case ClientAttentionRequest.PrincipalCassetteUsed:
                        break;
                    case ClientAttentionRequest.PrincipalCassetteInvalidLot:
                        break;
                    case ClientAttentionRequest.PrincipalCassetteInvalidSerialNumber:
                        break;
                    case ClientAttentionRequest.PrincipalCassetteInvalidControlLot:
                        break;
                    case ClientAttentionRequest.PrincipalControlCartridgeMissing:
                        break;
                    case ClientAttentionRequest.PrincipalControlCartridgeInvalid:
                        break;
                    case ClientAttentionRequest.PrincipalControlCartridgeUsed:
                        break;
                    case ClientAttentionRequest.PrincipalControlCartridgeInvalidLot:
                        break;
                    case ClientAttentionRequest.PrincipalControlCartridgeInvalidSerialNumber:
                        break;
                    case ClientAttentionRequest.PrincipalFirstCal:
                        break;
                    case ClientAttentionRequest.PrincipalCalibratorNotAssociated:
                        break;
                    case ClientAttentionRequest.PrincipalControlNotAssociated:
                        break;
                    case ClientAttentionRequest.PrincipalNoBuffer:
                        break;
                    case ClientAttentionRequest.PrincipalInstrumentMalfunction:
                        break;
                    case ClientAttentionRequest.PrincipalNoCalibration:
                        break;
                    case ClientAttentionRequest.PrincipalCalibrationRequired:
                        break;
                    case ClientAttentionRequest.PrincipalDataCollectionError:
                        break;
                    case ClientAttentionRequest.PrincipalDataAnalysisError:
                        break;
                    case ClientAttentionRequest.PrincipalCalibratorsNotAssociated:
                        break;
                    case ClientAttentionRequest.PrincipalControlsNotAssociated:
                        break;
                    case ClientAttentionRequest.PrincipalCartridgeNotAssociated:
                        break;
                    case ClientAttentionRequest.TestcageDataError:
                        break;
                    case ClientAttentionRequest.TestcageBufferMissing:
                        break;
                    case ClientAttentionRequest.TestcageBufferInvalid:
                        break;
                    case ClientAttentionRequest.TestcageBufferUsed:
                        break;
                    case ClientAttentionRequest.TestcageBufferInvalidLot:
                        break;
                    case ClientAttentionRequest.TestcageBufferInvalidSerialNumber:
                        break;
                    case ClientAttentionRequest.TestcageSampleMissing:
                        break;
                    case ClientAttentionRequest.TestcageCalibratorMissing:
                        break;
                    case ClientAttentionRequest.TestcageQuantBarcodeUnreadable:
                        break;
                    case ClientAttentionRequest.TestcageCartridgeMissing:
                        break;
                    case ClientAttentionRequest.TestcageCartridgeInvalidData:
                        break;
                    case ClientAttentionRequest.TestcageCartridgeDamaged:
                        break;
                    case ClientAttentionRequest.TestcageCartridgeUnknown:
                        break;
                    case ClientAttentionRequest.TestcageCartridgeInvalid:
                        break;
                    case ClientAttentionRequest.TestcageCartridgeUsed:
                        break;
                    case ClientAttentionRequest.TestcageCartridgeInvalidLot:
                        break;
                    case ClientAttentionRequest.TestcageCartridgeInvalidSerialNumber:
                        break;
                    case ClientAttentionRequest.TestcageCartridgeInvalidControlLot:
                        break;
                    case ClientAttentionRequest.TestcageCassetteBadMarker:
                        break;
                    case ClientAttentionRequest.TestcageCassetteUnknown:
                        break;
                    case ClientAttentionRequest.TestcageCassetteInvalid:
                        break;
                    case ClientAttentionRequest.TestcageCassetteUsed:
                        break;
                    case ClientAttentionRequest.TestcageCassetteInvalidLot:
                        break;
                    case ClientAttentionRequest.TestcageCassetteInvalidSerialNumber:
                        break;
                    case ClientAttentionRequest.TestcageCassetteInvalidControlLot:
                        break;
                    case ClientAttentionRequest.TestcageControlCartridgeMissing:
                        break;
                    case ClientAttentionRequest.TestcageControlCartridgeInvalid:
                        break;
                    case ClientAttentionRequest.TestcageControlCartridgeUsed:
                        break;
                    case ClientAttentionRequest.TestcageControlCartridgeInvalidLot:
                        break;
                    case ClientAttentionRequest.TestcageControlCartridgeInvalidSerialNumber:
                        break;
                    case ClientAttentionRequest.TestcageFirstCal:
                        break;
                    case ClientAttentionRequest.TestcageCalibratorNotAssociated:
                        break;
                    case ClientAttentionRequest.TestcageControlNotAssociated:
                        break;
                    case ClientAttentionRequest.TestcageControlFailed:
                        break;
                    case ClientAttentionRequest.TestcageInvalidCalibration:
                        break;
                    case ClientAttentionRequest.TestcageNotIdentified:
                        break;
                    case ClientAttentionRequest.TestcageCalibrationRequired:
                        break;
                    case ClientAttentionRequest.TestcageDataCollectionError:
                        break;
                    case ClientAttentionRequest.TestcaseDataAnalysisError:
                        break;
                    case ClientAttentionRequest.TestcageCalibratorsNotAssociated:
                        break;
                    case ClientAttentionRequest.TestcageControlsNotAssociated:
                        break;
                    case ClientAttentionRequest.TestcageCartridgeNotAssociated:
                        break;
                    case ClientAttentionRequest.ProcessitError:
                        break;
                    case ClientAttentionRequest.ProcessitBufferMissing:
                        break;
                    case ClientAttentionRequest.ProcessitBufferInvalid:
                        break;
                    case ClientAttentionRequest.ProcessitBufferUsed:
                        break;
                    case ClientAttentionRequest.ProcessitBufferInvalidLot:
                        break;
                    case ClientAttentionRequest.ProcessitBufferInvalidSerialNumber:
                        break;
                    case ClientAttentionRequest.ProcessitSampleMissing:
                        break;
                    case ClientAttentionRequest.ProcessitReagentMissing:
                        break;
                    case ClientAttentionRequest.ProcessitReadable:
                        break;
                    case ClientAttentionRequest.ProcessitCartridgeMissing:
                        break;
                    case ClientAttentionRequest.ProcessitCartridgeInvalid:
                        break;
                    case ClientAttentionRequest.ProcessitCartridgeUsed:
                        break;
                    case ClientAttentionRequest.ProcessitCartridgeInvalidLot:
                        break;
                    case ClientAttentionRequest.ProcessitCartridgeInvalidData:
                        break;
                    case ClientAttentionRequest.ProcessitCartridgeDamaged:
                        break;
                    case ClientAttentionRequest.ProcessitCartridgeUnknown:
                        break;
                    case ClientAttentionRequest.ProcessitCartridgeInvalidSerialNumber:
                        break;
                    case ClientAttentionRequest.ProcessitCartridgeInvalidControlLot:
                        break;
                    case ClientAttentionRequest.ProcessitControlCartridgeMissing:
                        break;
                    case ClientAttentionRequest.ProcessitControlCartridgeInvalid:
                        break;
                    case ClientAttentionRequest.ProcessitControlCartridgeUsed:
                        break;
                    case ClientAttentionRequest.ProcessitControlCartridgeInvalidLot:
                        break;
                    case ClientAttentionRequest.ProcessitControlCartridgeInvalidSerialNumber:
                        break;
                    case ClientAttentionRequest.ProcessitFirstCal:
                        break;
                    case ClientAttentionRequest.ProcessitCalibratorNotAssociated:
                        break;
                    case ClientAttentionRequest.ProcessitControlNotAssociated:
                        break;
                    case ClientAttentionRequest.ProcessitControlFailed:
                        break;
                    case ClientAttentionRequest.ProcessitInvalidCalibration:
                        break;
                    case ClientAttentionRequest.ProcessitNotIdentified:
                        break;
                    case ClientAttentionRequest.ProcessitCalibrationRequired:
                        break;
                    case ClientAttentionRequest.ProcessitDataCollectionError:
                        break;
                    case ClientAttentionRequest.ProcessitDataAnalysisError:
                        break;
                    case ClientAttentionRequest.ProcessitDigestionTimeExceeded:
                        break;
                    case ClientAttentionRequest.ProcessitCalibratorsNotAssociated:
                        break;
                    case ClientAttentionRequest.ProcessitControlsNotAssociated:
                        break;
                    case ClientAttentionRequest.ProcessitCartridgeNotAssociated:
                        break;
                    case ClientAttentionRequest.PrincipalCartridgeDamaged:
                        break;
                    case ClientAttentionRequest.PrincipalCartridgeUnknown:
                        break;
                    case ClientAttentionRequest.PrincipalControlCartridgeInvalidControlLot:
                        break;
                    case ClientAttentionRequest.PrincipalControlCartridgeUnknown:
                        break;
                    case ClientAttentionRequest.PrincipalControlCartridgeDamaged:
                        break;
                    case ClientAttentionRequest.PrincipalCalibratorsControlsNotAssociated:
                        break;
                    case ClientAttentionRequest.PrincipalNoAssayInSchedule:
                        break;
                    case ClientAttentionRequest.PrincipalPatientNotReceived:
                        break;
                    case ClientAttentionRequest.PrincipalNoProbeSampleLevel:
                        break;
                    case ClientAttentionRequest.PrincipalLowProbeSampleLevel:
                        break;
                    case ClientAttentionRequest.CartridgeInformationIssue:
                        break;
                    case ClientAttentionRequest.TestcageControlCartridgeUnknown:
                        break;
                    case ClientAttentionRequest.TestcageControlCartridgeDamaged:
                        break;
                    case ClientAttentionRequest.TestcageControlCartridgeInvalidControlLot:
                        break;
                    case ClientAttentionRequest.TestcaseControlFailedRepeatRun:
                        break;
                    case ClientAttentionRequest.ProcessitControlCartridgeDamaged:
                        break;
                    case ClientAttentionRequest.ProcessitControlCartridgeInvalidControlLot:
                        break;
                    case ClientAttentionRequest.ProcessitControlFailedRepeatRun:
                        break;
                    case ClientAttentionRequest.ProcessitControlCartridgeUnknown:
                        break;
                    case ClientAttentionRequest.TestcaseControlCartridgeUnknown:
                        break;
                    case ClientAttentionRequest.TestcaseControlCartridgeInvalidControlLot:
                        break;
                    case ClientAttentionRequest.TestcaseControlCartridgeDamaged:
                        break;
                    case ClientAttentionRequest.PrincipalCalibratorsControlsFailed:
                        break;
                    case ClientAttentionRequest.TestcageCalibratorsControlsFailed:
                        break;
                    case ClientAttentionRequest.ProcessitCalibratorsControlsFailed:
                        break;
                    case ClientAttentionRequest.PrincipalNoCalibrationControlFailed:
                        break;
                    case ClientAttentionRequest.ProcessitNoCalibrationControlDigestFailed:
                        break;
                    case ClientAttentionRequest.PrincipalNoReagentControl:
                        break;
                    case ClientAttentionRequest.TestcageNoReagentControl:
                        break;
                    case ClientAttentionRequest.ProcessitNoReagentControl:
                        break;
                    case ClientAttentionRequest.PrincipalNoCalibrationControlNoReagentControl:
                        break;
                    case ClientAttentionRequest.ProcessitNoCalibrationControlReagentControlDigestFailed:
                        break;
                    case ClientAttentionRequest.PrincipalCalibratorsControlsNoReagentControl:
                        break;
                    case ClientAttentionRequest.TestcaseCalibratorsControlsNoReagentControl:
                        break;
                    case ClientAttentionRequest.ProcessitCalibratorsControlsDigestFailedNoReagentControl:
                        break;
                    case ClientAttentionRequest.PrincipalCalibratorsControlsNoReagentControlControlFailed:
                        break;
                    case ClientAttentionRequest.TestcageCalibratorsControlsNoReagentControlControlFailed:
                        break;
                    case ClientAttentionRequest.ProcessitCalibratorsControlsDigestFailedNoReagentControlReagentControlDigestFailed:
                        break;
                    case ClientAttentionRequest.TestcageCalibratorsControlsNoReagentControlControlFailedStripFailed:
                        break;
                    case ClientAttentionRequest.ProcessitCalibratorsControlsDigestFailedNoReagentControlReagentControlDigestFailedDigestFailed:
                        break;
                    case ClientAttentionRequest.TestcageNoSampleNoCalibrator:
                        break;                    
                    case ClientAttentionRequest.TestcageNoSampleVolume:
                        break;
                    case ClientAttentionRequest.PrincipalNoBufferVolume:
                        break;
                    case ClientAttentionRequest.PrincipalNoCalibratorVolume:
                        break;
                    case ClientAttentionRequest.PrincipalNoControlVolume:
                        break;
                    case ClientAttentionRequest.PrincipalNoSampleVolume:
                        break;
                    case ClientAttentionRequest.TestcageNoBufferVolume:
                        break;
                    case ClientAttentionRequest.TestcageNoCalibratorVolume:
                        break;
                    case ClientAttentionRequest.TestcageNoControlVolume:
                        break;                    
                    case ClientAttentionRequest.ProcessitNoBufferVolume:
                        break;
                    case ClientAttentionRequest.ProcessitNoCalibratorVolume:
                        break;
                    case ClientAttentionRequest.ProcessitNoControlVolume:
                        break;
                    case ClientAttentionRequest.ProcessitNoSampleVolume:
                        break;
                    case ClientAttentionRequest.ProcessitNoReengentVolume:
                        break;
                    default:
                        break;
                }
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }        

        /// <summary>
        /// The device status cases do no work either. This handler is subscribed on the default
        /// thread.
        /// </summary>
        private void OnDeviceStatusChangeEvent(DeviceStatusChange obj)
        {
            // As in the other status handlers, the only code inside the try that can throw is the
            // read of obj.Status. A null payload is therefore the case that reaches
            // ExceptionHelper.
            try
            {
                switch (obj.Status)
                {
                    case DeviceStatusChangeEventType.Unknown:
                        break;
                    case DeviceStatusChangeEventType.IMDoor:
                        break;
                    case DeviceStatusChangeEventType.ReagentDoor:
                        break;
                    case DeviceStatusChangeEventType.Emergency:
                        break;
                    case DeviceStatusChangeEventType.CartridgeControl:
                        break;
                    case DeviceStatusChangeEventType.CassetteControl:
                        break;
                    case DeviceStatusChangeEventType.CameraXYZ:
                        break;
                    case DeviceStatusChangeEventType.HeaterRack:
                        break;
                    case DeviceStatusChangeEventType.IllegalValue:
                        break;
                    case DeviceStatusChangeEventType.IncubatorRack:
                        break;
                    case DeviceStatusChangeEventType.Plumbing:
                        break;
                    case DeviceStatusChangeEventType.Probe:
                        break;
                    case DeviceStatusChangeEventType.Schedule:
                        break;
                    case DeviceStatusChangeEventType.ReagentControlScheduling:
                        break;
                    case DeviceStatusChangeEventType.ReagentControlScanning:
                        break;
                    case DeviceStatusChangeEventType.Timeouts:
                        break;
                    case DeviceStatusChangeEventType.Communications:
                        break;
                    case DeviceStatusChangeEventType.FrontLoadDoor:
                        break;
                    case DeviceStatusChangeEventType.OpticReader:
                        break;
                    case DeviceStatusChangeEventType.OpticReaderTransmission:
                        break;
                    case DeviceStatusChangeEventType.Power:
                        break;
                    case DeviceStatusChangeEventType.HsmtWash:
                        break;
                    case DeviceStatusChangeEventType.HsmtIncubatorRack:
                        break;
                    case DeviceStatusChangeEventType.HsmtProbe:
                        break;
                    case DeviceStatusChangeEventType.HsmtPcHeater:
                        break;
                    case DeviceStatusChangeEventType.HsmtCartridgeStock:
                        break;
                    case DeviceStatusChangeEventType.HsmtCassetteStock:
                        break;
                    case DeviceStatusChangeEventType.HsmtManifold:
                        break;
                    case DeviceStatusChangeEventType.HsmtOm:
                        break;
                    case DeviceStatusChangeEventType.HsmtPlatform:
                        break;
                    case DeviceStatusChangeEventType.HsmtProcessitModule:
                        break;
                    case DeviceStatusChangeEventType.HsmtPurifierStock:
                        break;
                    case DeviceStatusChangeEventType.HsmtReagentStock:
                        break;
                    case DeviceStatusChangeEventType.HsmtFlowCell:
                        break;
                    case DeviceStatusChangeEventType.HsmtReagentStockBuffer:
                        break;
                    case DeviceStatusChangeEventType.HsmtReagentStockRegent:
                        break;
                    // Catches values without a named case here, including integers cast to the
                    // enum that match no member. They end the same way as the listed ones.
                    default:
                        break;
                }
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        #endregion


        #region Services
        /// <summary>
        /// MEF fills this import through the setter before it calls OnImportsSatisfied. MEF's
        /// default import cardinality requires exactly one IEventAggregator export, so after a
        /// successful composition the getter finds the field already set. The locator fallback
        /// matters only when Initialize or the getter runs before MEF has assigned the import.
        /// </summary>
        [Import]
        protected IEventAggregator EventAggregator
        {
            // Falls back to the Common Service Locator when MEF has not set the import yet, and
            // caches the result so later reads reuse the same aggregator. Reading this property
            // before the container is configured makes ServiceLocator.Current throw rather than
            // return null.
            get { return _eventAggregator ?? (_eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>()); }
            // Assigning null clears the cached aggregator, so the next read goes back to
            // ServiceLocator.Current. Assigning a different aggregator after Initialize does not
            // move the subscriptions: they stay on the aggregator that was current when Initialize
            // ran.
            set { _eventAggregator = value; }
        }

        /// <summary>
        /// Dispose does not unsubscribe from the events. The handlers stay registered with the
        /// aggregator for as long as it keeps its references to them.
        /// </summary>
        public void Dispose()
        {

        }

        #endregion

        /// <summary>
        /// Member of IPartImportsSatisfiedNotification. MEF calls it after it has assigned every
        /// import on this part.
        /// </summary>
        public void OnImportsSatisfied()
        {
            // MEF calls this once the [Import] on EventAggregator is satisfied, so subscriptions
            // are made only after the aggregator is available. Initialize guards against a second
            // call, so an explicit call from elsewhere does no harm.
            this.Initialize();
        }

        #region Static

        /// <summary>
        /// This method is public and static, so it can be called without an instance. Each call
        /// builds a new LocExtension and does not cache the result.
        /// </summary>
        public static string GetUIString(string key)
        {
            // Holds the resolved text when ResolveLocalizedValue reports success. Otherwise it is
            // overwritten by the fallback below.
            string result;
            // The key is combined as "assembly:dictionary:key" for WPFLocalizeExtension, pointing
            // at the Strings resource in this assembly. Because the lookup uses the extension's
            // current culture, the texts follow the UI language in use when each event arrives.
            if (!new LocExtension("Mirono.Services.Notification:Strings:" + key).
                ResolveLocalizedValue(out result))
            {
                // A missing translation produces a visible "Key:" plus the key name rather than an
                // empty string. This keeps the subject non-blank, so the notification is still
                // sent.
                result = "Key:" + key;
            }

            // Callers insert the returned text by plain concatenation, so it reaches Send as is.
            // Any markup in the resource text, such as the line breaks noted in the assay handler,
            // is passed through unchanged.
            return result;
        }
        #endregion
    }
}
