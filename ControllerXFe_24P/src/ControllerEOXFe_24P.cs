using System;
using System.Threading;
using Controller.XFe_24;
using ElvaVio.Util;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;

namespace ControllerXFe_24P
{
    /// <summary>
    /// EO board of the XFe24P. The board runs its calibration procedures (autozero, coarse and fine
    /// LED search, reference gain) and the row acquisitions itself: the controller chooses the
    /// analyte to capture, hands the procedure its parameters, starts it, polls the board status
    /// (GetArgusBoardStatus) until it is no longer busy, and then reads the per-well results.
    /// Every exchange is one 4-byte command: the command code in byte 0, its arguments in bytes 1
    /// to 3, and a reply value in bytes 2 (high) and 3 (low).
    /// </summary>
    public class ControllerEOXFe_24P : ControllerEOXFe_24
    {
        private const byte CMD_SET_ANALYTE = 0x50;
        private const byte CMD_SET_PARAMETER = 0x51;
        private const byte CMD_START_PROCEDURE = 0x52;
        private const byte CMD_CANCEL_PROCEDURE = 0x53;
        private const byte CMD_GET_ROW_RESULT = 0x54;
        private const byte CMD_GET_AUTOZERO_STATUS = 0x55;
        private const byte CMD_GET_ADC = 0x56;
        private const byte CMD_GET_DARK_ADC = 0x57;
        private const byte CMD_GET_LED_DAC = 0x58;
        private const byte CMD_GET_REFERENCE_GAIN = 0x59;
        private const byte CMD_SET_DWELL_TIME = 0x5A;
        private const byte CMD_ACQUIRE_ROW = 0x5B;
        private const byte CMD_GET_TIMESTAMP = 0x5C;
        private const byte CMD_SYNCHRONIZE_TIME = 0x5D;

        private const byte PROCEDURE_AUTOZERO = 1;
        private const byte PROCEDURE_AUTOLED = 2;
        private const byte PROCEDURE_FINE_AUTOLED = 3;
        private const byte PROCEDURE_REFERENCE_GAIN = 4;

        private const byte GAIN_LOW = 0;
        private const byte GAIN_HIGH = 1;

        private readonly EventWaitHandle _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

        public ControllerEOXFe_24P(IControllerMonitoring InstrMon, IConfigurationService configurationService)
            : base(InstrMon, configurationService)
        {
        }

