/*
 * Exposes motor and timing settings stored in the main board's EEPROM as properties. Each property
 * checks the link, makes one four-byte exchange through
 * ControllerMonitoring.XFECommunication.SendAndGet, and either decodes reply bytes or fills
 * request payload bytes. Methods keyed by axis/position or by setting name route reads and writes
 * to the matching property. Initialize chooses the direction of the sync: when the stored Z main
 * position is nonzero and the FE24ZeroEEPROMMotorSettings flag is off, ReadAllSettingsFromEEPROM
 * copies stored values into the in-memory motor model; otherwise SaveAllSettingsToEEPROM writes
 * the in-memory values to the board. Z positions are stored as one main position plus per-position
 * offsets, which are added together when loading.
 */
using System;
using System.Globalization;
using System.Text;
using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;
using Controller.XFe_24;
using ElvaVio.Util;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using CommonServiceLocator;

namespace ControllerXFe_24P
{
    /// <summary>
    /// Adds main-board EEPROM access to the inherited ControllerMotorXFe_24 behaviour. The
    /// in-memory positions, offsets, DAC counts and agitation values used below are not declared
    /// here; this class only copies them to or from the board.
    /// </summary>
    public class ControllerMotorXFe_24P : ControllerMotorXFe_24
    {
        #region Constructor
        /// <summary>
        /// Both dependencies go straight to the base, which supplies the ControllerMonitoring and
        /// ConfigurationService members this class relies on. No extra state is set up here, so
        /// every property below talks to the board on each access.
        /// </summary>
        public ControllerMotorXFe_24P(IControllerMonitoring InstrMon,
                               IConfigurationService configurationService)
            : base(InstrMon, configurationService)
        {
        }
        #endregion

        #region Property Communication

        /// <summary>
        /// GetXMeasurePosEEPROM / SetXMeasurePosEEPROM
        /// </summary>
        public Int64 XMeasurePosEEPROM
        {
            #region Get
            // Every getter in this file follows the same sequence: check the link, send one
            // request to the main board, then decode selected reply bytes. Nothing is cached, so
            // each read of this property costs a full round trip.
            get
            {
                // The link is checked before any buffer is built or sent. A dropped link therefore
                // fails fast with XFEInstrumentControllerException of type Comm, which callers can
                // tell apart from a failed exchange by the exception type.
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    // The error is published before the throw, so monitoring records it even when
                    // a caller swallows the exception.
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetXMeasurePosEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetXMeasurePosEEPROM)",
                                                                XFEInstrumentControllerExceptionType.Comm);
                }

                // A read request carries fixed command bytes for this one setting and leaves the
                // trailing payload bytes zero. The board's answer lands in the separate four-byte
                // receive buffer.
                byte[] sendBuffer = new byte[4] { 0xa3, 0x57, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];

                try
                {
                    // Any exception from the exchange itself, or from decoding the reply on the
                    // next line, is caught by the bare catch below.
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);

