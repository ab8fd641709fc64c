// The simulated EO board of the XFe24P, standing in for the board's own calibration and acquisition procedures.
using System;
using System.Collections.Generic;
using Controller.XFe_24Sim;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace ControllerXFe_24PSim
{
    /// <summary>
    /// Simulated EO board of the XFe24P. Unlike the XFe24, the board runs its own procedures: the
    /// dark offset search (autozero), the LED search and the acquisition of the wells, whose
    /// results are then read back. In simulation a procedure is over as soon as it is started, and
    /// a well is lit and read when its reading is asked for.
    /// </summary>
    public class ControllerEOXFe_24PSim : ControllerEOXFe_24Sim
    {
        private readonly Dictionary<BoardAddress, string> _analyte = new Dictionary<BoardAddress, string>();
        private readonly Dictionary<BoardAddress, long> _target = new Dictionary<BoardAddress, long>();
        private readonly Dictionary<BoardAddress, int> _allowedDeviation = new Dictionary<BoardAddress, int>();
        private readonly Dictionary<BoardAddress, byte[]> _autozeroStatus = new Dictionary<BoardAddress, byte[]>();
        private readonly Dictionary<BoardAddress, byte[][]> _ledRowResults = new Dictionary<BoardAddress, byte[][]>();

        public ControllerEOXFe_24PSim(IControllerMonitoring InstrMon, IConfigurationService configurationService)
            : base(InstrMon, configurationService)
        {
        }

        /// <summary>
        /// The analyte whose wells the next procedure works on.
        /// </summary>
        public void SetAnalyteToCapture(BoardAddress Board, string Analyte)
        {
            _analyte[Board] = Analyte;
        }

        /// <summary>
        /// Parameters of the next procedure. Target is the emission (or dark emission) to reach;
        /// the third parameter after it is the deviation from the target a LED search accepts. The
        /// others tune the board's search and stay with the board.
        /// </summary>
        public void SetCalibrationParameters(BoardAddress Board, long Target, int Parameter1, int Parameter2, int AllowedDeviation, int Parameter4,
            long Parameter5, long Parameter6, long Parameter7, long Parameter8)
        {
            _target[Board] = Target;
            _allowedDeviation[Board] = AllowedDeviation;
        }

        /// <summary>
        /// Dark offset search: a channel passes when its dark emission is within 1% of the target.
        /// </summary>
        public void StartAutozero(BoardAddress Board)
        {
            long target = _target[Board];
            byte[] status = new byte[2];
            for (int channel = 0; channel < 12; channel++)
            {
                if (Math.Abs(GetHighGainDark_ADC(Board, channel) - target) * 100 <= target)
                    SetChannelFlag(status, channel);
            }
            _autozeroStatus[Board] = status;
        }

        public byte[] GetAutozeroStatus(BoardAddress Board)
        {
            return _autozeroStatus[Board];
        }

        /// <summary>
        /// LED search: the board brings the emission of the analyte's wells to the target, then
        /// reads them; a well passes when its emission is within the allowed deviation. There is
        /// one result per LED row, a column of wells of the plate.
        /// </summary>
        public void StartFineAutoLED(BoardAddress Board)
        {
            string analyte = _analyte[Board];
            long target = _target[Board];
            AdjustHighGain(analyte, target);
            byte[][] results = new byte[NumColumnsPerAnalyte][];
            for (int row = 0; row < NumColumnsPerAnalyte; row++)
            {
                results[row] = new byte[2];
                for (int channel = 0; channel < NumChannelsPerAnalyte; channel++)
                {
                    IXfePoint2D well = MapAnalyteOnBoard(analyte, channel, row);
                    long emission = GetHighGain_ADC(Board, well.Row, well.Column) - GetHighGainDark_ADC(Board, well.Column);
                    if (Math.Abs(emission - target) <= _allowedDeviation[Board])
                        SetChannelFlag(results[row], well.Column);
                }
            }
            _ledRowResults[Board] = results;
        }

        public byte[] GetLEDRowResult(BoardAddress Board, int Row)
        {
            return _ledRowResults[Board][Row];
        }

        /// <summary>
        /// Nothing runs on a simulated board once a procedure has been started, so there is
        /// nothing to stop.
        /// </summary>
        public void CancelProcedure(BoardAddress Board)
        {
        }

        /// <summary>
        /// The simulated readings do not depend on the dwell time of a measurement.
        /// </summary>
        public void SetMeasureParametersEOBoard(BoardAddress Board, int DwellTime)
        {
        }

        /// <summary>
        /// The simulated board reads a well when its reading is asked for, so a row needs no
        /// acquisition ahead of the reading.
        /// </summary>
        public void AcquireRowSamples(BoardAddress Board, int Row)
        {
        }

        /// <summary>
        /// Reference (low gain) reading of one well, with its LED lit.
        /// </summary>
        public long GetLowGain_ADC(BoardAddress Board, int Row, int Column)
        {
            return ReadWell(Board, Row, Column, ADCType.LowGain);
        }

        /// <summary>
        /// Emission (high gain) reading of one well, with its LED lit.
        /// </summary>
        public long GetHighGain_ADC(BoardAddress Board, int Row, int Column)
        {
            return ReadWell(Board, Row, Column, ADCType.HighGain);
        }

        /// <summary>
        /// Dark readings of one column; the wells are only lit while they are read.
        /// </summary>
        public long GetLowGainDark_ADC(BoardAddress Board, int Column)
        {
            return GetReferencePINDiodeData(Board, Column);
        }

        public long GetHighGainDark_ADC(BoardAddress Board, int Column)
        {
            return GetHighGainPINDiodeData(Board, Column);
        }

        public long GetLED_DAC(BoardAddress Board, int Row, int Column)
        {
            return GetLEDValue(Board, Row, Column);
        }

        private long ReadWell(BoardAddress Board, int Row, int Column, ADCType type)
        {
            SetLEDStatus(Board, Row, Column, true);
            long reading = type == ADCType.LowGain ? GetReferencePINDiodeData(Board, Column) : GetHighGainPINDiodeData(Board, Column);
            SetLEDStatus(Board, Row, Column, false);
            return reading;
        }

        /// <summary>
        /// Pass flags as the XFe24P reads them: channels 0 to 3 are bits 3 down to 0 of byte 1,
        /// channels 4 to 11 bits 7 down to 0 of byte 0.
        /// </summary>
        private static void SetChannelFlag(byte[] flags, int channel)
        {
            if (channel <= 3)
                flags[1] |= (byte)(1 << (3 - channel));
            else
                flags[0] |= (byte)(1 << (11 - channel));
        }
    }
}