        /// <summary>
        /// Selects the analyte whose wells the next procedure or acquisition works on, by its place
        /// in GetAvailableAnalytes (names match regardless of case).
        /// </summary>
        public void SetAnalyteToCapture(BoardAddress Board, string Analyte)
        {
            int index = GetAvailableAnalytes().FindIndex(a => string.Equals(a, Analyte, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                throw new XFEApplicationException("Invalid Parameter (SetAnalyteToCapture)", XFEApplicationExceptionType.InvalidParameter);
            Send(Board, "SetAnalyteToCapture", CMD_SET_ANALYTE, 0, 0, (byte)index);
        }

        /// <summary>
        /// The nine parameters of the procedure started next, sent in the order given: the target,
        /// four counts and four times or levels. Each is sent as a 16-bit value, so larger values
        /// are refused.
        /// </summary>
        public void SetCalibrationParameters(BoardAddress Board, long Target, int Parameter1, int Parameter2, int Parameter3, int Parameter4,
            long Parameter5, long Parameter6, long Parameter7, long Parameter8)
        {
            long[] parameters = { Target, Parameter1, Parameter2, Parameter3, Parameter4, Parameter5, Parameter6, Parameter7, Parameter8 };
            for (int i = 0; i < parameters.Length; i++)
            {
                if ((parameters[i] < 0) || (parameters[i] > ushort.MaxValue))
                    throw new XFEApplicationException("Invalid Parameter (SetCalibrationParameters)", XFEApplicationExceptionType.InvalidParameter);
                Send(Board, "SetCalibrationParameters", CMD_SET_PARAMETER, (byte)i, (byte)(parameters[i] >> 8), (byte)(parameters[i] & 0xFF));
            }
        }

        public void StartAutozero(BoardAddress Board)
        {
            Send(Board, "StartAutozero", CMD_START_PROCEDURE, 0, 0, PROCEDURE_AUTOZERO);
        }

        public void StartAutoLED(BoardAddress Board)
        {
            Send(Board, "StartAutoLED", CMD_START_PROCEDURE, 0, 0, PROCEDURE_AUTOLED);
        }

        public void StartFineAutoLED(BoardAddress Board)
        {
            Send(Board, "StartFineAutoLED", CMD_START_PROCEDURE, 0, 0, PROCEDURE_FINE_AUTOLED);
        }

        public void StartReferenceGain(BoardAddress Board)
        {
            Send(Board, "StartReferenceGain", CMD_START_PROCEDURE, 0, 0, PROCEDURE_REFERENCE_GAIN);
        }

        public void CancelProcedure(BoardAddress Board)
        {
            Send(Board, "CancelProcedure", CMD_CANCEL_PROCEDURE, 0, 0, 0);
        }

        /// <summary>
        /// Pass flags of the LED search for one row: byte 0 holds channels 11 down to 4 (bit 7 is
        /// channel 4), byte 1 bits 3 down to 0 hold channels 0 to 3.
        /// </summary>
        public byte[] GetLEDRowResult(BoardAddress Board, int Row)
        {
            byte[] reply = SendAndGet(Board, "GetLEDRowResult", CMD_GET_ROW_RESULT, 0, 0, (byte)Row);
            return new byte[] { reply[3], reply[2] };
        }

        /// <summary>
        /// Pass flags of the autozero, laid out as GetLEDRowResult's.
        /// </summary>
        public byte[] GetAutozeroStatus(BoardAddress Board)
        {
            byte[] reply = SendAndGet(Board, "GetAutozeroStatus", CMD_GET_AUTOZERO_STATUS, 0, 0, 0);
            return new byte[] { reply[3], reply[2] };
        }

        public long GetLowGain_ADC(BoardAddress Board, int Row, int Column)
        {
            return Value(SendAndGet(Board, "GetLowGain_ADC", CMD_GET_ADC, GAIN_LOW, (byte)Row, (byte)Column));
        }

        public long GetHighGain_ADC(BoardAddress Board, int Row, int Column)
        {
            return Value(SendAndGet(Board, "GetHighGain_ADC", CMD_GET_ADC, GAIN_HIGH, (byte)Row, (byte)Column));
        }

        public long GetLowGainDark_ADC(BoardAddress Board, int Channel)
        {
            return Value(SendAndGet(Board, "GetLowGainDark_ADC", CMD_GET_DARK_ADC, GAIN_LOW, 0, (byte)Channel));
        }

        public long GetHighGainDark_ADC(BoardAddress Board, int Channel)
        {
            return Value(SendAndGet(Board, "GetHighGainDark_ADC", CMD_GET_DARK_ADC, GAIN_HIGH, 0, (byte)Channel));
        }

        public long GetLED_DAC(BoardAddress Board, int Row, int Column)
        {
            return Value(SendAndGet(Board, "GetLED_DAC", CMD_GET_LED_DAC, 0, (byte)Row, (byte)Column));
        }

        /// <summary>
        /// The reference gain the board found for one well.
        /// </summary>
        public long GetReferenceGain(BoardAddress Board, int Row, int Column)
        {
            return Value(SendAndGet(Board, "GetReferenceGain", CMD_GET_REFERENCE_GAIN, 0, (byte)Row, (byte)Column));
        }

        public void SetMeasureParametersEOBoard(BoardAddress Board, int DwellTime)
        {
            if ((DwellTime < 0) || (DwellTime > ushort.MaxValue))
                throw new XFEApplicationException("Invalid Parameter (SetMeasureParametersEOBoard)", XFEApplicationExceptionType.InvalidParameter);
            Send(Board, "SetMeasureParametersEOBoard", CMD_SET_DWELL_TIME, 0, (byte)(DwellTime >> 8), (byte)(DwellTime & 0xFF));
        }

        /// <summary>
        /// Starts the capture of one row; the board sets bit 3 of its status byte 2 when the row's
        /// samples are ready to read.
        /// </summary>
        public void AcquireRowSamples(BoardAddress Board, int Row)
        {
            Send(Board, "AcquireRowSamples", CMD_ACQUIRE_ROW, 0, 0, (byte)Row);
        }

        /// <summary>
        /// Seconds since the last time synchronisation at which the row was captured.
        /// </summary>
        public long GetTimeStampSeconds(BoardAddress Board, int Row)
        {
            return Value(SendAndGet(Board, "GetTimeStampSeconds", CMD_GET_TIMESTAMP, 0, 0, (byte)Row));
        }

        /// <summary>
        /// The milliseconds that go with GetTimeStampSeconds.
        /// </summary>
        public long GetTimeStampMilliseconds(BoardAddress Board, int Row)
        {
            return Value(SendAndGet(Board, "GetTimeStampMilliseconds", CMD_GET_TIMESTAMP, 1, 0, (byte)Row));
        }

        /// <summary>
        /// Restarts the board clock at zero, so the row time stamps count from this call.
        /// </summary>
        public override void SynchronizeTimeEO(BoardAddress Board)
        {
            Send(Board, "SynchronizeTimeEO", CMD_SYNCHRONIZE_TIME, 0, 0, 0);
        }

        private static long Value(byte[] reply)
        {
            return BitHelper.MakeLong(reply[3], reply[2]);
        }

        private void Send(BoardAddress Board, string name, byte command, byte argument1, byte argument2, byte argument3)
        {
            CheckConnection(name);
            byte[] send = new byte[] { command, argument1, argument2, argument3 };
            try
            {
                ControllerMonitoring.XFECommunication.Send(Board, send);
                // A short pause lets the board take the command before the next one.
                _waitHandle.Reset();
                _waitHandle.WaitOne(10);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (" + name + ")", XFEApplicationExceptionType.CommunicationError);
            }
        }

        private byte[] SendAndGet(BoardAddress Board, string name, byte command, byte argument1, byte argument2, byte argument3)
        {
            CheckConnection(name);
            byte[] send = new byte[] { command, argument1, argument2, argument3 };
            byte[] reply = new byte[4];
            try
            {
                ControllerMonitoring.XFECommunication.SendAndGet(Board, send, reply, true);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (" + name + ")", XFEApplicationExceptionType.CommunicationError);
            }
            return reply;
        }

        private void CheckConnection(string name)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (" + name + ")", XFEInstrumentControllerExceptionType.LostCommunication);
        }
    }
}
