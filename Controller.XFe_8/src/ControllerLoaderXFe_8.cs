using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel.Composition;
using System.Threading;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using Microsoft.Practices.Prism.Events;
using ControllerBase;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Client.Domain;
using Xfe.Instrument.Controller.Exceptions;
using Xfe.Instrument.Controller.Enums;

namespace Controller.XFe_8
{
    /// <summary>
    /// Provides firmware loading capabilities
    /// for the XFe_8 Controller module.
    /// </summary>
    public class ControllerLoaderXFe_8 : ControllerLoaderBase
    {
        /// <summary>
        /// Signal handle created unset and manual-reset, but no code in this class ever sets,
        /// resets or waits on it.
        /// </summary>
        EventWaitHandle _waitHandle;

        /// <summary>
        /// Raw text lines of the last prepared file, in file order; filled by either prepare method
        /// and replayed by LoadFirmware.
        /// </summary>
        List<string> DataToLoad;
        int NumLinesInData;

        /// <summary>
        /// Builds a 62000-byte zero-filled image buffer up front, because ConvertIntelHexToBinary
        /// writes through the list indexer and would throw on any address past the current count.
        /// </summary>
        public ControllerLoaderXFe_8(IControllerMonitoring InstrMon, Microsoft.Practices.Prism.Events.IEventAggregator eventAggregator)
            : base(InstrMon, eventAggregator)
        {
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            DataToLoad = new List<string>();
            BytesToLoad = new List<byte>(62000);
            // The list must hold real elements, not just capacity: an index of 61999 is valid only
            // after these 62000 adds.
            for (int i = 0; i < 62000; i++)
            {
                BytesToLoad.Add(0);
            }
            NumLinesInData = 0;
            _NumBytesToLoad = 0;
        } 

        /// <summary>
        /// Returns the instrument to loader mode, in advance of loading new firmware to the given board.
        /// </summary>
        /// <param name="Board">Board needing to get new firmware</param>
        /// <param name="FileName">The name of the file(s) housing the firmware to be loaded</param>
        /// <returns>TRUE if there was an error, FALSE if not.</returns>
        public override bool PrepareLoadFirmwareOnBoard ( BoardAddress Board, string FileName )
        {
            // NOTE: FileName actually contains the path to the HEX file specified by the end-user
            // this will come into play later in the code.
            LoadingFirmware = true;

            // Extension test is case-insensitive, so "fw.hex" and "FW.HEX" both take the
            // PIC12/PIC24 path; anything else is read as plain lines for the HC12 boards.
            if (FileName.ToUpper().EndsWith(".HEX"))
            {
                return PrepareLoadPIC12FirmwareOnBoard(Board, FileName);
            }

            // Checked only on the non-HEX path, after LoadingFirmware was set; the flag is cleared
            // here so a failed prepare does not leave the loader marked busy.
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
                LoadingFirmware = false;
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CommunicationFailure);
            }

            // Reset so lines from an earlier prepare are never resent with the new file.
            DataToLoad.Clear();
            NumLinesInData = 0;
            string LineRead;
            // A missing or unreadable file throws here with LoadingFirmware still true and no
            // cleanup.
            StreamReader Reader = new StreamReader(FileName);
            while ((LineRead = Reader.ReadLine()) != null)
            {
                DataToLoad.Add(LineRead);
                NumLinesInData++;
            }

            Reader.Close();
            Reader.Dispose();

            // Any board other than HC12 is put into loader mode through the EOHC12 address.
            if (Board == BoardAddress.HC12)
            {
                PutHC12InLoaderMode();
            }
            else
            {
                PutEOHC12InLoaderMode();
            }