                    // The result is built from reply bytes 3 and 2 only and widened to Int64.
                    // Bytes 0 and 1 of the reply play no part in the value.
                    return ElvaVio.Util.BitHelper.MakeLong(receiveBuffer[3],
                                               receiveBuffer[2]);

                }
                catch
                {
                    // The bare catch replaces whatever was thrown with XFEApplicationException of
                    // type ControllerCommunicationProblem. The original exception is not passed
                    // on, so its details reach neither the caller nor the published message.
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetXMeasurePosEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get XMeasurePosEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }

            }
            #endregion

            #region Set

            // Setters share the getter's link check and error wrapping. They differ in the command
            // byte they send and in placing the value in payload bytes 2 and 3.
            set
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetXMeasurePosEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetXMeasurePosEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                // Payload bytes 2 and 3 start at zero and are overwritten below. SendAndGet fills
                // the reply buffer, but no setter in this file examines it.
                byte[] sendBuffer = new byte[4] { 0xa3, 0x56, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];
                Int64 val = value;

                // In the default unchecked context the Int16 cast keeps only the low 16 bits. For
                // example, 70000 becomes 70000 − 65536 = 4464, and 40000 becomes −25536, so
                // out-of-range values are sent altered without any error.
                sendBuffer[2] = ElvaVio.Util.BitHelper.HiByte((Int16)val);
                // Byte 2 receives the HiByte part and byte 3 the LoByte part of the truncated
                // value. These are the same two positions the getter hands to MakeLong.
                sendBuffer[3] = ElvaVio.Util.BitHelper.LoByte((Int16)val);

                try
                {
                    // Success only means SendAndGet did not throw; the setter returns nothing and
                    // reads no confirmation from the reply.
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    // The published text names the Set direction, so logs show whether a read or a
                    // write of this setting failed.
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetXMeasurePosEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set XMeasurePosEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

        }

        /// <summary>
        /// GetXLoadPosEEPROM / SetXLoadPosEEPROM
        /// </summary>
        public Int64 XLoadPosEEPROM
        {
            #region Get
            // This getter works like XMeasurePosEEPROM with its own command byte.
            // ReadAllSettingsFromEEPROM uses a nonzero result in place of InstrumentType.XLoad.
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetXLoadPosEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetXLoadPosEEPROM)",
                                                                XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x59, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);

                    // The value is decoded from the same two reply bytes as the other X positions,
                    // so its range is whatever MakeLong yields for two bytes.
                    return ElvaVio.Util.BitHelper.MakeLong(receiveBuffer[3],
                                               receiveBuffer[2]);

                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetXLoadPosEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get XLoadPosEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }

            }
            #endregion

            #region Set

            // This setter is reached from SavePositionToEEPROM(X, Load) and from
            // SaveSettingToEEPROM under the name XLoad. Both routes pass an Int64 that is
            // truncated to 16 bits below.
            set
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetXLoadPosEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetXLoadPosEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x58, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];
                Int64 val = value;

                sendBuffer[2] = ElvaVio.Util.BitHelper.HiByte((Int16)val);
                sendBuffer[3] = ElvaVio.Util.BitHelper.LoByte((Int16)val);
                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetXLoadPosEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set XLoadPosEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

        }

        /// <summary>
        /// GetXBarcodePosEEPROM / SetXBarcodePosEEPROM
        /// </summary>
        public Int64 XBarcodePosEEPROM
        {
            #region Get
            // ReadAllSettingsFromEEPROM treats a zero reply as no stored value and falls back to
            // InstrumentType.XBarcode. A real stored barcode position of 0 therefore cannot be
            // kept across a load.
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetXBarcodePosEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetXBarcodePosEEPROM)",
                                                                XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x5b, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);

                    return ElvaVio.Util.BitHelper.MakeLong(receiveBuffer[3],
                                               receiveBuffer[2]);

                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetXBarcodePosEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get XBarcodePosEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }

            }
            #endregion

            #region Set

            // This setter is written during SaveAllSettingsToEEPROM through
            // SavePositionToEEPROM(X, Barcode), and directly by name XBarcode.
            set
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetXBarcodePosEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetXBarcodePosEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x5a, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];
                Int64 val = value;

                sendBuffer[2] = ElvaVio.Util.BitHelper.HiByte((Int16)val);
                sendBuffer[3] = ElvaVio.Util.BitHelper.LoByte((Int16)val);

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetXBarcodePosEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set XBarcodePosEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

        }

        /// <summary>
        /// GetZStripPosOffsetEEPROM / SetZStripPosOffsetEEPROM
        /// </summary>
        public Int64 ZStripPosOffsetEEPROM
        {
            #region Get
            // ReadAllSettingsFromEEPROM adds this stored strip offset to the Z main position to
            // form the in-memory Z strip position.
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetZStripPosOffsetEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetZStripPosOffsetEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x77, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);

                    // The Z offsets read with a two-byte command use MakeWord here, where the X
                    // positions use MakeLong. The result converts implicitly to the Int64 return
                    // type.
                    return ElvaVio.Util.BitHelper.MakeWord(receiveBuffer[3], receiveBuffer[2]);

                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetZStripPosOffsetEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get ZStripPosOffsetEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }

            }
            #endregion

            #region Set

            // Only the low 16 bits of the offset survive the cast below. An offset of −1, for
            // example, is sent as the bit pattern of Int16 −1.
            set
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetZStripPosOffsetEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetZStripPosOffsetEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x76, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];
                Int64 val = value;

                sendBuffer[2] = ElvaVio.Util.BitHelper.HiByte((Int16)val);
                sendBuffer[3] = ElvaVio.Util.BitHelper.LoByte((Int16)val);

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetZStripPosOffsetEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set ZStripPosOffsetEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

        }

        /// <summary>
        /// GetZMeasurePosOffsetEEPROM / SetZMeasurePosOffsetEEPROM
        /// </summary>
        public Int64 ZMeasurePosOffsetEEPROM
        {
            #region Get
            // The stored measure offset, added to ZMainPosEEPROM, gives the in-memory Z measure
            // position.
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetZMeasurePosOffsetEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetZMeasurePosOffsetEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x61, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);

                    // The value is decoded from reply bytes 3 and 2, in the same way as the other
                    // two-byte Z offsets.
                    return ElvaVio.Util.BitHelper.MakeWord(receiveBuffer[3], receiveBuffer[2]);

                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetZMeasurePosOffsetEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get ZMeasurePosOffsetEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

            #region Set

            // This setter is reached from SaveOffsetToEEPROM(Z, Measure) and by name
            // ZMeasureOffset. It is subject to the same 16-bit truncation as the other two-byte
            // setters.
            set
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetZMeasurePosOffsetEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetZMeasurePosOffsetEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x60, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];
                Int64 val = value;

                sendBuffer[2] = ElvaVio.Util.BitHelper.HiByte((Int16)val);
                sendBuffer[3] = ElvaVio.Util.BitHelper.LoByte((Int16)val);

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetZMeasurePosOffsetEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set ZMeasurePosOffsetEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

        }

        /// <summary>
        /// GetZLoadPosOffsetEEPROM / SetZLoadPosOffsetEEPROM
        /// </summary>
        public Int64 ZLoadPosOffsetEEPROM
        {
            #region Get
            // Unlike the other Z offsets, the load offset is a three-byte value with a single-byte
            // read command.
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetZLoadPosOffsetEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetZLoadPosOffsetEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                // The command occupies byte 0 alone, which leaves bytes 1 to 3 free for a wider
                // reply payload.
                byte[] sendBuffer = new byte[4] { 0xb3, 0x00, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);

                    // This is the only decode in the file that uses MakeSignedLong. It combines
                    // reply bytes 3, 2 and 1, whereas the two-byte Z offsets go through MakeWord.
                    return ElvaVio.Util.BitHelper.MakeSignedLong(receiveBuffer[3],
                                              receiveBuffer[2],
                                              receiveBuffer[1]);

                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetZLoadPosOffsetEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get ZLoadPosOffsetEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

            #region Set

            // This setter writes the load offset across bytes 1 to 3 without the Int16 cast used
            // by the two-byte setters. Values wider than 16 bits therefore reach the board, up to
            // what three bytes hold.
            set
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetZLoadPosOffsetEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetZLoadPosOffsetEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xb2, 0x00, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];
                Int64 val = value;

                // HiByte2, HiByte and LoByte fill bytes 1, 2 and 3 directly from the Int64, in the
                // byte positions the getter decodes. Anything above those three bytes is not sent.
                sendBuffer[1] = ElvaVio.Util.BitHelper.HiByte2(val);
                sendBuffer[2] = ElvaVio.Util.BitHelper.HiByte(val);
                sendBuffer[3] = ElvaVio.Util.BitHelper.LoByte(val);

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetZLoadPosOffsetEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set ZLoadPosOffsetEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

        }

        /// <summary>
        /// GetZWaitPosOffsetEEPROM / SetZWaitPosOffsetEEPROM
        /// </summary>
        public Int64 ZWaitPosOffsetEEPROM
        {
            #region Get
            // The stored wait offset is added to the Z main position when loading. If the read
            // fails inside ReadOffsetFromEEPROM, the wait position ends up equal to Z main.
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetZWaitPosOffsetEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetZWaitPosOffsetEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x65, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);

                    // The wait offset is decoded from two reply bytes, so its range matches the 16
                    // bits the setter can send.
                    return ElvaVio.Util.BitHelper.MakeWord(receiveBuffer[3], receiveBuffer[2]);

                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetZWaitPosOffsetEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get ZWaitPosOffsetEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

            #region Set

            // This setter is reached from SaveOffsetToEEPROM(Z, Wait) and by name ZWaitOffset.
            set
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetZWaitPosOffsetEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetZWaitPosOffsetEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x64, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];
                Int64 val = value;

                sendBuffer[2] = ElvaVio.Util.BitHelper.HiByte((Int16)val);
                sendBuffer[3] = ElvaVio.Util.BitHelper.LoByte((Int16)val);

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetZWaitPosOffsetEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set ZWaitPosOffsetEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

        }

        /// <summary>
        /// GetZInjectPosOffsetEEPROM / SetZInjectPosOffsetEEPROM
        /// </summary>
        public Int64 ZInjectPosOffsetEEPROM
        {
            #region Get
            // The stored inject offset becomes the in-memory Z inject position once it is added to
            // Z main.
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetZInjectPosOffsetEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetZInjectPosOffsetEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x67, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);

                    // The inject offset is decoded from two reply bytes, like the other MakeWord
                    // offsets.
                    return ElvaVio.Util.BitHelper.MakeWord(receiveBuffer[3], receiveBuffer[2]);

                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetZInjectPosOffsetEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get ZInjectPosOffsetEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

            #region Set

            // The inject offset is written as two bytes, so an Int64 offset outside the Int16
            // range is stored altered.
            set
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetZInjectPosOffsetEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetZInjectPosOffsetEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x66, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];
                Int64 val = value;

                sendBuffer[2] = ElvaVio.Util.BitHelper.HiByte((Int16)val);
                sendBuffer[3] = ElvaVio.Util.BitHelper.LoByte((Int16)val);

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetZInjectPosOffsetEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set ZInjectPosOffsetEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

        }

        /// <summary>
        /// GetZBottomMixOffsetEEPROM / SetZBottomMixOffsetEEPROM
        /// </summary>
        public Int64 ZBottomMixOffsetEEPROM
        {
            #region Get
            // The bottom-mix offset is added to Z main when loading, giving the in-memory Z
            // bottom-mix position.
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetZBottomMixOffsetEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetZBottomMixOffsetEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x69, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);

                    return ElvaVio.Util.BitHelper.MakeWord(receiveBuffer[3], receiveBuffer[2]);

                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetZBottomMixOffsetEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get ZBottomMixOffsetEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }

            }
            #endregion

            #region Set

            // This setter is reached from SaveOffsetToEEPROM(Z, BottomMix) and by name
            // ZBottomMixOffset.
            set
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetZBottomMixOffsetEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetZBottomMixOffsetEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x68, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];
                Int64 val = value;

                sendBuffer[2] = ElvaVio.Util.BitHelper.HiByte((Int16)val);
                sendBuffer[3] = ElvaVio.Util.BitHelper.LoByte((Int16)val);

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetZBottomMixOffsetEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set ZBottomMixOffsetEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

        }

        /// <summary>
        /// GetZMainMixPosEEPROM / SetZMainMixPosEEPROM
        /// </summary>
        public Int64 ZMainPosEEPROM
        {
            #region Get
            // Every Z offset is added to this stored Z main position. Its value also drives
            // IsEEPROMEmpty: a zero here makes the whole EEPROM count as empty.
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetZMainMixPosEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetZMainMixPosEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                // Like the load offset, this read uses a single-byte command with a three-byte
                // reply.
                byte[] sendBuffer = new byte[4] { 0xb1, 0x00, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);

                    // The value is combined from reply bytes 3, 2 and 1 through the three-argument
                    // MakeLong, not through MakeSignedLong as the load offset is.
                    return ElvaVio.Util.BitHelper.MakeLong(receiveBuffer[3],
                                              receiveBuffer[2],
                                              receiveBuffer[1]);

                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetZMainMixPosEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get ZMainMixPosEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

            #region Set

            // This setter is written by SavePositionToEEPROM(Z, Main) during
            // SaveAllSettingsToEEPROM, and directly by name ZMain.
            set
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetZMainMixPosEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetZMainMixPosEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xb0, 0x00, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];
                Int64 val = value;

                // The full Int64 is split into three bytes without an Int16 cast. Higher bytes of
                // the value are not sent.
                sendBuffer[1] = ElvaVio.Util.BitHelper.HiByte2(val);
                sendBuffer[2] = ElvaVio.Util.BitHelper.HiByte(val);
                sendBuffer[3] = ElvaVio.Util.BitHelper.LoByte(val);

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetZMainMixPosEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set ZMainMixPosEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

        }

        /// <summary>
        /// GetMaximumDoorOpenTimeEEPROM / SetMaximumDoorOpenTimeEEPROM
        /// </summary>
        public int MaximumDoorOpenTimeEEPROM
        {
            #region Get
            // This property is typed int, not Int64. ReadSettingFromEEPROM therefore returns it
            // boxed as int, and SaveSettingToEEPROM expects a boxed int for it.
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetMaximumDoorOpenTimeEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetMaximumDoorOpenTimeEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x73, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);

                    // The two-byte MakeLong result is narrowed to int to match the property type.
                    return (int)ElvaVio.Util.BitHelper.MakeLong(receiveBuffer[3],
                                               receiveBuffer[2]);

                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetMaximumDoorOpenTimeEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get MaximumDoorOpenTimeEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }

            }
            #endregion

            #region Set

            // The setter narrows the value to Int16 before splitting it. A door time above 32767
            // is stored with its upper bits dropped; 40000, for example, is sent as −25536.
            set
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetMaximumDoorOpenTimeEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetMaximumDoorOpenTimeEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x72, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];
                int val = (int)value;

                sendBuffer[2] = ElvaVio.Util.BitHelper.HiByte((Int16)val);
                sendBuffer[3] = ElvaVio.Util.BitHelper.LoByte((Int16)val);

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetMaximumDoorOpenTimeEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set MaximumDoorOpenTimeEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

        }

        /// <summary>
        /// GetZStallCurrentEEPROM / SetZStallCurrentEEPROM
        /// </summary>
        public int ZStallCurrentEEPROM
        {
            #region Get
            // ReadAllSettingsFromEEPROM copies this reading into ZStallDACCount. It is also
            // available by name as ZStallCurrent.
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetZStallCurrentEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetZStallCurrentEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x6b, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);

                    // The two reply payload bytes are narrowed to int, the type of the in-memory
                    // DAC count it feeds.
                    return (int)ElvaVio.Util.BitHelper.MakeLong(receiveBuffer[3],
                                               receiveBuffer[2]);

                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetZStallCurrentEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get ZStallCurrentEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }

            }
            #endregion

            #region Set

            set
            {
            }
            #endregion

        }

        /// <summary>
        /// GetZOperationCurrentEEPROM / SetZOperationCurrentEEPROM
        /// </summary>
        public int ZOperationCurrentEEPROM
        {
            #region Get
            // ReadAllSettingsFromEEPROM copies this reading into ZOperationDACCount. It is also
            // available by name as ZOperationCurrent.
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetZOperationCurrentEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetZOperationCurrentEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x1d, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);

                    return (int)ElvaVio.Util.BitHelper.MakeLong(receiveBuffer[3],
                                               receiveBuffer[2]);

                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetZOperationCurrentEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get ZOperationCurrentEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }

            }
            #endregion

            #region Set

            set
            {
            }
            #endregion

        }

        /// <summary>
        /// GetMixDwellTimeEEPROM / SetMixDwellTimeEEPROM
        /// </summary>
        public Int64 MixDwellTimeEEPROM
        {
            #region Get
            // The stored agitation dwell time is copied into AgitationDwellTime during
            // ReadAllSettingsFromEEPROM.
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetMixDwellTimeEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetMixDwellTimeEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x25, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);

                    // The dwell time is decoded from reply bytes 3 and 2 only.
                    return ElvaVio.Util.BitHelper.MakeLong(receiveBuffer[3],
                                               receiveBuffer[2]);
                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetMixDwellTimeEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get MixDwellTimeEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

            #region Set

            // This setter is written from AgitationDwellTime in SaveAllSettingsToEEPROM. Only the
            // low 16 bits of the time reach the board.
            set
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetMixDwellTimeEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetMixDwellTimeEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x54, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];

                Int64 val = value;

                sendBuffer[2] = ElvaVio.Util.BitHelper.HiByte((Int16)val);
                sendBuffer[3] = ElvaVio.Util.BitHelper.LoByte((Int16)val);

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetMixDwellTimeEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set MixDwellTimeEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

        }

        /// <summary>
        /// GetMixStrokeLengthEEPROM / SetMixStrokeLengthEEPROM
        /// </summary>
        public Int64 MixStrokeLengthEEPROM
        {
            #region Get
            // The stored agitation stroke length is copied into AgitationStrokeLength when
            // loading.
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetMixStrokeLengthEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetMixStrokeLengthEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x24, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);

                    return ElvaVio.Util.BitHelper.MakeLong(receiveBuffer[3],
                                               receiveBuffer[2]);
                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetMixStrokeLengthEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get MixStrokeLengthEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

            #region Set

            // This setter is written from AgitationStrokeLength during saving, truncated to 16
            // bits like the other two-byte settings.
            set
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetMixStrokeLengthEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetMixStrokeLengthEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x53, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];

                Int64 val = value;

                sendBuffer[2] = ElvaVio.Util.BitHelper.HiByte((Int16)val);
                sendBuffer[3] = ElvaVio.Util.BitHelper.LoByte((Int16)val);

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetMixStrokeLengthEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set MixStrokeLengthEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

        }

        /// <summary>
        /// GetMixSpeedEEPROM / SetMixSpeedEEPROM
        /// </summary>
        public Int64 MixSpeedEEPROM
        {
            #region Get
            // The stored agitation speed is copied into AgitationSpeed when loading.
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetMixSpeedEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetMixSpeedEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x23, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);

                    return ElvaVio.Util.BitHelper.MakeLong(receiveBuffer[3],
                                               receiveBuffer[2]);
                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetMixSpeedEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get MixSpeedEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

            #region Set

            // This setter is written from AgitationSpeed during saving and is the last write in
            // SaveAllSettingsToEEPROM.
            set
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetMixSpeedEEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetMixSpeedEEPROM)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xa3, 0x52, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];

                Int64 val = value;

                sendBuffer[2] = ElvaVio.Util.BitHelper.HiByte((Int16)val);
                sendBuffer[3] = ElvaVio.Util.BitHelper.LoByte((Int16)val);

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetMixSpeedEEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set MixSpeedEEPROM)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion

        }

        #region Auto Align
        /// <summary>
        /// Extends the base status dump with the two encoder readings. The base output comes first,
        /// so the encoder lines follow it in the log.
        /// </summary>
        public override void WriteStatusToLog(string origin)
        {
            base.WriteStatusToLog(origin);
            // Each read is a live board exchange and is not caught here. A lost link makes this
            // method throw after the base call has already run and before either encoder line is
            // written.
            Int64 xenc = XEncoderPosition;
            Int64 yenc = ZEncoderPosition;

            TraceHelper.WriteInfo("WriteStatusToLog; X Encoder position " + xenc.ToString());
            TraceHelper.WriteInfo("WriteStatusToLog; Z Encoder position " + yenc.ToString());
        }

        #endregion

        #region GetSetExtra
        /// <summary>
        /// GetXEncoderPosition
        /// </summary>
        public Int64 XEncoderPosition
        {
            #region Get
            // This read-only property has no EEPROM counterpart and takes no part in the load or
            // save paths. It is reached through GetSpecialProperty and WriteStatusToLog.
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.Get XEncoderPosition; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (Get XEncoderPosition)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                // A single-byte command; the value comes back in reply bytes 3, 2 and 1.
                byte[] sendBuffer = new byte[4] { 0xb4, 0x00, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);

                    return ElvaVio.Util.BitHelper.MakeLong(receiveBuffer[3],
                                               receiveBuffer[2],
                                               receiveBuffer[1]);

                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.Get XEncoderPosition; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get XEncoderPosition)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion
        }

        /// <summary>
        /// GetZEncoderPosition
        /// </summary>
        public Int64 ZEncoderPosition
        {
            #region Get
            // This getter mirrors XEncoderPosition with its own command byte. It is also read-only
            // and also exposed through GetSpecialProperty.
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.Get ZEncoderPosition; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (Get ZEncoderPosition)",
                                                               XFEInstrumentControllerExceptionType.Comm);
                }

                byte[] sendBuffer = new byte[4] { 0xb5, 0x00, 0x00, 0x00 };
                byte[] receiveBuffer = new byte[4];

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.MainBoard, sendBuffer, receiveBuffer, true);

                    return ElvaVio.Util.BitHelper.MakeLong(receiveBuffer[3],
                                               receiveBuffer[2],
                                              receiveBuffer[1]);

                }
                catch
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.Get ZEncoderPosition; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get ZEncoderPosition)",
                                                            XFEApplicationExceptionType.ControllerCommunicationProblem);
                }
            }
            #endregion
        }

        #endregion

        /// <summary>
        /// Looks up the two encoder readings by name, ignoring case. The Axis argument is not
        /// consulted.
        /// </summary>
        public override object GetSpecialProperty(string PropertyName, MotorAxis Axis = MotorAxis.Undefined)
        {
            // ToLower uses the current culture. A null PropertyName throws NullReferenceException
            // before any name is compared.
            switch (PropertyName.ToLower())
            {
                case "xencoderposition":
                    // A match returns the reading boxed as Int64; a communication failure
                    // propagates to the caller from the getter.
                    return XEncoderPosition;

                case "zencoderposition":
                    return ZEncoderPosition;
            }
            // Unknown names return a boxed int 0, a different type from the Int64 returned on a
            // match. Callers that unbox to Int64 must first be sure the name is one of the two
            // handled here.
            return 0;
        }

        public override void SetSpecialProperty(string PropertyName, object Value, MotorAxis Axis = MotorAxis.Undefined)
        {
        }
        #endregion

        #region NewRegion

        /// <summary>
        /// Uses the stored Z main position as the marker for whether anything was saved: a stored
        /// zero means empty.
        /// </summary>
        public override bool IsEEPROMEmpty()
        {
            try
            {
                // ReadPositionFromEEPROM returns 0 when the read itself fails. A communication
                // error is therefore also reported as empty, which sends Initialize down the save
                // path instead of the load path.
                if (ReadPositionFromEEPROM(MotorAxis.Z, MotorPosition.Main) == 0)
                {
                    return true;
                }
                return false;
            }
            catch (Exception exc)
            {
                // Any other failure is published and reported as not empty.
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_24P (IsEEPROMEmpty) Exception {0} ", exc.Message);
                return false;
            }
        }
        /// <summary>
        /// Loads every stored setting into the in-memory motor model. Positions and offsets go
        /// through ReadPositionFromEEPROM and ReadOffsetFromEEPROM, which swallow failures and
        /// yield 0, so one failed position read does not stop the others.
        /// </summary>
        public override void ReadAllSettingsFromEEPROM()
        {
            try
            {
                // load X motor main and sub positions
                Int64 pos = ReadPositionFromEEPROM(MotorAxis.X, MotorPosition.Measure);
                // A stored 0 for an X position, including a failed read, falls back to the
                // InstrumentType default. A board answer of 0 for the measure position, for
                // example, gives InstrumentType.XMeasure.
                if (pos == 0)
                {
                    pos = InstrumentType.XMeasure;
                }
                SetMotorPositionValue(MotorAxis.X, MotorPosition.Measure, pos, true); // need to do this in order for future moves to use them

                pos = ReadPositionFromEEPROM(MotorAxis.X, MotorPosition.Load);
                if (pos == 0)
                {
                    pos = InstrumentType.XLoad;
                }
                SetMotorPositionValue(MotorAxis.X, MotorPosition.Load, pos, true); // need to do this in order for future moves to use them

                pos = ReadPositionFromEEPROM(MotorAxis.X, MotorPosition.Barcode);
                if (pos == 0)
                {
                    pos = InstrumentType.XBarcode;
                }
                SetMotorPositionValue(MotorAxis.X, MotorPosition.Barcode, pos, true); // need to do this in order for future moves to use them

                // load Z motor main position + offsets

                // Z Main
                pos = ReadPositionFromEEPROM(MotorAxis.Z, MotorPosition.Main);
                // Z main has no default fallback. A zero read sets the Z main position to 0, and
                // every Z position below then equals its own offset.
                SetMotorPositionValue(MotorAxis.Z, MotorPosition.Main, pos, true);

                // Z Load Offset
                Int64 offset = ReadOffsetFromEEPROM(MotorAxis.Z, MotorPosition.Load);
                // The offset is stored on its own and also folded into the absolute position, so
                // both views agree. With a Z main of 5000 and a load offset of −200, for example,
                // the Z load position becomes 4800.
                SetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.Load, offset, true);
                SetMotorPositionValue(MotorAxis.Z, MotorPosition.Load, pos + offset, true); // need to do this in order for future moves to use them

                // Z Wait Offset
                offset = ReadOffsetFromEEPROM(MotorAxis.Z, MotorPosition.Wait);
                // If the wait offset read fails, it yields 0 and the Z wait position is set to
                // exactly the Z main position.
                SetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.Wait, offset, true);
                SetMotorPositionValue(MotorAxis.Z, MotorPosition.Wait, pos + offset, true); // need to do this in order for future moves to use them

                // Z Bottom Mix
                offset = ReadOffsetFromEEPROM(MotorAxis.Z, MotorPosition.BottomMix);
                SetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.BottomMix, offset, true);
                SetMotorPositionValue(MotorAxis.Z, MotorPosition.BottomMix, pos + offset, true); // need to do this in order for future moves to use them

                // Z Measure
                offset = ReadOffsetFromEEPROM(MotorAxis.Z, MotorPosition.Measure);
                SetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.Measure, offset, true);
                SetMotorPositionValue(MotorAxis.Z, MotorPosition.Measure, pos + offset, true); // need to do this in order for future moves to use them

                // Z Strip
                offset = ReadOffsetFromEEPROM(MotorAxis.Z, MotorPosition.Strip);
                SetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.Strip, offset, true);
                SetMotorPositionValue(MotorAxis.Z, MotorPosition.Strip, pos + offset, true); // need to do this in order for future moves to use them

                // Z Inject
                offset = ReadOffsetFromEEPROM(MotorAxis.Z, MotorPosition.Inject);
                SetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.Inject, offset, true);
                SetMotorPositionValue(MotorAxis.Z, MotorPosition.Inject, pos + offset, true); // need to do this in order for future moves to use them

                // Misc
                int val = MaximumDoorOpenTimeEEPROM;
                MaximumDoorOpenTime = val;

                // The configuration service is fetched from the global ServiceLocator here, while
                // Initialize uses the inherited ConfigurationService.
                bool f_update = ServiceLocator.Current.GetInstance<IConfigurationService>().Get<bool>(ConfigurationSetting.FE24ResetMotorCurrent);
                if (f_update)
                {

                    ZStallCurrentEEPROM = ZStallDACCount;
                    ZOperationCurrentEEPROM = ZOperationDACCount;
                    // The flag is written back as the invariant-culture string for false right
                    // after use, so later calls see it off unless it is set again.
                    ServiceLocator.Current.GetInstance<IConfigurationService>().
                        Set(ConfigurationSetting.FE24ResetMotorCurrent, false.ToString(CultureInfo.InvariantCulture));
                }
                // The DAC counts are taken from the board whether or not the branch above ran.
                val = ZStallCurrentEEPROM;
                ZStallDACCount = val;

                val = ZOperationCurrentEEPROM;
                ZOperationDACCount = val;

                // Agitation settings are loaded in the order dwell time, stroke length, speed. A
                // failure at one leaves the later in-memory values unchanged.
                AgitationDwellTime = MixDwellTimeEEPROM;
                AgitationStrokeLength = MixStrokeLengthEEPROM;
                AgitationSpeed = MixSpeedEEPROM;

            }
            catch (Exception exc)
            {
                // All exceptions end here and the method returns normally. Callers cannot tell a
                // partial load from a full one.
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_96P (ReadAllSettingsFromEEPROM) Exception {0} ", exc.Message);
            }
        }
        /// <summary>
        /// Decides at start-up whether the board's EEPROM or the in-memory settings win.
        /// </summary>
        public override bool Initialize()
        {
            // When this flag is true, the board's values are ignored and overwritten with the
            // in-memory ones, even if the EEPROM holds data.
            bool f_zero_eeprom = ConfigurationService.Get<bool>(ConfigurationSetting.FE24ZeroEEPROMMotorSettings);

            // IsEEPROMEmpty is evaluated first and makes a board exchange even when the flag alone
            // would pick the save path.
            if (!IsEEPROMEmpty() && (!f_zero_eeprom))
            {
                TraceHelper.WriteInfo("Initialize; ************** EEPROM NOT EMPTY READALLSETTINGS FROM EEPROM  !!");
                ReadAllSettingsFromEEPROM();
            }
            else
            {
                TraceHelper.WriteInfo("Initialize; ************** EEPROM EMPTY SAVEALLSETTINGS FROM EEPROM !!");
                SaveAllSettingsToEEPROM();
            }

            // Returns false on both paths, so the result reflects neither which branch ran nor
            // whether it succeeded.
            return false;
        }

        /// <summary>
        /// Reverses ReadAllSettingsFromEEPROM. X positions are stored as absolute values; Z is
        /// stored as the main position plus each offset, not as absolute Z positions.
        /// </summary>
        public override void SaveAllSettingsToEEPROM()
        {
            try
            {
                // save X motor main and sub positions
                Int64 pos = GetMotorPositionValue(MotorAxis.X, MotorPosition.Measure);
                // SavePositionToEEPROM and SaveOffsetToEEPROM catch their own failures, so a
                // failed write here is published and the next write still runs.
                SavePositionToEEPROM(MotorAxis.X, MotorPosition.Measure, pos);

                pos = GetMotorPositionValue(MotorAxis.X, MotorPosition.Load);
                SavePositionToEEPROM(MotorAxis.X, MotorPosition.Load, pos);

                pos = GetMotorPositionValue(MotorAxis.X, MotorPosition.Barcode);
                SavePositionToEEPROM(MotorAxis.X, MotorPosition.Barcode, pos);


                // save Z motor main position + offsets

                // Z Main
                pos = GetMotorPositionValue(MotorAxis.Z, MotorPosition.Main);
                // Z main is saved through the position path because SaveOffsetToEEPROM has no case
                // for it.
                SavePositionToEEPROM(MotorAxis.Z, MotorPosition.Main, pos);

                // Z Load Offset
                Int64 offset = GetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.Load);
                // Only the offset is stored for each Z sub-position. On the next load, the
                // absolute position is rebuilt from Z main plus this offset.
                SaveOffsetToEEPROM(MotorAxis.Z, MotorPosition.Load, offset);

                // Z Wait Offset
                offset = GetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.Wait);
                SaveOffsetToEEPROM(MotorAxis.Z, MotorPosition.Wait, offset);

                // Z Bottom Mix
                offset = GetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.BottomMix);
                SaveOffsetToEEPROM(MotorAxis.Z, MotorPosition.BottomMix, offset);

                // Z Measure
                offset = GetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.Measure);
                SaveOffsetToEEPROM(MotorAxis.Z, MotorPosition.Measure, offset);

                // Z Strip
                offset = GetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.Strip);
                SaveOffsetToEEPROM(MotorAxis.Z, MotorPosition.Strip, offset);

                // Z Inject
                offset = GetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.Inject);
                SaveOffsetToEEPROM(MotorAxis.Z, MotorPosition.Inject, offset);

                // Misc
                MaximumDoorOpenTimeEEPROM = MaximumDoorOpenTime;
                ZStallDACCount = ZStallCurrentEEPROM;
                ZOperationDACCount = ZOperationCurrentEEPROM;
                MixDwellTimeEEPROM = AgitationDwellTime;
                MixStrokeLengthEEPROM = AgitationStrokeLength;
                MixSpeedEEPROM = AgitationSpeed;
            }
            catch (Exception exc)
            {
                // Failures are published and not rethrown, so Initialize continues regardless.
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_24P (SaveAllSettingsToEEPROM) Exception {0} ", exc.Message);
            }
        }

        /// <summary>
        /// Reads a setting addressed by string. Names are matched with case sensitivity, unlike
        /// GetSpecialProperty.
        /// </summary>
        public override object ReadSettingFromEEPROM(string Name)
        {
            try
            {
                // A null Name matches no case and falls through to return 0.
                switch (Name)
                {
                    case "XMeasure":
                        // Positions, offsets and the agitation settings come back boxed as Int64.
                        // MaximumDoorOpenTime and the two currents come back boxed as int.
                        return XMeasurePosEEPROM;
                    case "XBarcode":
                        return XBarcodePosEEPROM;
                    case "XLoad":
                        return XLoadPosEEPROM;
                    case "ZMain":
                        return ZMainPosEEPROM;
                    case "ZMeasureOffset":
                        return ZMeasurePosOffsetEEPROM;

                    case "ZLoadOffset":
                        return ZLoadPosOffsetEEPROM;
                    case "ZStripOffset":
                        return ZStripPosOffsetEEPROM;
                    case "ZWaitOffset":
                        return ZWaitPosOffsetEEPROM;
                    case "ZInjectOffset":
                        return ZInjectPosOffsetEEPROM;
                    case "ZBottomMixOffset":
                        return ZBottomMixOffsetEEPROM;
                    case "MaximumDoorOpenTime":
                        return MaximumDoorOpenTimeEEPROM;
                    case "ZStallCurrent":
                        return ZStallCurrentEEPROM;
                    case "ZOperationCurrent":
                        return ZOperationCurrentEEPROM;
                    case "MixDwellTime":
                        return MixDwellTimeEEPROM;
                    case "MixStrokeLength":
                        return MixStrokeLengthEEPROM;
                    case "MixSpeed":
                        return MixSpeedEEPROM;
                }
                // Unknown names give a boxed int 0, the same result as a failed read.
                return 0;
            }
            catch (Exception exc)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_24P (ReadSettingFromEEPROM) Exception {0} ", exc.Message);
                // Failures are published and collapsed to 0, so a stored zero, an unknown name and
                // a failed read all look the same to the caller.
                return 0;
            }
        }
        /// <summary>
        /// Writes a setting addressed by string. Value must be boxed as exactly the type its case
        /// casts to.
        /// </summary>
        public override void SaveSettingToEEPROM(string Name, object Value)
        {
            try
            {
                // Unknown names fall out of the switch and are ignored without any message.
                switch (Name)
                {
                    case "XMeasure":
                        // Unboxing requires a boxed Int64. Passing a boxed int such as 5 throws
                        // InvalidCastException, which the catch publishes, and nothing is sent; a
                        // null Value throws NullReferenceException and ends the same way.
                        XMeasurePosEEPROM = (Int64)Value;
                        return;
                    case "XBarcode":
                        XBarcodePosEEPROM = (Int64)Value;
                        return;
                    case "XLoad":
                        XLoadPosEEPROM = (Int64)Value;
                        return;
                    case "ZMain":
                        ZMainPosEEPROM = (Int64)Value;
                        return;

                    case "ZMeasureOffset":
                        ZMeasurePosOffsetEEPROM = (Int64)Value;
                        return;
                    case "ZLoadOffset":
                        ZLoadPosOffsetEEPROM = (Int64)Value;
                        return;
                    case "ZStripOffset":
                        ZStripPosOffsetEEPROM = (Int64)Value;
                        return;
                    case "ZWaitOffset":
                        ZWaitPosOffsetEEPROM = (Int64)Value;
                        return;
                    case "ZInjectOffset":
                        ZInjectPosOffsetEEPROM = (Int64)Value;
                        return;
                    case "ZBottomMixOffset":
                        ZBottomMixOffsetEEPROM = (Int64)Value;
                        return;

                    case "MaximumDoorOpenTime":
                        // These three settings expect a boxed int instead, so a boxed Int64 here
                        // throws InvalidCastException.
                        MaximumDoorOpenTimeEEPROM = (int)Value;
                        return;
                    case "ZStallCurrent":
                        ZStallCurrentEEPROM = (int)Value;
                        return;
                    case "ZOperationCurrent":
                        ZOperationCurrentEEPROM = (int)Value;
                        return;
                    case "MixDwellTime":
                        MixDwellTimeEEPROM = (Int64)Value;
                        return;
                    case "MixStrokeLength":
                        MixStrokeLengthEEPROM = (Int64)Value;
                        return;
                    case "MixSpeed":
                        MixSpeedEEPROM = (Int64)Value;
                        return;
                }

            }
            catch (Exception exc)
            {
                // Cast errors and communication failures are both published and swallowed.
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_24P (SaveSettingToEEPROM) Exception {0} ", exc.Message);
            }
        }

        /// <summary>
        /// Only X Measure, Load and Barcode and Z Main have stored absolute positions. Every other
        /// axis/position pair returns without writing anything.
        /// </summary>
        public override void SavePositionToEEPROM(MotorAxis Axis, MotorPosition Position, Int64 Value)
        {
            try
            {
                switch (Axis)
                {
                    case MotorAxis.X:
                        switch (Position)
                        {
                            case MotorPosition.Measure:
                                XMeasurePosEEPROM = Value;
                                return;

                            case MotorPosition.Load:
                                XLoadPosEEPROM = Value;
                                return;

                            case MotorPosition.Barcode:
                                XBarcodePosEEPROM = Value;
                                return;
                        }
                        return;

                    // For Z, only Main is stored as a position; other Z positions are stored as
                    // offsets through SaveOffsetToEEPROM.
                    case MotorAxis.Z:
                        switch (Position)
                        {
                            case MotorPosition.Main:
                                ZMainPosEEPROM = Value;
                                return;
                        }
                        return;
                }
            }
            catch (Exception exc)
            {
                // The failure is published but not rethrown, which lets SaveAllSettingsToEEPROM
                // carry on to the next value.
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_24P (SavePositionToEEPROM) Exception {0} ", exc.Message);
            }
        }
        /// <summary>
        /// Offsets exist only for Z. The X case breaks out and nothing is written.
        /// </summary>
        public override void SaveOffsetToEEPROM(MotorAxis Axis, MotorPosition Position, Int64 Value)
        {
            try
            {
                switch (Axis)
                {
                    case MotorAxis.X:
                        break;

                    case MotorAxis.Z:
                        // Z Main has no case here and is ignored; SavePositionToEEPROM stores it.
                        switch (Position)
                        {

                            case MotorPosition.BottomMix:
                                ZBottomMixOffsetEEPROM = Value;
                                return;

                            case MotorPosition.Inject:
                                ZInjectPosOffsetEEPROM = Value;
                                return;

                            case MotorPosition.Wait:
                                ZWaitPosOffsetEEPROM = Value;
                                return;

                            case MotorPosition.Measure:
                                ZMeasurePosOffsetEEPROM = Value;
                                return;

                            case MotorPosition.Load:
                                ZLoadPosOffsetEEPROM = Value;
                                return;

                            case MotorPosition.Strip:
                                ZStripPosOffsetEEPROM = Value;
                                return;
                        }
                        return;
                }
            }
            catch (Exception exc)
            {
                // Like SavePositionToEEPROM, a failed write is published and swallowed.
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_24P (SaveOffsetToEEPROM) Exception {0} ", exc.Message);
            }
        }

        /// <summary>
        /// Returns 0 in three situations the caller cannot tell apart: a stored zero, an unmapped
        /// axis/position pair, and a failed read.
        /// </summary>
        public override Int64 ReadPositionFromEEPROM(MotorAxis Axis, MotorPosition Position)
        {
            try
            {
                switch (Axis)
                {
                    case MotorAxis.X:
                        switch (Position)
                        {
                            case MotorPosition.Measure:
                                return XMeasurePosEEPROM;

                            case MotorPosition.Load:
                                return XLoadPosEEPROM;

                            case MotorPosition.Barcode:
                                return XBarcodePosEEPROM;
                        }
                        // An X position other than Measure, Load or Barcode breaks out to the
                        // shared return of 0.
                        break;

                    case MotorAxis.Z:
                        switch (Position)
                        {

                            case MotorPosition.Main:
                                return ZMainPosEEPROM;
                        }
                        break;
                }
                return 0;
            }
            catch (Exception exc)
            {
                // Failures are published and turned into 0, which IsEEPROMEmpty and
                // ReadAllSettingsFromEEPROM then treat like an empty slot.
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_24P (ReadPositionFromEEPROM) Exception {0} ", exc.Message);
                return 0;
            }
        }
        /// <summary>
        /// The X axis has no offsets and yields 0. For Z, the six offsets map to their properties,
        /// and Z Main yields 0.
        /// </summary>
        public override Int64 ReadOffsetFromEEPROM(MotorAxis Axis, MotorPosition Position)
        {
            try
            {
                switch (Axis)
                {
                    case MotorAxis.X:
                        break;

                    case MotorAxis.Z:
                        switch (Position)
                        {
                            case MotorPosition.BottomMix:
                                return ZBottomMixOffsetEEPROM;

                            case MotorPosition.Inject:
                                return ZInjectPosOffsetEEPROM;

                            case MotorPosition.Wait:
                                return ZWaitPosOffsetEEPROM;

                            case MotorPosition.Measure:
                                return ZMeasurePosOffsetEEPROM;

                            case MotorPosition.Load:
                                return ZLoadPosOffsetEEPROM;

                            case MotorPosition.Strip:
                                return ZStripPosOffsetEEPROM;
                        }
                        break; 
                }
                // Unmapped pairs reach this return of 0, which ReadAllSettingsFromEEPROM adds to Z
                // main as a zero offset.
                return 0;
            }
            catch (Exception exc)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_24P (ReadOffsetFromEEPROM) Exception {0} ", exc.Message);
                // A failed read becomes an offset of 0, leaving the matching Z position equal to Z
                // main.
                return 0;
            }
        } 
        #endregion
    }
}
