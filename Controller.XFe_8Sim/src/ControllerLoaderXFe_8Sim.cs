/*
 * Simulates firmware loading onto controller boards. There are two paths, chosen by file
 * extension. For most files, the prepare step reads each text line of the file, and the load step
 * sends the lines one by one. For ".HEX" files, the prepare step decodes Intel HEX data records
 * into a flat byte image, and the load step sends that image in 512-byte blocks. Both load paths
 * publish FirmwareLoadEvent start, per-item progress and final status. Prepare must run before
 * load, because the load methods use only the lines, image and byte count that it left in the
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using ControllerBase;

namespace Controller.XFe_8Sim
{
    public class ControllerLoaderXFe_8Sim : ControllerLoaderSimulationBase
    {
        /// <summary>
        /// Raw text lines from the last prepared file, kept for both the line-by-line send and the
        /// HEX path.
        /// </summary>
        private List<string> DataToLoad;
        private int NumLinesInData;
        private List<byte> BytesToLoad;
        /// <summary>
        /// High-water mark of the image: one past the highest address written by a data record. It
        /// sets how many 512-byte blocks LoadPIC24Firmware sends.
        /// </summary>
        private int _NumBytesToLoad;
        public ControllerLoaderXFe_8Sim(IControllerMonitoring InstrMon, IEventAggregator eventAggregator)
            : base(InstrMon, eventAggregator)
        {
            DataToLoad = new List<string>();
            // A fixed 62000-byte image filled with zeros, so decoded records can write by address
            // with the indexer without growing the list. Gaps between records stay zero.
            BytesToLoad = new List<byte>(62000);
            for (int i = 0; i < 62000; i++)
                BytesToLoad.Add(0);
            NumLinesInData = 0;
            _NumBytesToLoad = 0;
        }

        #region Specialized Behaviors
        public void ReturnToApplication(MIRONO.Client.Domain.BoardAddress Address)
        {
        }

        public override bool PrepareLoadFirmwareOnBoard(MIRONO.Client.Domain.BoardAddress Board, string FileName)
        {
            // LoadingFirmware is set here and cleared only at the end of a load method.
            LoadingFirmware = true;
            // The extension check is case-insensitive, so ".hex" also takes the HEX path.
            if(FileName.ToUpper().EndsWith(".HEX"))
                return PrepareLoadPIC12FirmwareOnBoard(Board, FileName);
            DataToLoad.Clear();
            NumLinesInData = 0;
            System.IO.StreamReader Reader;
            string Line;
            Reader = new System.IO.StreamReader(FileName);
            if (Reader == null)
            {
                FirmwareLoadEvent FirmwareLoaderEvent = EventAggregator.GetEvent<FirmwareLoadEvent>();
                LoadFirmwareChange FLC = new LoadFirmwareChange(LoadFirmwareChangeType.Success, Board, 1);
                FirmwareLoaderEvent.Publish(FLC);
                return true;
            }
            // Reads the whole file into DataToLoad, one entry per line, until ReadLine returns
            // null at end of file.
            do
            {
                Line = Reader.ReadLine();
                if (Line == null)
                    break;
                else
                {
                    DataToLoad.Add(Line);
                    NumLinesInData++;
                }
            } while (true);
            Reader.Close();
            Reader.Dispose();
            return false;
        }
        public override bool LoadFirmware(MIRONO.Client.Domain.BoardAddress Address, string FileName, bool ForcePowerCycle=false)
        {
            if(FileName.ToUpper().EndsWith(".HEX"))
                return LoadPIC24Firmware(Address, FileName);

            // Waits one second and then publishes StartOfOperation with the total line count. Each
            // line then publishes LoadProgress with its index.
            Thread.Sleep(1000);
            TraceHelper.WriteInfo("LoadFirmware; " + Address.ToString() + " " + FileName + " " + ForcePowerCycle.ToString());
            string line;
            bool rtn = false;
            doInstrumentLoaderProgress(0, 0);
            FirmwareLoadEvent FirmwareLoaderEvent = EventAggregator.GetEvent<FirmwareLoadEvent>();
            LoadFirmwareChange FLC = new LoadFirmwareChange(LoadFirmwareChangeType.StartOfOperation, Address, DataToLoad.Count());
            FirmwareLoaderEvent.Publish(FLC);
            FLC.Type = LoadFirmwareChangeType.LoadProgress;
            for (int i = 0; i < DataToLoad.Count(); i++)
            {
                FLC.Info = i;
                line = DataToLoad[i];
                doInstrumentLoaderProgress(i, NumLinesInData);
                FirmwareLoaderEvent.Publish(FLC);
                line = DataToLoad[i];
                // Only lines whose second character is not '0' are sent. A line shorter than two
                // characters throws IndexOutOfRangeException.
                if (line[1] != '0')
                {
                    TraceHelper.WriteDebug("LoadFirmware; Writing " + line);
                    bool Error = false;
                    // Sends the same line up to three times, and the first failed send ends the
                    // retries for that line. rtn becomes true only when all three sends succeed,
                    // and that also stops the line loop.
                    for (int Retries = 0; Retries < 3; ++Retries) //just in case we hit the window when booting.
                    {
                        if (!this.ControllerMonitoring.XFECommunication.SendFirmwareLine(Address, line))
                        {
                            Error = true;
                            break;
                        }
                    }
                    if (!Error)
                    {
                        rtn = true;
                        break;
                    }
                }
            }
            TraceHelper.WriteDebug("LoadFirmware; returning " + rtn.ToString());
            // A true rtn is reported as Error with Info 1, and false as Success with Info 0.
            if (rtn)
            {
                FLC.Type = LoadFirmwareChangeType.Error;
                FLC.Info = 1;
            }
            else
            {
                FLC.Type = LoadFirmwareChangeType.Success;
                FLC.Info = 0;
            }
            FirmwareLoaderEvent.Publish(FLC);
            LoadingFirmware = false;
            return rtn;
        }
        #endregion
        #region PIC24
        /// <summary>
        /// Clears the lines, the byte image and the byte count, then decodes every line into the
        /// image. This must finish before LoadPIC24Firmware, which sends from BytesToLoad.
        /// </summary>
        public bool PrepareLoadPIC12FirmwareOnBoard(MIRONO.Client.Domain.BoardAddress Board, string FileName)
        {
            LoadingFirmware = true;
            DataToLoad.Clear();
            string Line;
            System.IO.StreamReader Reader;
            for (int i = 0; i < BytesToLoad.Count; i++)
                BytesToLoad[i] = 0;
            _NumBytesToLoad = 0;
            NumLinesInData = 0;
            Reader = new System.IO.StreamReader(FileName);
            do
            {
                Line = Reader.ReadLine();
                if (Line == null)
                    break;
                else
                {
                    DataToLoad.Add(Line);
                    ConvertIntelHexToBinary(Line);
                    NumLinesInData++;
                }
            } while (true);
            Reader.Close();
            Reader.Dispose();
            
            CommencePIC24Download();
            return false;
        }
        /// <summary>
        /// Converts two ASCII hex digits into one byte. Subtracting 7 from letters makes 'A' (0x41)
        /// become 0x3A, so its low nibble is 10. For example 'A','5' gives 0xA5. Lowercase 'a'
        /// (0x61) becomes 0x5A, so it also yields 10.
        /// </summary>
        private byte DownloadPack(byte CharHigh, byte CharLow)
        {
            if (CharHigh >= 'A')
                CharHigh -= 7;
            if (CharLow >= 'A')
                CharLow -= 7;
            byte Pack;
            Pack = (byte)((((CharHigh & 0x0F) << 4) & 0xF0) | (byte)(CharLow & 0x0F));
            return Pack;
        }
        /// <summary>
        /// Parses one Intel HEX record. Characters 1-2 hold the byte count, 3-6 the 16-bit address,
        /// 7-8 the record type, and data starts at 9. Only type 00 (data) records are stored. For
        /// ":04001000AABBCCDD..." the bytes AA BB CC DD go to addresses 16 to 19, and
        /// _NumBytesToLoad becomes at least 20.
        /// </summary>
        private void ConvertIntelHexToBinary(string Line)
        {
            int count, idx, ch;
            short RecordType;
            count = DownloadPack(Convert.ToByte(Line[1]), Convert.ToByte(Line[2]));
            idx = DownloadPack(Convert.ToByte(Line[3]), Convert.ToByte(Line[4]));
            idx <<= 8;
            idx |= DownloadPack(Convert.ToByte(Line[5]), Convert.ToByte(Line[6]));
            RecordType = DownloadPack(Convert.ToByte(Line[7]), Convert.ToByte(Line[8]));
            if (RecordType == 0x00)
            {
                int CharsDownloaded = 0;
                int ptr = 9;
                // The do-while writes at least one byte even when the count is 0. An address past
                // 61999 throws ArgumentOutOfRangeException.
                do
                {
                    ch = DownloadPack(Convert.ToByte(Line[ptr]), Convert.ToByte(Line[ptr + 1]));
                    BytesToLoad[idx] = (byte)ch;
                    _NumBytesToLoad = Math.Max(_NumBytesToLoad, idx + 1);
                    idx++;
                    ptr += 2;
                    CharsDownloaded++;
                }
                while (CharsDownloaded < count);
            }
        }
        /// <summary>
        /// The download start, end and jump steps do nothing in the simulator.
        /// </summary>
        public void CommencePIC24Download()
        {
            return;
        }
        public void EndPIC24Download()
        {
            return;
        }
        public void JumpToPIC24Application()
        {
            return;
        }
        public bool LoadPIC24Firmware(MIRONO.Client.Domain.BoardAddress Address, string FileName)
        {
            Thread.Sleep(1000);
            TraceHelper.WriteDebug("LoadPIC24Firmware;  "+Address.ToString()+" "+FileName);
            bool rtn = false;
            doInstrumentLoaderProgress(0, 0);
            FirmwareLoadEvent FirmwareLoaderEvent = EventAggregator.GetEvent<FirmwareLoadEvent>();

             // Adds one extra block to the high-water mark and caps it at 36863. For example, a
             // mark of 1000 becomes 1512, and Blocks2Load is 1512/512 = 2. The field itself is
             // changed, so calling this again without preparing again adds another 512.
             _NumBytesToLoad += 512;
             if (_NumBytesToLoad >= 36864)
               _NumBytesToLoad = 36863;
            
           int Blocks2Load = _NumBytesToLoad / 512;
            LoadFirmwareChange FLC = new LoadFirmwareChange(LoadFirmwareChangeType.StartOfOperation, Address, Blocks2Load);
            FirmwareLoaderEvent.Publish(FLC);
            FLC.Type = LoadFirmwareChangeType.LoadProgress;

            int BytesSent = 0,blockCount=0;
            // Sends the block starting at BytesSent, then advances by 512 while BytesSent is below
            // the count. The cap keeps every 512-byte read within the 62000-byte image, since the
            // last start is at most 36352.
            do
            {
                FLC.Info = blockCount;
                doInstrumentLoaderProgress(blockCount, Blocks2Load);
                FirmwareLoaderEvent.Publish(FLC);
                TraceHelper.WriteDebug("LoadPIC24Firmware; Writing block");
                bool Error = false;
                for (int Retries = 0; Retries < 3; ++Retries) //just in case we hit the window when booting.
                {
                    if (!this.ControllerMonitoring.XFECommunication.SendFirmwareLine(Address, BytesToLoad, BytesSent, 512))
                    {
                        Error = true;
                        break;
                    }
                }
                if (!Error)
                {
                    rtn = true;
                    break;
                }
                BytesSent += 512;
                blockCount++;
            } while (BytesSent<_NumBytesToLoad);
            TraceHelper.WriteDebug("LoadPIC24Firmware; returning "+rtn.ToString());
            EndPIC24Download();
            // A true rtn is reported as Error with Info 3, and false as Success with Info 0.
            if (rtn)
            {
                FLC.Type = LoadFirmwareChangeType.Error;
                FLC.Info = 3;
            }
            else
            {
                FLC.Type = LoadFirmwareChangeType.Success;
                FLC.Info = 0;
            }
            FirmwareLoaderEvent.Publish(FLC);
            LoadingFirmware = false;
            return rtn;
        }
        #endregion
    }
}