            // Always false when it returns; failures surface only as exceptions.
            return false;
        }

        /// <summary>
        /// Loads new firmware to the given board.
        /// </summary>
        /// <param name="Address">Board to which the new firmware is to be loaded.</param>
        /// <param name="FileName">Filename of the hex file containing the firmware to be loaded.</param>
        /// <param name="ForcePowerCycle">Only logged.</param>
        /// <returns>TRUE if there was an error, or FALSE if not.</returns>
        public override bool LoadFirmware ( BoardAddress Address, string FileName, bool ForcePowerCycle = false )
        {
            // Must match the test in PrepareLoadFirmwareOnBoard so that the file prepared as a HEX
            // image is also sent as one.
            if (FileName.ToUpper().EndsWith(".HEX"))
            {
                // If loading PIC24 firmware from the file, call the load PIC24 feature.
                return LoadPIC24Firmware(Address, FileName);
            }

            // Wait 1 second to ensure any PIC24 I/O finishes - XC16 IO is asynchronous, and not terminated properly.
            Thread.Sleep(1000);

            // ForcePowerCycle is written to the trace here and has no other effect.
            TraceHelper.WriteInfo("LoadFirmware; " + Address.ToString() + " " + FileName + " " + ForcePowerCycle.ToString() );

            // Dropping leftover bytes first keeps a stale reply from being read as the answer to
            // the first line.
            ControllerMonitoring.XFECommunication.ClearPortBuffers();

            bool Error = false;

            // Do a quick, benign, 0 line delayed publishing of progress.
            // It's necessary for the end of the routine.
            doInstrumentLoaderProgress(0, 0);

            string LineRead;
            var LoadEvent = EventAggregator.GetEvent<FirmwareLoadEvent>();
            // The startup message carries the total line count so listeners can size their
            // progress display before the first FirmwareLoading event.
            LoadFirmwareChange LoadEventArgs = new LoadFirmwareChange ( LoadFirmwareChangeType.StartupMessage, Address, DataToLoad.Count() );
            LoadEvent.Publish ( LoadEventArgs );
            // The same args object is reused and mutated for every publish, so a subscriber that
            // keeps the reference sees later values.
            LoadEventArgs.Type = LoadFirmwareChangeType.FirmwareLoading;

            for ( int i = 0; i < DataToLoad.Count(); i++ )
            {
                LoadEventArgs.Info = i;
                LineRead = DataToLoad [ i ];

                // Let the UI know that something is going on.
                doInstrumentLoaderProgress ( i, NumLinesInData );
                
                LoadEvent.Publish ( LoadEventArgs );

                // Lines whose second character is '0' are skipped, so an Intel HEX record with a
                // zero-length byte count like ":00000001FF" is never sent. A line shorter than two
                // characters throws IndexOutOfRangeException and ends the load with
                // LoadingFirmware still set.
                if ( LineRead [ 1 ] != '0' )
                {
                    TraceHelper.WriteDebug("LoadFirmware; Writing " + LineRead);
                    bool CommsError = true;

                    // Each line will be sent up to 3 times, trying to avoid CommsError.
                    for ( int j = 0; j < 3; j++ )
                    {
                        // SendFirmwareLine returns true on failure, so a false result is the
                        // success that ends the retry loop.
                        if ( !ControllerMonitoring.XFECommunication.SendFirmwareLine ( Address, LineRead ) )
                        {
                            CommsError = false;
                            break;
                        }
                    }

                    // In this case all three attempts have failed, and there's
                    // nothing we can do to avoid failure, so abort.  The firmware load
                    // fails.
                    if ( CommsError )
                    {
                        Error = true;
                        break;
                    }
                }
            }

            TraceHelper.WriteDebug("LoadFirmware; returning " + Error.ToString());

            if ( Error )
            {
                LoadEventArgs.Type = LoadFirmwareChangeType.Failed;
                // Info 3 on failure matches the retry count per line.
                LoadEventArgs.Info = 3;
            }
            else
            {
                LoadEventArgs.Type = LoadFirmwareChangeType.FirmwareLoaded;
                LoadEventArgs.Info = 0;
            }
            LoadEvent.Publish ( LoadEventArgs );

            LoadingFirmware = false;

            return Error;
        }

        private void PutHC12InLoaderMode ()
        {
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (PutHC12InLoaderMode)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CommunicationFailure);
            }        
            // Command 0x8E is sent to the HC12 address; its effect is described in the flow notes
            // below.
            byte[] ControllerBuffer = new byte[4] { 0x8e, 0x00, 0x00, 0x01 };

            try
            {
                ControllerMonitoring.XFECommunication.Send(BoardAddress.HC12, ControllerBuffer);
            }
            catch
            {
                // Any send exception is replaced by an application exception, so the original
                // cause is not passed on.
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error (PutHC12InLoaderMode)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.ApplicationError);
            }
        }

        private void PutEOHC12InLoaderMode()
        {
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (PutEOHC12InLoaderMode)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CommunicationFailure);
            }
            byte[] ControllerBuffer ={ 0x11, 0x00, 0x00, 0x01 };
            try
            {
                ControllerMonitoring.XFECommunication.Send(BoardAddress.EOHC12, ControllerBuffer);
            }
            catch
            {
                // Message text names the HC12 method even though this path targets EOHC12.
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error (PutHC12InLoaderMode)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.ApplicationError);
            }
        }

        /// <summary>
        /// Returns selected board to operational firmware mode
        /// </summary>
        /// <param name="Address">Board to return to application mode</param>
        public void ReturnToApplication ( BoardAddress Address )
        {
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (ReturnToApplication)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CommunicationFailure);
            }
            // Command 0xFC goes to whichever board is given, unlike the other commands here, which
            // are fixed to HC12.
            byte[] ControllerBuffer = new byte[4] { 0xfc, 0x00, 0x00, 0x00 };

            try
            {
                ControllerMonitoring.XFECommunication.Send(Address, ControllerBuffer);
            }
            catch
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error (ReturnToApplication)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.ApplicationError);
            }
            return;
        }



        /// <summary>
        /// Sets a Main board into loader mode preparatory to loading a firmware file.
        /// </summary>
        /// <param name="Board">Which board is being updated?</param>
        /// <param name="FileName">Path of the HEX file holding the firmware.</param>
        /// <returns>FALSE</returns>
        public bool PrepareLoadPIC12FirmwareOnBoard ( BoardAddress Board, string FileName )
        {
            // Communication is checked before LoadingFirmware is set, so a disconnect here leaves
            // the flag at whatever the caller set.
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CommunicationFailure);
            }

            // NOTE: FileName actually contains the path to the HEX file specified by the end-user
            // this will come into play later in the code.
            LoadingFirmware = true;

            DataToLoad.Clear();
            string LineRead;
            StreamReader Reader;

            // Clear out the data from the past
            for ( int i = 0; i < BytesToLoad.Count; i++ )
            {
                BytesToLoad [ i ] = 0;
            }
            _NumBytesToLoad = 0;
            NumLinesInData = 0;

            Reader = new StreamReader(FileName);
            // Load all readable lines.
            while ( ( LineRead = Reader.ReadLine() ) != null )
            {
                DataToLoad.Add(LineRead);
                // Each record is decoded into the image as it is read; the raw lines are kept too
                // but are not used by the block sender.
                ConvertIntelHexToBinary(LineRead);
                NumLinesInData++;
            } 
            Reader.Close();
            Reader.Dispose();

            // Command 0x8F is sent as soon as the image is built, so a parse failure above throws
            // before the board is told to start a download.
            CommencePIC24Download();

            return false;
        }

        public void CommencePIC24Download()
        {
            TraceHelper.WriteDebug("CommencePIC24Download; Commencing download Sending command 0x8f");

            if (!ControllerMonitoring.XFECommunication.Connected)
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (CommencePIC24Download)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CommunicationFailure);
            }
            byte[] ControllerBuffer = new byte[4] { 0x8f, 0x00, 0x00, 0x00 };
            try
            {
                ControllerMonitoring.XFECommunication.Send(BoardAddress.HC12, ControllerBuffer);
            }
            catch
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error (CommencePIC24Download)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.ApplicationError);
            }
            return;
        }

        public void EndPIC24Download()
        {
            TraceHelper.WriteDebug("EndPIC24Download; Ending download Sending command 0x93");

            if (!ControllerMonitoring.XFECommunication.Connected)
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (EndPIC24Download)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CommunicationFailure);
            }
            byte[] ControllerBuffer = new byte[4] { 0x93, 0x00, 0x00, 0x00 };
            try
            {
                ControllerMonitoring.XFECommunication.Send(BoardAddress.HC12, ControllerBuffer);
            }
            catch
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error (EndPIC24Download)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.ApplicationError);
            }
            return;
        }

        public void JumpToPIC24Application()
        {
            TraceHelper.WriteDebug("JumpToPIC24Application; 0x9A");

            if (!ControllerMonitoring.XFECommunication.Connected)
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (JumpToPIC24Application)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CommunicationFailure);
            }
            byte[] ControllerBuffer = new byte[4] { 0x9a, 0x00, 0x00, 0x00 };
            try
            {
                ControllerMonitoring.XFECommunication.Send(BoardAddress.HC12, ControllerBuffer);
            }
            catch
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error (JumpToPIC24Application)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.ApplicationError);
            }
            return;
        }

        List<byte> BytesToLoad;
        int _NumBytesToLoad = 0;

        public bool LoadPIC24Firmware ( BoardAddress Address, string FileName )
        {
            // Wait 1 second to ensure any PIC12 I/O finishes - XC8 IO is asynchronous, and not terminated properly
            Thread.Sleep(1000);

            TraceHelper.WriteDebug("LoadPIC24Firmware; IN LoadFirmware " + Address.ToString() + " " + FileName);

            ControllerMonitoring.XFECommunication.ClearPortBuffers();

            bool Error = false;

            // Do a quick, benign, 0 line delayed publishing of progress.
            // It's necessary for the end of the routine.
            doInstrumentLoaderProgress ( 0, 0 );

            var LoadEvent = EventAggregator.GetEvent<FirmwareLoadEvent>();
            // One extra 0x200 block is added. The total is then capped at 0x8FFF. Example: 0x8E80
            // data bytes + 0x200 = 0x9080, capped to 0x8FFF, giving 0x8FFF / 0x200 = 71 blocks.
            _NumBytesToLoad += 0x200;
            if ( _NumBytesToLoad >= 0x9000 )
            {
                _NumBytesToLoad = 0x8FFF;
            }
            // Integer division drops a partial final block from the reported count, but the loop
            // below still sends it, so progress can end one block short.
            int Blocks = _NumBytesToLoad / 0x200;
            LoadFirmwareChange LoadEventArgs = new LoadFirmwareChange ( LoadFirmwareChangeType.StartupMessage, Address, Blocks );
            LoadEvent.Publish ( LoadEventArgs );
            LoadEventArgs.Type = LoadFirmwareChangeType.FirmwareLoading;

            int Byte = 0;
            int Block = 0;
            // The do-while sends at least one block even when no data bytes were decoded.
            do
            {
                LoadEventArgs.Info = Block;

                // Let the UI know that something is going on.
                doInstrumentLoaderProgress ( Block, Blocks );

                LoadEvent.Publish ( LoadEventArgs );

                TraceHelper.WriteDebug("LoadPIC24Firmware; Writing block");
                bool CommsError = true;

                // Each block will be sent up to 3 times, trying to avoid CommsError.
                for ( int j = 0; j < 3; j++ )
                {
                    // Each block is a 512-byte window starting at offset Byte. The last window
                    // ends at or below byte 0x8FFF + 512, which stays within the 62000-byte
                    // buffer.
                    if ( !ControllerMonitoring.XFECommunication.SendFirmwareLine ( Address, BytesToLoad, Byte, 512 ) )
                    {
                        CommsError = false;
                        break;
                    }
                }

                // In this case all three attempts have failed, and there's
                // nothing we can do to avoid failure, so abort.  The firmware load
                // fails.
                if ( CommsError )
                {
                    Error = true;
                    break;
                }
                // 512 equals 0x200, the block size used for the count above.
                Byte = Byte + 512;
                Block++;
            } while ( Byte < _NumBytesToLoad );

            TraceHelper.WriteDebug("LoadPIC24Firmware; returning " + Error.ToString());

            // The end-of-download command is sent whether or not a block failed, so the board
            // leaves the download either way.
            try
            {
                EndPIC24Download();
            }
            catch
            {
                if (!Error)
                    throw;
            }

            if ( Error )
            {
                LoadEventArgs.Type = LoadFirmwareChangeType.Failed;
                LoadEventArgs.Info = 3;
            }
            else
            {
                LoadEventArgs.Type = LoadFirmwareChangeType.FirmwareLoaded;
                LoadEventArgs.Info = 0;
            }
            LoadEvent.Publish ( LoadEventArgs );

            LoadingFirmware = false;

            return Error;
        }


        //        Update Firmware on Boards Flow

        //O
        //PC sends command 0x8E to PIC12 to hold it in Bootloader software upon reset.  Send it the full filename.
        //Send all portions of the filename to the PIC12.  It will respond with '0*' for each character.
        //PC sends PIC12 the first HEX value of the image, #9.  Typically this is just a large jump over the interrupt block.  It responds with '0*' as expected.
        //PC sends remaining HEX sections to the PIC12.

        //Depending on the size of the image and the firmware reset, this may take a while.

        //If there's a failure the PIC12 DOES NOT NECESSARILY KNOW THIS, and must be forced to unknown operations.  It is fustratingly stubborn, and wil try to remain useful during a network outage.  Forcing a power cycle often will clear this up without issue, and any retries will work.  This is very unlikely to happen, although its occurrence becomes more likely during a firmware reset.
        //O

        //N
        //PC send command 0x8f to the PIC12 for it to commence a download.  The PIC12 will load current configuration data into the PIC24's space and then start bootloader software on the PIC24, and jump into it for watching.
        //Sends a number of HEX sequences.
        //PC sends command 0x93 to PIC12 to terminate the download.  PIC12 jumps immediately to its Bootloader software.
        //N
        //PC sends command 0x9A to PIC12 to terminate the bootloader and jump into the application at 0x9200: the beginning of the AppNotVec.
        //Monitor board for command 0xFF, which the PIC12 will send to it when the PIC24 starts,

        //If for any reason the PIC12 falls out of the bootloader it will perform a complete reset up.  Any firmware must be able to understand its state, or it will crash.
        //O
        //Update Firmware on Boards Flow
        private byte DownloadPack(byte CharHigh, byte CharLow)
        {
            // An ASCII hex digit is turned into its nibble: 'A' (65) minus 7 is 58, whose low
            // nibble is 0xA, and '9' (57) keeps 0x9. Only uppercase works, since 'a' becomes 90,
            // whose low nibble is 0xA only by chance through 'f'. Example: '1','F' gives 0x1F.
            if (CharHigh >= 'A')
            {
                CharHigh = (byte)(CharHigh - 7);
            }
            if (CharLow >= 'A')
            {
                CharLow = (byte)(CharLow - 7);
            }
            return (byte)((((CharHigh & 0x0F) << 4) | (CharLow & 0x0F)));
        }

        /// <summary>
        /// Decodes one Intel HEX record. Only type 00 data records are stored; extended-address and
        /// other types are ignored, so every address is taken as a 16-bit offset into the image.
        /// </summary>
        void ConvertIntelHexToBinary ( string Line )
        {
            TraceHelper.WriteDebug ( "ConvertIntelHexToBinary; Convert HEX Line {0}", Line );
            byte i, HexCount, Type;
            int Address;

            HexCount = DownloadPack(Convert.ToByte(Line[1]), Convert.ToByte(Line[2]));
            Address  = DownloadPack(Convert.ToByte(Line[3]), Convert.ToByte(Line[4]));
            // Address is built from two hex pairs as the high byte then the low byte, for example
            // "12","34" gives 0x1234.
            Address <<= 8;
            Address |= DownloadPack(Convert.ToByte(Line[5]), Convert.ToByte(Line[6]));
            Type     = DownloadPack(Convert.ToByte(Line[7]), Convert.ToByte(Line[8]));

            TraceHelper.WriteDebug("ConvertIntelHexToBinary; HExCount {0} Add {1} Type {2}", HexCount, Address, Type );
        
            switch ( Type ) //0x00 memory, 0x01 End Of File, 0x02 extended segment address, 0x03 Start Segment Address, 0x04 extended linear address, 0x05 start linear address
            {
                case 0x00:
                    i = 0;                                                //Locations Start at 9, get from 0 to num characters, by increments of 2
                    // Because this is a do-while, a data record with a count of 0 still reads one
                    // byte pair from the checksum position. Addresses at 62000 or above throw
                    // ArgumentOutOfRangeException.
                    do
                    {
                        byte Buffer = DownloadPack(Convert.ToByte(Line[9 + (2 * i)]), Convert.ToByte(Line[9 + (2 * i) + 1]));
                        BytesToLoad[Address] = Buffer;
                        // This tracks one past the highest address written, so it covers the real
                        // image span, gaps included.
                        _NumBytesToLoad = Math.Max(_NumBytesToLoad, Address + 1);
                        Address++;
                        i++;
                    } while (i < HexCount);

                    
                    break;
            }

        }


    }
}
