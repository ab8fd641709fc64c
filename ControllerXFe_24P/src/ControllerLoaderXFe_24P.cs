/*
 * Loads firmware onto instrument boards, with its own path for Intel HEX files and the base loader
 * for all other files. For a HEX file, PrepareLoadPIC12FirmwareOnBoard parses every data record
 * into the 62000-byte image BytesToLoad. It tracks one past the highest address written in
 * _NumBytesToLoad and then sends the start-download command. LoadFirmware later streams that image
 * in 512-byte blocks through LoadPIC24Firmware, publishing the block count and progress on
 * FirmwareLoadEvent, and ends with the end-download and jump-to-application commands. Because the
 * image and its length are fields, the prepare call must come before the load call for the same
 * file, and interleaving two files on one instance would mix their images.
 */
using System;
using System.Threading;
using System.Collections.Generic;

using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;

using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Regions;
using System.IO;
using ControllerBase;

namespace ControllerXFe_24P
{
    /// <summary>
    /// Holds the parsed image between the prepare and load steps; each command to a board is a
    /// four-byte frame, sent only after the link's Connected flag has been checked.
    /// </summary>
    class ControllerLoaderXFe_24P : ControllerLoaderBase
    {
        /// <summary>
        /// 
        /// Event Wait Handle
        /// </summary>
        private EventWaitHandle _waitHandle;

        /// <summary>
        /// Lines in data
        /// </summary>
        private List<string> DataToLoad;
        /// <summary>
        /// Number of lines in data
        /// </summary>
        private int NumLinesInData;
        /// <summary>
        /// Data bytes to load
        /// </summary>
        private List<byte> BytesToLoad;
        /// <summary>
        /// 
        /// Number of bytes to Load
        /// </summary>
        private int _NumBytesToLoad;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="InstrMon">Controller monitoring</param>
        /// <param name="eventAggregator">Event aggregator</param>
        public ControllerLoaderXFe_24P(IControllerMonitoring InstrMon, IEventAggregator eventAggregator)
            : base(InstrMon, eventAggregator)
        {
            // Created unsignalled and manual-reset; nothing in this class signals it, so waiting
            // on it always lasts until the timeout.
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            DataToLoad = new List<string>();
            // The list is filled with 62000 zeros up front because the HEX parser writes by index,
            // and the List indexer throws for positions that have not been added.
            BytesToLoad = new List<byte>(62000);
            for (int i = 0; i < 62000; i++)
                BytesToLoad.Add(0);
            NumLinesInData = 0;
            _NumBytesToLoad = 0;
        }

        /// <summary>
        /// Will indciate if the Firmware needs rebooting
        /// </summary>
        /// <param name="Board">BoardAddress</param>
        /// <param name="FileName">Firmware File Name</param>
        /// <returns>True if the firmware has to be rebooted</returns>
        public override bool PrepareLoadFirmwareOnBoard(BoardAddress Board, string FileName)
        {
            // LoadingFirmware is cleared only when a LoadPIC24Firmware run reaches its final
            // lines, so it stays true between the prepare and load steps.
            LoadingFirmware = true;

            int BaudRate = ControllerMonitoring.XFECommunication.BaudRate;

            // Test for problem before getting
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
                throw new XFEInstrumentControllerException("Lost communication", XFEInstrumentControllerExceptionType.LostCommunication);
            }

            // The extension test ignores case through ToUpper; a .HEX file takes the
            // parse-and-commence path instead of the frame below.
            if (FileName.ToUpper().EndsWith(".HEX"))
                return PrepareLoadPIC12FirmwareOnBoard(Board, FileName);

            // Default frame for boards other than _EOHC12_; that board gets a different first byte
            // with the same last byte.
            byte[] Tx = new byte[4]; Tx[0] = 0x11; Tx[3] = 0x01;
            if (Board == BoardAddress._EOHC12_)
            {
                Tx[0] = 0x8E;
                Tx[3] = 0x01;
            }

            try
            {
                ControllerMonitoring.XFECommunication.LoaderSend(Board, Tx);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error", XFEApplicationExceptionType.MessageTransactionError);
            }

            // Both branches of this method return false, so callers are never asked to reboot.
            return false;
        }

        private void PutEOHC12InLoaderMode(BoardAddress Board)
        {
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
                throw new XFEInstrumentControllerException("Lost communication (PutEOHC12InLoaderMode)", XFEInstrumentControllerExceptionType.LostCommunication);
            }

