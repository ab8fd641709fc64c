/*
 * Keeps the injection settings (duration, timeout, pressure) in step between the working
 * properties inherited from the base controller and copies stored on the instrument board, over
 * the link held by ControllerMonitoring. Duration and timeout each use a four-byte request and
 * reply exchange with the _EOHC12_ board. Pressure is passed as a float through the link's own
 * store and fetch calls. The bulk and by-name methods wrap these EEPROM properties; they catch any
 * exception those raise, publish it as an error and return a default, so their callers never see
 * the exception.
 */
using System;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Instrument.Controller.Enums;

using MIRONO.Client.Domain;
using Xfe.Instrument.Controller.Exceptions;
using Controller.XFe_24;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using ElvaVio.Util;

namespace ControllerXFe_24P
{
    /// <summary>
    /// Adds the board-stored settings to the base injection controller; every read of an EEPROM
    /// property is a live exchange with the instrument, so reading one twice sends two requests.
    /// </summary>
    public class ControllerInjectionXFe_24P : ControllerInjectionXFe_24
    {
        /// <summary>
        /// Controller Constructor
        /// </summary>
        /// <param name="InstrMon">Controller monitoring</param>
        /// <param name="configurationService">Configuration service</param>
        public ControllerInjectionXFe_24P(IControllerMonitoring InstrMon,
            IConfigurationService configurationService)
            : base(InstrMon, configurationService)
        {
            ;
        }

        /// <summary>
        /// Test if EEProm parameters are empty
        /// </summary>
        /// <returns>True if the injection duration is 0</returns>
        public override bool IsEEPROMEmpty()
        {
            try
            {
                // A zero duration read from the board is taken to mean nothing has been stored;
                // timeout and pressure are not checked at all.
                if (InjectionDurationEEPROM == 0)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                // A lost connection or a failed exchange ends up here, so the method reports false
                // (not empty) rather than passing the exception on.
                ControllerMonitoring.XFECommunication.PublishError("ControllerInjectionXFe_24P (IsEEPROMEmpty) Exception {0} ", e.Message);
            }

            return false;
        }

        /// <summary>
        /// Copies the board values into the working settings in the order duration, timeout,
        /// pressure; if one read throws, the earlier ones have already been copied, the later ones
        /// keep their old values and the error is only published.
        /// </summary>
        public override void ReadAllSettingsFromEEPROM()
        {
            try
            {
                InjectionDuration = InjectionDurationEEPROM;
                InjectionTimeout = InjectionTimeoutEEPROM;
                InjectionPressure = InjectionPressureEEPROM;
            }
            catch (Exception e)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerInjectionXFe_24P (ReadAllSettingsFromEEPROM) Exception {0} ", e.Message);
            }
        }

