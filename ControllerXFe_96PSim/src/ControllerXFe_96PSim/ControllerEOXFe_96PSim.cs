// The simulated EO boards of the XFe96P, standing in for the boards' own calibration and acquisition procedures.
using System;
using System.Collections.Generic;
using Controller.XFe_96Sim;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;

namespace ControllerXFe_96PSim
{
    /// <summary>
    /// Simulated EO boards of the XFe96P. Unlike the XFe96, the board runs its own procedures: the
    /// dark offset search (autozero), the LED search (coarse and fine) and the acquisition of one
    /// row at a time, whose results are then read back. In simulation a procedure is over as soon
    /// as it is started.
    /// </summary>
    public class ControllerEOXFe_96PSim : ControllerEOXFe_96Sim
    {
        private readonly Dictionary<BoardAddress, long> _target = new Dictionary<BoardAddress, long>();
        private readonly Dictionary<BoardAddress, int> _allowedDeviation = new Dictionary<BoardAddress, int>();
        private readonly Dictionary<BoardAddress, byte[]> _autozeroStatus = new Dictionary<BoardAddress, byte[]>();
        private readonly Dictionary<BoardAddress, byte[][]> _ledRowResults = new Dictionary<BoardAddress, byte[][]>();
        private readonly Dictionary<BoardAddress, long[,]> _lowGain = new Dictionary<BoardAddress, long[,]>();
        private readonly Dictionary<BoardAddress, long[,]> _highGain = new Dictionary<BoardAddress, long[,]>();

        public ControllerEOXFe_96PSim(IControllerMonitoring InstrMon, IConfigurationService configurationService)
            : base(InstrMon, configurationService)
        {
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
            byte[] status = new byte[3];
            for (int channel = 0; channel < 12; channel++)
            {
                long dark = GetHighGainPINDiodeData(Board, channel);
                if (Math.Abs(dark - target) * 100 <= target)
                    status[channel / 8] |= (byte)(1 << (channel % 8));
            }
            _autozeroStatus[Board] = status;
        }

        public byte[] GetAutozeroStatus(BoardAddress Board)
        {
            return _autozeroStatus[Board];
        }

        public void StartAutoLED(BoardAddress Board)
        {
            SearchLED(Board);
        }

        public void StartFineAutoLED(BoardAddress Board)
        {
            SearchLED(Board);
        }

        /// <summary>
        /// LED search: the board brings the emission of its sensors to the target, then measures
        /// every row; a sensor passes when its emission is within the allowed deviation.
        /// </summary>
        private void SearchLED(BoardAddress Board)
        {
            long target = _target[Board];
            foreach (string analyte in GetAvailableAnalytes())
            {
                if (MapBoard(analyte) == Board)
                    AdjustHighGain(analyte, target);
            }
            byte[][] results = new byte[8][];
            for (int row = 0; row < 8; row++)
            {
                AcquireRowSamples(Board, row);
                results[row] = new byte[2];
                for (int column = 0; column < 12; column++)
                {
                    long emission = _highGain[Board][row, column] - GetHighGainDark_ADC(Board, column);
                    if (Math.Abs(emission - target) <= _allowedDeviation[Board])
                        results[row][column / 8] |= (byte)(1 << (column % 8));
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
        /// Lights one row of the board, keeps its reference (low gain) and emission (high gain)
        /// readings, and switches the row off again.
        /// </summary>
        public void AcquireRowSamples(BoardAddress Board, int Row)
        {
            if (!_lowGain.ContainsKey(Board))
            {
                _lowGain[Board] = new long[8, 12];
                _highGain[Board] = new long[8, 12];
            }
            long[] buffer = new long[12];
            SetRowLEDStatus(Board, Row, true);
            DoArgusADC(Board, ADCType.Reference);
            GetADC(Board, buffer);
            for (int column = 0; column < 12; column++)
                _lowGain[Board][Row, column] = buffer[column];
            DoArgusADC(Board, ADCType.HighGain);
            GetADC(Board, buffer);
            for (int column = 0; column < 12; column++)
                _highGain[Board][Row, column] = buffer[column];
            SetRowLEDStatus(Board, Row, false);
        }

        public long GetLowGain_ADC(BoardAddress Board, int Row, int Column)
        {
            return _lowGain[Board][Row, Column];
        }

        public long GetHighGain_ADC(BoardAddress Board, int Row, int Column)
        {
            return _highGain[Board][Row, Column];
        }

        /// <summary>
        /// Dark readings of one column, with every LED of the board off.
        /// </summary>
        public long GetLowGainDark_ADC(BoardAddress Board, int Column)
        {
            SetRowLEDStatus(Board, 0, false);
            return GetReferencePINDiodeData(Board, Column);
        }

        public long GetHighGainDark_ADC(BoardAddress Board, int Column)
        {
            SetRowLEDStatus(Board, 0, false);
            return GetHighGainPINDiodeData(Board, Column);
        }

        public long GetLED_DAC(BoardAddress Board, int Row, int Column)
        {
            return GetLEDValue(Board, Row, Column);
        }
    }
}