            // Switch to Loader mode
            byte[] TxBuffer = new byte[4];
            TxBuffer[0] = 0x11;
            TxBuffer[1] = 0x00;
            TxBuffer[2] = 0x00;
            TxBuffer[3] = 0x01;
            try
            {
                ControllerMonitoring.XFECommunication.Send(Board, TxBuffer);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (PutEOHC12InLoaderMode)", XFEApplicationExceptionType.MessageTransactionError);
            }
        }
        private void PutHC12InLoaderMode()
        {
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
                throw new XFEInstrumentControllerException("Lost communication (PutHC12InLoaderMode)", XFEInstrumentControllerExceptionType.LostCommunication);
            }

            // Switch to Loader mode
            byte[] TxBuffer = new byte[4];
            TxBuffer[0] = 0x8E;
            TxBuffer[1] = 0x00;
            TxBuffer[2] = 0x00;
            TxBuffer[3] = 0x01;
            try
            {
                ControllerMonitoring.XFECommunication.Send(BoardAddress._EOHC12_, TxBuffer);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (PutHC12InLoaderMode)", XFEApplicationExceptionType.MessageTransactionError);
            }
        }
        /// <summary>
        /// Will indciate if the Firmware needs rebooting
        /// </summary>
        /// <param name="Address">BoardAddress</param>
        /// <param name="FileName">Firmware File Name</param>
        /// <param name="ForcePowerCycle">Force a power cycle</param>
        /// <returns>True if the firmware has to be rebooted</returns>
        public override bool LoadFirmware(BoardAddress Address, string FileName, bool ForcePowerCycle = false)
        {
            // Check file extension for Hex
            if (FileName.ToUpper().EndsWith(".HEX"))
                return LoadPIC24Firmware(Address, FileName);

            // Files that are not .HEX, and the ForcePowerCycle flag, go to the base loader; the
            // HEX branch ignores ForcePowerCycle and returns whether communication was lost.
            return base.LoadFirmware(Address, FileName, ForcePowerCycle);
        }

        /// <summary>
        /// Return to Application
        /// </summary>
        /// <param name="Address"></param>
        public void ReturnToApplication(BoardAddress Address)
        {
            // Test for problem before getting
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
                throw new XFEInstrumentControllerException("Lost communication (ReturnToApplication)", XFEInstrumentControllerExceptionType.LostCommunication);
            }

            // Switch to Application
            byte[] TxBuffer = new byte[4];
            // Goes through Send to the address passed in, not fixed to _EOHC12_ as the PIC24
            // commands are, and no reply buffer is read.
            TxBuffer[0] = 0xFC;
            TxBuffer[1] = 0x00;
            TxBuffer[2] = 0x00;
            TxBuffer[3] = 0x00;
            try
            {
                ControllerMonitoring.XFECommunication.Send(Address, TxBuffer);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (ReturnToApplication)", XFEApplicationExceptionType.MessageTransactionError);
            }
        }

        /// <summary>
        /// Will indciate if the Firmware needs rebooting
        /// </summary>
        /// <param name="Board">BoardAddress</param>
        /// <param name="FileName">Firmware File Name</param>
        /// <returns>True if the firmware has to be rebooted</returns>
        public bool PrepareLoadPIC12FirmwareOnBoard(BoardAddress Board, string FileName)
        {
            // Each run resets the whole image to zero and the counters to 0, so addresses no data
            // record covers are sent as zero bytes and nothing from an earlier file carries over.
            LoadingFirmware = true;

            // Empty the Lists
            DataToLoad.Clear();
            for (int i = 0; i < BytesToLoad.Count; i++)
                BytesToLoad[i] = 0;
            _NumBytesToLoad = 0;
            NumLinesInData = 0;

            string MyLine;


            // The whole file is read before anything is sent; a file that cannot be opened throws
            // here, before the start command goes out.
            StreamReader Reader = new StreamReader(FileName);

            // Read the Lines
            while (true)
            {
                MyLine = Reader.ReadLine();
                if (MyLine == null)
                    break;
                DataToLoad.Add(MyLine);

                // Each line is parsed as soon as it is read; a line shorter than nine characters
                // throws IndexOutOfRangeException out of this method, leaving the image partly
                // filled and the start command unsent.
                ConvertIntelHexToBinary(MyLine);

                NumLinesInData++;
            }


            Reader.Close();
            Reader.Dispose();


            // The start command follows parsing, so the board is only told to begin after the
            // whole file has been read without error.
            CommencePIC24Download();

            return false;
        }
        /// <summary>
        /// Loads the PIC24 firmware
        /// </summary>
        /// <param name="Address">BoardAddress</param>
        /// <param name="FileName">Firmware File Name</param>
        /// <returns>True if communication was lost</returns>
        public bool LoadPIC24Firmware(BoardAddress Address, string FileName)
        {
            // Force a little delay
            System.Threading.Thread.Sleep(1000);

            TraceHelper.WriteDebug("LoadPIC24Firmware; IN LoadFirmware " + Address.ToString() + " " + FileName);


            ControllerMonitoring.XFECommunication.ClearPortBuffers();

            bool FirmwarePortLossOfCommunication = false;

            // Report 0
            doInstrumentLoaderProgress(0, 0);
            FirmwareLoadEvent LoadEvent = EventAggregator.GetEvent<FirmwareLoadEvent>();

            // _NumBytesToLoad is one past the highest address parsed; 512 is added and the
            // division then rounds down, so a highest address of 8191 gives 8192, then 8704, and
            // TotalLoads 17.
            _NumBytesToLoad += 512;

            // The total is capped at 36863, which gives at most 71 for TotalLoads.
            if (_NumBytesToLoad >= 36864)
                _NumBytesToLoad = 36863;

            int TotalLoads = _NumBytesToLoad / 512;

            // The block count is published once before any data is sent; the same change object is
            // then reused as the Progress event for each block and finally as the Error or
            // Completed event.
            LoadFirmwareChange LoadFirmwareChange = new LoadFirmwareChange(LoadFirmwareChangeType.NumberOfBlocks, Address, TotalLoads);
            LoadEvent.Publish(LoadFirmwareChange);

            LoadFirmwareChange.Type = LoadFirmwareChangeType.Progress;

            int IDX = 0;
            int CurrentLoad = 0;

            // Sends 512-byte slices starting at IDX 0; in the 8704 example the blocks start at 0,
            // 512 and so on up to 8192, seventeen in all, the last covering 8192 to 8703.
            do
            {
                // Progress is published before the block is sent, so its value is the number of
                // blocks already done.
                LoadFirmwareChange.Info = CurrentLoad;

                doInstrumentLoaderProgress(CurrentLoad, TotalLoads);
                LoadEvent.Publish(LoadFirmwareChange);

                // Try 3 times to get a good response back
                bool OkResponse = false;
                for (int i = 0; i < 3; i++)
                {
                    // A false return from SendFirmwareLine counts as success here: each block is
                    // tried up to three times and the retries stop at the first false.
                    if (!ControllerMonitoring.XFECommunication.SendFirmwareLine(Address, BytesToLoad, IDX, 512))
                    {
                        OkResponse = true;
                        break;
                    }
                }

                // After three true results the load stops at this block and later blocks are not
                // sent, but the end and jump commands below are still attempted.
                if (!OkResponse)
                {
                    FirmwarePortLossOfCommunication = true;
                    break;
                }


                IDX += 512;
                CurrentLoad++;


            } while (IDX < _NumBytesToLoad);

            try
            {
                EndPIC24Download();
            }
            catch
            {
                // When a block has already failed, an exception from the end command is swallowed
                // so the Error event is still published; after a good load it propagates, and no
                // Completed event is sent.
                if (!FirmwarePortLossOfCommunication)
                    throw;
            }

            // Each run that gets this far publishes exactly one final event, Error or Completed,
            // carrying the block outcome.
            if (FirmwarePortLossOfCommunication)
            {
                LoadFirmwareChange.Type = LoadFirmwareChangeType.Error;
                LoadFirmwareChange.Info = 3;
            }
            else
            {
                LoadFirmwareChange.Type = LoadFirmwareChangeType.Completed;
                LoadFirmwareChange.Info = 0;
            }
            LoadEvent.Publish(LoadFirmwareChange);

            LoadingFirmware = false;

            // True means one block failed all three attempts.
            return FirmwarePortLossOfCommunication;
        }

        /// <summary>
        /// Start command for the HEX path; it always goes to _EOHC12_, whatever board was passed to
        /// the prepare call, and uses Send, so no reply is read.
        /// </summary>
        public void CommencePIC24Download()
        {
            // Test for problem before getting
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
                throw new XFEInstrumentControllerException("Lost communication (CommencePIC24Download)", XFEInstrumentControllerExceptionType.LostCommunication);
            }

            // Switch to Loader download
            byte[] TxBuffer = new byte[4];
            TxBuffer[0] = 0xF4;
            TxBuffer[1] = 0x00;
            TxBuffer[2] = 0x00;
            TxBuffer[3] = 0x00;
            try
            {
                ControllerMonitoring.XFECommunication.Send(BoardAddress._EOHC12_, TxBuffer);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (CommencePIC24Download)", XFEApplicationExceptionType.MessageTransactionError);
            }
        }

        /// <summary>
        /// Convert Intel Hex to Binary and set in BytesToLoad
        /// </summary>
        /// <param name="Line"></param>
        private void ConvertIntelHexToBinary(string Line)
        {
            // Parses one Intel HEX record by fixed character positions: index 0 is the start
            // character and is skipped, 1-2 hold the byte count, 3-6 the 16-bit address, 7-8 the
            // record type, and data pairs begin at 9. For example :02001000AB12 gives count 2,
            // address 0x0010 and type 0, stores 0xAB at 16 and 0x12 at 17, and raises
            // _NumBytesToLoad to 18 if it was lower.
            TraceHelper.WriteDebug("ConvertIntelHexToBinary; Convert HEX Line {0}", Line);

            byte HexCount = DownloadPack(Convert.ToByte(Line[1]), Convert.ToByte(Line[2]));
            int Add = DownloadPack(Convert.ToByte(Line[3]), Convert.ToByte(Line[4]));
            Add <<= 8;
            Add |= DownloadPack(Convert.ToByte(Line[5]), Convert.ToByte(Line[6]));
            byte Type = DownloadPack(Convert.ToByte(Line[7]), Convert.ToByte(Line[8]));

            TraceHelper.WriteDebug("ConvertIntelHexToBinary; HExCount {0} Add {1} Type {2}", HexCount.ToString(), Add.ToString(), Type.ToString());

            // Only data records, type 0, are stored; any other type, such as extended-address
            // records, returns here, so addresses are used as plain 16-bit offsets into the image.
            if (Type != 0)
                return;

            int i = 0;
            int j = 9;
            do
            {
                int BinData = DownloadPack(Convert.ToByte(Line[j]), Convert.ToByte(Line[j + 1]));

                // Add must stay below 62000, the image size, or the List indexer throws
                // ArgumentOutOfRangeException.
                BytesToLoad[Add] = (byte)BinData;

                // The total is the highest address written plus one, so gaps between records
                // still count toward it.
                if (Add + 1 > _NumBytesToLoad)
                    _NumBytesToLoad = Add + 1;
                Add++;
                // Each data byte is two characters, so the character index moves by 2 while Add
                // moves by 1.
                j += 2;
                i++;
            } while (i < HexCount);
        }
        /// <summary>
        /// Pack number for binary
        /// </summary>
        /// <param name="CharHigh"></param>
        /// <param name="CharLow"></param>
        /// <returns></returns>
        private byte DownloadPack(byte CharHigh, byte CharLow)
        {
            // Turns two ASCII hex digits into one byte: letters are shifted down by 7 so that
            // their low nibble equals their value, so 'F' (70) becomes 63 with low nibble 15, and
            // '3' (51) keeps low nibble 3, giving 0x3F for "3F". Lowercase works the same way,
            // since 'f' (102) becomes 95, low nibble 15.
            if (CharHigh >= 'A')
                CharHigh -= 7;
            if (CharLow >= 'A')
                CharLow -= 7;

            return (byte)(((CharHigh & 0x0f) << 4) | (CharLow & 0x0f));
        }
        /// <summary>
        /// 
        /// End PIC24 download
        /// </summary>
        public void EndPIC24Download()
        {
            // Sends the end command and then the jump command, so a successful call leaves the
            // board told to run the new application; if the end command fails, the jump is never
            // sent.
            TraceHelper.WriteDebug("EndPIC24Download; Ending download Sending command 0xF6");

            // Test for problem before getting
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
                throw new XFEInstrumentControllerException("Lost communication (EndPIC24Download)", XFEInstrumentControllerExceptionType.LostCommunication);
            }

            // End Loader download
            byte[] TxBuffer = new byte[4];
            TxBuffer[0] = 0xF6;
            TxBuffer[1] = 0x00;
            TxBuffer[2] = 0x00;
            TxBuffer[3] = 0x00;
            try
            {
                ControllerMonitoring.XFECommunication.Send(BoardAddress._EOHC12_, TxBuffer);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (EndPIC24Download)", XFEApplicationExceptionType.MessageTransactionError);
            }

            // Put the software back into the application
            JumpToPIC24Application();
        }

        /// <summary>
        /// 
        /// Jump to application after ending download
        /// </summary>
        public void JumpToPIC24Application()
        {
            // Nothing signals _waitHandle, so this is a fixed pause of 2000 ms between the end and
            // jump commands.
            _waitHandle.WaitOne(2000);

            TraceHelper.WriteDebug("JumpToPIC24Application; 0xf7");

            // Test for problem before getting
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
                throw new XFEInstrumentControllerException("Lost communication (JumpToPIC24Application)", XFEInstrumentControllerExceptionType.LostCommunication);
            }

            // Jump to application
            byte[] TxBuffer = new byte[4];
            // Jump command, sent to _EOHC12_ like the other PIC24 commands; a failure is traced
            // before it is rethrown as a transaction error.
            TxBuffer[0] = 0xF7;
            TxBuffer[1] = 0x00;
            TxBuffer[2] = 0x00;
            TxBuffer[3] = 0x00;
            try
            {
                ControllerMonitoring.XFECommunication.Send(BoardAddress._EOHC12_, TxBuffer);
            }
            catch
            {
                TraceHelper.WriteDebug("JumpToPIC24Application; Communication Error");
                throw new XFEApplicationException("Communication Error (JumpToPIC24Application)", XFEApplicationExceptionType.MessageTransactionError);
            }

        }
    }
}