        /// <summary>
        /// Writes in the same order as the read above; a failure part way leaves the earlier board
        /// values updated and the later ones unchanged, and the error is only published.
        /// </summary>
        public override void SaveAllSettingsToEEPROM()
        {
            try
            {
                InjectionDurationEEPROM = InjectionDuration;
                InjectionTimeoutEEPROM = InjectionTimeout;
                InjectionPressureEEPROM = InjectionPressure;
            }
            catch (Exception e)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerInjectionXFe_24P (SaveAllSettingsToEEPROM) Exception {0} ", e.Message);
            }
        }

        /// <summary>
        /// Name is matched exactly and case-sensitively against the three cases; any other name, or
        /// an exception during the read, falls through to the final return.
        /// </summary>
        public override object ReadSettingFromEEPROM(string Name)
        {
            try
            {
                switch (Name)
                {
                    case "InjectionDuration":
                        return InjectionDurationEEPROM;

                    case "InjectionTimeout":
                        return InjectionTimeoutEEPROM;

                    case "InjectionPressure":
                        return InjectionPressureEEPROM;
                }
            }
            catch (Exception e)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerInjectionXFe_24P (ReadSettingFromEEPROM) Exception {0} ", e.Message);
            }

            // Reached for an unknown name or after a published exception; the result is 0 boxed as
            // an int whichever setting was asked for.
            return 0;
        }

        /// <summary>
        /// Value must be boxed as exactly int for duration and timeout and double for pressure;
        /// unboxing any other type, such as a boxed long 5, throws InvalidCastException, which is
        /// caught and published, so nothing is written. Unknown names are ignored.
        /// </summary>
        public override void SaveSettingToEEPROM(string Name, object Value)
        {
            try
            {
                switch (Name)
                {
                    case "InjectionDuration":
                        InjectionDurationEEPROM = (int)Value;
                        break;

                    case "InjectionTimeout":
                        InjectionTimeoutEEPROM = (int)Value;
                        break;

                    case "InjectionPressure":
                        InjectionPressureEEPROM = (double)Value;
                        break;
                }
            }
            catch (Exception e)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerInjectionXFe_24P (SaveSettingToEEPROM) Exception {0} ", e.Message);
            }
        }

        /// <summary>
        /// EEPROM Injection Duration
        /// </summary>
        public int InjectionDurationEEPROM
        {
            // Checks the connection first, so a disconnected link raises LostCommunication rather
            // than a transaction error, then sends a read request to _EOHC12_ and builds the value
            // from bytes 3 and 2 of the reply.
            get
            {
                // Test for problem before getting
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetInjectionDurationEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetInjectionDurationEEPROM)", XFEInstrumentControllerExceptionType.LostCommunication);
                }

                byte[] TxBuffer = new byte[4];
                byte[] RxBuffer = new byte[4];
                TxBuffer[0] = 0xA3;
                TxBuffer[1] = 0x71;
                TxBuffer[2] = 0x00;
                TxBuffer[3] = 0x00;
                try
                {
                    // RxBuffer is filled by this call and read on the next line; the final true is
                    // passed straight through to SendAndGet.
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress._EOHC12_, TxBuffer, RxBuffer, true);

                    return (int)BitHelper.MakeLong(RxBuffer[3], RxBuffer[2]);
                }
                catch
                {
                    // Any failure in the exchange or the conversion, whatever its type, is
                    // replaced by a MessageTransactionError; the original exception is not kept.
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetInjectionDurationEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get InjectionDurationEEPROM)", XFEApplicationExceptionType.MessageTransactionError);
                }
            }

            // Uses a different second byte from the getter and carries the value in bytes 2 and 3;
            // the reply buffer is filled but never examined.
            set
            {
                // Test for problem before setting
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetInjectionDurationEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetInjectionDurationEEPROM)", XFEInstrumentControllerExceptionType.LostCommunication);
                }

                byte[] TxBuffer = new byte[4];
                byte[] RxBuffer = new byte[4];
                TxBuffer[0] = 0xA3;
                TxBuffer[1] = 0x70;

                Int32 nvalue = value;


                // The int is narrowed to Int16 before it is split, so only its low 16 bits are
                // sent: 1500 goes through unchanged, while 70000 wraps to 4464.
                TxBuffer[2] = BitHelper.HiByte((Int16)nvalue);
                TxBuffer[3] = BitHelper.LoByte((Int16)nvalue);

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress._EOHC12_, TxBuffer, RxBuffer, true);
                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetInjectionDurationEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set InjectionDurationEEPROM)", XFEApplicationExceptionType.MessageTransactionError);
                }
            }
        }

        /// <summary>
        /// EEPROM Injection Timeout
        /// </summary>
        public int InjectionTimeoutEEPROM
        {
            // Same exchange as the duration getter, differing only in the second request byte and
            // the property named in the errors.
            get
            {
                // Test for problem before getting
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetInjectionTimeoutEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetInjectionTimeoutEEPROM)", XFEInstrumentControllerExceptionType.LostCommunication);
                }

                byte[] TxBuffer = new byte[4];
                byte[] RxBuffer = new byte[4];
                TxBuffer[0] = 0xA3;
                TxBuffer[1] = 0x75;
                TxBuffer[2] = 0x00;
                TxBuffer[3] = 0x00;
                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress._EOHC12_, TxBuffer, RxBuffer, true);

                    return (int)BitHelper.MakeLong(RxBuffer[3], RxBuffer[2]);
                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetInjectionTimeoutEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get InjectionTimeoutEEPROM)", XFEApplicationExceptionType.MessageTransactionError);
                }
            }

            // Same frame layout and 16-bit narrowing as the duration setter, with its own second
            // byte.
            set
            {
                // Test for problem before setting
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetInjectionTimeoutEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetInjectionTimeoutEEPROM)", XFEInstrumentControllerExceptionType.LostCommunication);
                }

                byte[] TxBuffer = new byte[4];
                byte[] RxBuffer = new byte[4];
                TxBuffer[0] = 0xA3;
                TxBuffer[1] = 0x74;

                Int32 nvalue = value;


                TxBuffer[2] = BitHelper.HiByte((Int16)nvalue);
                TxBuffer[3] = BitHelper.LoByte((Int16)nvalue);

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress._EOHC12_, TxBuffer, RxBuffer, true);
                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetInjectionTimeoutEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set InjectionTimeoutEEPROM)", XFEApplicationExceptionType.MessageTransactionError);
                }
            }
        }

        /// <summary>
        /// EEPROM Injection pressure
        /// </summary>
        public double InjectionPressureEEPROM
        {
            get
            {
                // Pressure is not built into a TxBuffer; the link's fetch call does the transfer
                // for the index given, and this getter makes no Connected check of its own.
                return ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(0x2f);
            }

            set
            {
                // The double is narrowed to float before it is stored, so digits beyond single
                // precision (about seven significant) are lost and reading back may not return
                // exactly what was written.
                ControllerMonitoring.XFECommunication.StoreInboundIEEE754Float(0x2f, (float)value);
            }
        }
    }
}
