using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Infrastructure.Instrument.Controller
{
    /// <summary>
    /// Serial link to the instrument main board; other boards are reached through the main board
    /// over the field bus.
    /// </summary>
    public interface IControllerCommunication
    {
        string PortName { get; set; }                       // Serial port name where the instrument is connected to host PC. Example is COM1, COM3 or COM7
        int BaudRate { get; set; }                          // Serial communication speed between host PC and instrument
        double FirmwareRevision { get; }                    // Firmware revision of instruments main board
        double TestFirmwareRevision { get; }                // Firmware revision of a firmware update file. This is used by loader if it detects that a newer firmware needs to be loaded first.
        InstrumentDescriptor InstrumentDescriptor { get; }            // Instrument connected to host PC
        /// <summary>
        /// Several methods only work while this is true, so check it before sending traffic.
        /// </summary>
        bool Connected { get; }                             // Is the instrument connected to the PC? Some methods currently requires instrument being connected to the PC
        bool SimulationMode { get; }                        // Is the instrument in simulation mode or not?
        bool UseAuditLog { get; set; }                      // Set whether or not the instrument should log it's activities to a log file. Needed for trouble shooting
        /// <summary>
        /// Not read anywhere; setting it has no effect on communication.
        /// </summary>
        bool Enabled { get; set; }                          // NOT USED
        int NumberOfWells { get; }                          // Number of wells available by a given plate type
        IAuditLogFileManager AuditLogManager { get; set; }
        bool NeedReloadFirmware { get; }                    // Does the EEPROM firmware need to be reloaded?
        bool RecordToFile { get; set; }
        void AddEntryToAuditLog(AuditLogEntryType Type, string Details);
        void PublishError(string Message);
        void PublishError(string format, params object[] args);

        //Firmware methods -- Should be used by XFELogger only
        ///////////////////////////////////////////////////////
        double GetEOFirmwareRevision(BoardAddress Board);
        string GetFirmwarePartNumber(InstrumentDescriptor Descriptor, BoardAddress Board);
        string GetEOFirmwarePartNumber(InstrumentDescriptor Descriptor, BoardAddress Board);
        // Establish the communication with the instrument
        // If the instrument is unknown, the FindInstrument method is used to locate and identify the instrument on all
        // available serial ports of the PC. The findinstrument process looks for a string
        // When the instrument is located, connection is established.
        // Some localized information can be gathered while the instrument is determining the possible connectivity of the instrument.
        bool Connect();
        //Close the communication
        void Disconnect();
        //Locate the instrument on all available serial ports
        bool FindInstrument(IInstrumentType Instrument = null);
        // Low level method to create a message to be sent to the instrument.
        // when the Instruments main board need to communicate with other boards, it request the message to be sent via FieldBus.
        // The host PC is involved only when the instrument interacts with a plate or a cartridge, otherwise, it's transparent.
        void MakeMessage(BoardAddress Dest, byte[] Mess, byte[] Message);
        // Send a message to the instrument
        void SendMessage(byte[] Message, bool SetBusy = true);
        // Before sending a new message, internal buffers must be cleared to ensure that old data does not interfere when receiving data from the instrument
        void ClearPortBuffers();
        // Write a line of data on the device manager... this should never be used since logger is supported. Some instruments still uses this method.
        void Write(string Line);
        // Read a line of data from the serial port.
        string ReadLine();
        // Receive data from the instrument.
        bool ReceiveMessage(byte[] Response, bool SetBusy = true, bool SendError = true);
        // Send a message and wait for response.
        bool SendAndGet(BoardAddress Board, byte[] Message, byte[] Response, bool ThrowException = true);
        /// <summary>
        /// SendMessage and ReceiveMessage set a busy flag by default; this clears it when an
        /// exchange ends without the matching receive.
        /// </summary>
        void ResetBusy();
        // Same as SendAndGet but have the capability to use an indexer for some instruments.
        bool MultiSendAndGet(BoardAddress Board, int Index, byte[] Message, byte[] Response, bool ThrowException = true);
        // Method to find firmware on a field bus board. This is still part of XFELogger.
        void SendAndGetLong(BoardAddress Board, byte[] Message, byte[] Response);
        // Same as SendAndGet but the response expected is medium size which is 20 bytes.
        void SendAndGetMedium(BoardAddress Board, byte[] Message, byte[] Response);
        // Same as SendAndGet but allows variable length message to be sent/received
        void SendAndGetVariable(BoardAddress Board, byte[] Message, byte[] Response);
        // Send a short message
        void Send(BoardAddress Board, byte[] Message);
        // Send a message of given size.
        void SendLong(BoardAddress Board, byte[] Message, int NumBytes);
        // Send a master long message.
        void SendLongMessage(byte[] Message, int NumBytes);
        // Send data to the loader
        void LoaderSend(BoardAddress Board, byte[] Message);
        // Send a message
        void MultiSend(BoardAddress Board, int Index, byte[] Message); // Send with no acknowledge was requested - So do not expect a ReceiveMessage following this.
        /// <summary>
        /// Each receive variant expects a specific reply length, so the buffer must match the send
        /// variant used, for example medium replies are 20 bytes.
        /// </summary>
        bool ReceiveLongMessage(byte[] Response);
        bool ReceiveVariableMessage(byte[] Response);
        bool ReceiveMediumMessage(byte[] Response);
        // Establish a connection for a simulated instrument. The InstrumentType would identify and could specify which hardware revision/simulation parameters
        // we will use. So far the connection does not depend on the simulated instrument.
        bool ConnectSimulation(IInstrumentType Type);
        // Check the connection with hardware
        bool CheckConnection();
        //Float conversion
        float FetchOutboundIEEE754Float(byte Type);
        /// <summary>
        /// Type selects which outbound value is fetched; the caller must use the same code the
        /// instrument sent.
        /// </summary>
        float SecondFetchOutboundIEEE754Float(byte Type);
        void StoreInboundIEEE754Float(byte Type, float Value);
        TimeSpan TimeSinceConnection();
        bool SendFirmwareLine(BoardAddress Board, string Line);
        /// <summary>
        /// Sends NumToSend bytes beginning at StartIndex, so StartIndex plus NumToSend must not
        /// exceed data.Count.
        /// </summary>
        bool SendFirmwareLine(BoardAddress Board, List<byte> data, int StartIndex, int NumToSend);
        /// <summary>
        /// Use when NeedReloadFirmware reports that the EEPROM contents must be reloaded.
        /// </summary>
        void ReloadEEPROM();
    }
}
