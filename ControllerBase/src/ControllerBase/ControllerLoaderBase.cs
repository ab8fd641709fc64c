/*
 * Runs a firmware download to an instrument board over the monitoring object's XFECommunication
 * text link. PrepareLoadFirmwareOnBoard sends one command to the board. LoadFirmware waits for a
 * fixed marker line (skipped for the LCD unless a power cycle is forced), selects the board with
 * NET0, erases flash, then streams the file's lines except those starting with S0. Progress and
 * outcome go out as FirmwareLoadEvent messages through the event aggregator and, for progress
 * only, through InstrumentLoaderEvent. LoadFirmware returns true on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Infrastructure.Instrument;
using MIRONO.Client.Domain;
using System.IO;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Diagnostics;

namespace ControllerBase
{
#pragma warning disable CS1591 // xml documentation warning
    /// <summary>
    /// This is a base implementation of the firmware download functions for the instrument.  You must subclass for GUI support and platform 
    /// specific functionality such as serial port and lan.
    /// </summary>
    public abstract class ControllerLoaderBase : MIRONO.Infrastructure.Instrument.Controller.IControllerLoader
    {

        private MIRONO.Infrastructure.Instrument.Controller.IControllerMonitoring _controllerMonitoring;
        /// <summary>
        /// Manual-reset handle created unsignaled. This class never signals it, so each WaitOne(ms)
        /// below is a fixed pause of that length.
        /// </summary>
        private EventWaitHandle _waitHandle;
        /// <summary>
        /// Backing flag for LoadingFirmware, also written directly on the failure returns of
        /// LoadFirmware.
        /// </summary>
        private Boolean _loodingFirmware;
        /// <summary>
        /// Source of the FirmwareLoadEvent used to publish the start, progress, failure and success
        /// of a load.
        /// </summary>
        public IEventAggregator EventAggregator;

        #region Constructor

        /// <summary>
        /// Only stores collaborators. The wait handle is created once here and reused by every
        /// LoadFirmware call.
        /// </summary>
        public ControllerLoaderBase(MIRONO.Infrastructure.Instrument.Controller.IControllerMonitoring InstMonitoring, IEventAggregator eventAggregator)
        {
            _controllerMonitoring = InstMonitoring;
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            _loodingFirmware = false;
            EventAggregator = eventAggregator;
        }

        public MIRONO.Infrastructure.Instrument.Controller.IControllerMonitoring ControllerMonitoring
        {
            get
            {
                return _controllerMonitoring;
            }
        }

        #endregion Constructor

        public Boolean LoadingFirmware
        {
            get
            {
                return _loodingFirmware;
            }
            set
            {
                _loodingFirmware = value;
            }
        }
        

        #region Load Firmware

        /// <summary>
        /// This function sends a command to the instrument to reset it into the bootloader mode and prepare for name firmware
        /// load.
        /// </summary>
        public virtual Boolean PrepareLoadFirmwareOnBoard(BoardAddress Board, String FileName)
        {
            // The flag is set before the connection check, so a lost-communication exception
            // leaves LoadingFirmware true.
            LoadingFirmware = true;
            TraceHelper.WriteInfo("PrepareLoadFirmwareonBoard;");

            Int32 _baudRate = ControllerMonitoring.XFECommunication.BaudRate;

            if (ControllerMonitoring.XFECommunication.Connected == false)
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);
            }

            Byte[] Buffer = new Byte[4];

            // The LCD board gets a different command byte; byte 3 is 1 in both cases.
            if (Board == BoardAddress.LCD)
            {
                Buffer[0] = 0x8E;
                Buffer[3] = 1;
            }
            else
            {
                Buffer[0] = 0x11;
                Buffer[3] = 1;
            }

            try
            {
                // LoaderSend is used and no reply is read here.
                ControllerMonitoring.XFECommunication.LoaderSend(Board, Buffer);
            }
            catch
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.CommunicationError);
            }

            _loodingFirmware = true;

            // Returns false whenever the command was sent; failures arrive as exceptions instead.
            return false;
        }

        /// <summary>
        /// This implementation of LoadFirmware is appropriate for a serial or lan connection.
        /// </summary>
        public virtual Boolean LoadFirmware(BoardAddress Address, String FileName, Boolean ForcePowerCycle = false)
        {
            // Fixed one-second pause before the first read from the link.
            Thread.Sleep(1000);

            TraceHelper.WriteInfo("LoadFirmware; Board {0} FileName {1} PowerCycle = {2} ", Address.ToString(), FileName, ForcePowerCycle.ToString()); 
            FirmwareLoadEvent NFirmwareLoadEvent = EventAggregator.GetEvent<FirmwareLoadEvent>();


            String Output_Line;
            Int32 Count;
            bool ReturnResultUnsuccessful = false;


            // The marker wait runs for every board except the LCD, and for the LCD too when
            // ForcePowerCycle is true.
            if ((Address != BoardAddress.LCD) || ForcePowerCycle == true)
            {
                Output_Line = ControllerMonitoring.XFECommunication.ReadLine();
                TraceHelper.WriteInfo("LoadFirmware; Outputline " + Output_Line);

                Count = 0;

                // Polls up to 50 more lines with a 400 ms pause before each, so it waits at least
                // about 20 seconds plus read time before giving up.
                while ((Output_Line.Contains("101567-250") != true) && (Count < 50))
                {
                  
                    _waitHandle.WaitOne(400);
                    Output_Line = ControllerMonitoring.XFECommunication.ReadLine();
                    Count++;
                    TraceHelper.WriteInfo("LoadFirmware; Outputline " + Output_Line);

                }

                // Fail code 2 means the marker never appeared, and the method returns true to
                // signal failure.
                if ((Output_Line.Contains("101567-250") != true) || (Count >= 50))
                {
                    TraceHelper.WriteInfo("LoadFirmware; 101567-250 not found");
                    _loodingFirmware = false;

                    LoadFirmwareChange ChangeEvent = new LoadFirmwareChange(LoadFirmwareChangeType.Fail, Address, 2);
                    NFirmwareLoadEvent.Publish(ChangeEvent);
                    return true;
                }
            }

            // Clears the port buffers so the reply read after NET0 is not a line left over from
            // the marker wait.
            ControllerMonitoring.XFECommunication.ClearPortBuffers();

            ReturnResultUnsuccessful = false;
            StreamReader ReturnLines = new System.IO.StreamReader(FileName);

            TraceHelper.WriteInfo("LoadFirmware; Sending NET0");

            Int32 AddressI = (Int32)Address;
            // The board's enum value is appended in decimal, so a value of 3 sends NET03 followed
            // by a newline. The reply must contain OK, or the load fails with code 3.
            ControllerMonitoring.XFECommunication.Write("NET0" + AddressI.ToString() + "\n");
            _waitHandle.WaitOne(400);

            Output_Line = ControllerMonitoring.XFECommunication.ReadLine();
            TraceHelper.WriteInfo("LoadFirmware; Outputline " + Output_Line);

            if (Output_Line.Contains("OK") != true)
            {
                ReturnLines.Close();
                ReturnLines.Dispose();
                TraceHelper.WriteInfo("LoadFirmware; OK Not found");

                _loodingFirmware = false;

                LoadFirmwareChange ChangeEvent = new LoadFirmwareChange(LoadFirmwareChangeType.Fail, Address, 3);
                NFirmwareLoadEvent.Publish(ChangeEvent);
                return true;
            }

            // Resets any InstrumentLoaderEvent listener to position 0 of 0 before erasing.
            doInstrumentLoaderProgress(0, 0);

            TraceHelper.WriteInfo("LoadFirmware; Sending Erase");

            ControllerMonitoring.XFECommunication.Write("ERASE\r");
            _waitHandle.WaitOne(400);

            Output_Line = ControllerMonitoring.XFECommunication.ReadLine();

            // Fail code 9 when the erase is not acknowledged.
            if (Output_Line.Contains("Erasing Flash") != true)
            {
                ReturnLines.Close();
                ReturnLines.Dispose();
                TraceHelper.WriteInfo("LoadFirmware; Erasing Flash Not found");

                _loodingFirmware = false;

                LoadFirmwareChange ChangeEvent = new LoadFirmwareChange(LoadFirmwareChangeType.Fail, Address, 9);
                NFirmwareLoadEvent.Publish(ChangeEvent);
                return true;
            }

            // Fixed ten-second pause while the flash erase runs, before polling for its OK.
            _waitHandle.WaitOne(10000);

            Boolean GotStart = true;

            Count = 0;

            // Reads up to 50 lines, 400 ms apart, and stops after the first one that contains OK.
            while ((GotStart == true) && (Count < 50))
            {
                Output_Line = ControllerMonitoring.XFECommunication.ReadLine();

                if (Output_Line.Contains("OK") == true)
                {
                    GotStart = false;
                }
                _waitHandle.WaitOne(400);
                Count++;
            }

            if ((Output_Line.Contains("OK") != true) || (Count >= 50))
            {
                TraceHelper.WriteInfo("LoadFirmware; OK Not Found");

                _loodingFirmware = false;
                // Fail code 11 when the poll count ran out, code 10 otherwise.
                if (Count >= 50)
                {
                    LoadFirmwareChange ChangeEvent2 = new LoadFirmwareChange(LoadFirmwareChangeType.Fail, Address, 11);
                    NFirmwareLoadEvent.Publish(ChangeEvent2);
                }
                else
                {
                    LoadFirmwareChange ChangeEvent = new LoadFirmwareChange(LoadFirmwareChangeType.Fail, Address, 10);
                    NFirmwareLoadEvent.Publish(ChangeEvent);
                }
                return true;
            }

            Int32 Counter = 0;
            List<string> s = new List<string>();

            String L;
            // Reads the whole file into memory before sending anything; Counter ends equal to the
            // number of lines.
            do
            {
                L = ReturnLines.ReadLine();
                if(L == null)
                {
                    break;
                }
                s.Add(L);
                Counter++;
            } while (L != null);

            ReturnLines.Close();
            ReturnLines.Dispose();

            // Start carries the total line count so listeners can size their progress display.
            LoadFirmwareChange NChangeEvent = new LoadFirmwareChange(LoadFirmwareChangeType.Start, Address, s.Count());
            NFirmwareLoadEvent.Publish(NChangeEvent);

            Output_Line = "";
            // The same event object is reused for every Progress publish, with Info set to the
            // current line index, so subscribers that keep a reference will see it change.
            NChangeEvent.Type = LoadFirmwareChangeType.Progress;
            for (int i = 0; i < s.Count(); i++)
            {
                NChangeEvent.Info = i;
                NFirmwareLoadEvent.Publish(NChangeEvent);

                L = s[i];
                // Reports the zero-based line index against the total line count, including lines
                // that are not sent.
                doInstrumentLoaderProgress(i, Counter);

                // Lines beginning "S0" are not sent. Only the first two characters are checked.
                if ((L.Length < 2) || (L[0] != 'S') || (L[1] != '0'))
                {
                    TraceHelper.WriteInfo("LoadFirmware; Writing " + L);

                    // Buffers are cleared before each line and no per-line reply is read; only one
                    // reply after the last line is checked.
                    ControllerMonitoring.XFECommunication.ClearPortBuffers();
                    ControllerMonitoring.XFECommunication.Write(L);
                    
                }
            }

            // The final reply must contain OK, or the load fails with code 12 and returns true.
            Output_Line = ControllerMonitoring.XFECommunication.ReadLine();

            if (Output_Line.Contains("OK") != true)
            {
                ReturnResultUnsuccessful = true;
            }

            TraceHelper.WriteInfo("LoadFirmware; returning " + ReturnResultUnsuccessful.ToString());

            _loodingFirmware = false;

            if (ReturnResultUnsuccessful == true)
            {
                LoadFirmwareChange ChangeEvent2 = new LoadFirmwareChange(LoadFirmwareChangeType.Fail, Address, 12);
                NFirmwareLoadEvent.Publish(ChangeEvent2);
            }
            else
            {
                // Success carries code 1, and LoadFirmware then returns false.
                LoadFirmwareChange ChangeEvent = new LoadFirmwareChange(LoadFirmwareChangeType.Success, Address, 1);
                NFirmwareLoadEvent.Publish(ChangeEvent);
            }
            LoadingFirmware = false;
            return ReturnResultUnsuccessful;

        }

        #endregion Load Firmware
        #region Events

        /// <summary>
        /// A plain .NET event alongside FirmwareLoadEvent, carrying progress only.
        /// </summary>
        public delegate void InstrumentLoaderEventHandler(Object sender, XFE_InstrumentLoaderEventArgs args);

        public event InstrumentLoaderEventHandler InstrumentLoaderEvent;

        /// <summary>
        /// Raises InstrumentLoaderEvent on the calling thread with the line index and total. Does
        /// nothing when no handler is attached.
        /// </summary>
        public void doInstrumentLoaderProgress(int Position,int Count)
        {

            if (InstrumentLoaderEvent != null)
            {

                var evt = new XFE_InstrumentLoaderEventArgs(Position,Count);
                InstrumentLoaderEvent(this, evt);               
            }
        }

        #endregion Events

    }

    /// <summary>
    /// This is to support the firmware loader view render progress monitoring when loading a name firmware file.
    /// </summary>
    public class XFE_InstrumentLoaderEventArgs : EventArgs, IInstrumentLoaderEvent
    {
        /// <summary>
        /// Values are fixed at construction. This class passes the line index as Position and the
        /// total as Count, both 0 before the erase.
        /// </summary>
        private Int32 _Position;
        private Int32 _Count;

        public XFE_InstrumentLoaderEventArgs(Int32 Position, Int32 Count)
        {
            _Position = Position;
            _Count = Count;
        }

        public Int32 Position
        {
            get { return _Position; }
        }

        public Int32 Count
        {
            get { return _Count; }
        }
    }

#pragma warning restore CS1591 // xml documentation warning
}
