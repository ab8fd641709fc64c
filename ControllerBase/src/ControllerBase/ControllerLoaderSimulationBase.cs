/*
 * Runs a firmware download against a controller board with no device traffic. LoadFirmware reads
 * the whole file into memory and then walks it line by line. It reports progress through a Prism
 * FirmwareLoadEvent on the shared EventAggregator and through the plain InstrumentLoaderEvent,
 * pausing 100 ms per line. PrepareLoadFirmwareOnBoard raises the LoadingFirmware flag and
 * LoadFirmware clears it at the end, so the flag is true between a prepare call and the end of the
 * next load. Both operations return false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain;

using System.Threading;
using MIRONO.Infrastructure;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Events;
using System.IO;
using ControllerBase;

using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Diagnostics;

namespace ControllerBase
{
    public abstract class ControllerLoaderSimulationBase : IControllerLoader
    {
        private EventWaitHandle _waitHandle = new ManualResetEvent(false);
        /// <summary>
        /// True from PrepareLoadFirmwareOnBoard until LoadFirmware finishes walking the file; the
        /// public setter also lets callers change it directly.
        /// </summary>
        private bool _loodingFirmware;

        private IControllerMonitoring _controllerMonitoring;

        /// <summary>
        /// Public field set by the constructor; LoadFirmware looks up FirmwareLoadEvent through it,
        /// so it must be non-null before a load.
        /// </summary>
        public IEventAggregator EventAggregator;

        public ControllerLoaderSimulationBase(IControllerMonitoring InstMonitoring, IEventAggregator eventAggregator)
        {
            _loodingFirmware = false;
            _controllerMonitoring = InstMonitoring;
            EventAggregator = eventAggregator;
        }

        public IControllerMonitoring ControllerMonitoring
        {
            get
            {
                return _controllerMonitoring;
            }
        }

        public bool LoadingFirmware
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

        /// <summary>
        /// Only logs and sets LoadingFirmware; no file or board is touched here, and the result is
        /// always false.
        /// </summary>
        public virtual bool PrepareLoadFirmwareOnBoard(BoardAddress Board, string FileName)
        {
            TraceHelper.WriteInfo("PrepareLoadFirmwareOnBoard;");

            LoadingFirmware = true;

            return false;
        }

        public virtual bool LoadFirmware(BoardAddress Address, string FileName, bool ForcePowerCycle = false)
        {
            string line;
            int i = 0;
            // The whole file is read before any event is published, so a missing or unreadable
            // file throws here and no StartLoading is ever sent; i ends equal to list.Count.
            StreamReader file = new StreamReader(FileName);
            List<string> list = new List<string>();
            while ((line = file.ReadLine()) != null)
            {
                list.Add (line);
                i += 1;
            }
            file.Close();
            file.Dispose();

            //loaderChange event
            FirmwareLoadEvent loaderChange = EventAggregator.GetEvent<FirmwareLoadEvent>();
            //Create loader data
            LoadFirmwareChange loaderData = new LoadFirmwareChange(LoadFirmwareChangeType.StartLoading, Address, list.Count());
            //publish event
            loaderChange.Publish(loaderData);
            // Info carries the zero-based line index: for a three-line file, StartLoading reports
            // 3 and the Loading events report 0, 1 and 2.
            loaderData.Type = LoadFirmwareChangeType.Loading;

            for (int j = 0; j < list.Count(); j += 1)
            {
                loaderData.Info = j;
                //publish event
                loaderChange.Publish(loaderData);
                line = list[j];
                // Progress is passed as (index, total), so the last call for a three-line file is
                // (2, 3), never (3, 3).
                doInstrumentLoaderProgress(j, i);

                // Lines beginning with "S0" pass without delay, while every other line, including
                // empty or one-character lines, costs 100 ms; lines "S0..", "S1..", "S9.."
                // therefore sleep twice, about 200 ms.
                if ((line.Length < 2) || (line[0] != 'S') || (line[1] != '0'))
                {
                    // Wait for SCU to process each S line.
                    Thread.Sleep(100);
                }
            }
            // The flag is cleared before EndLoading is published, so handlers of that event
            // already see LoadingFirmware as false.
            LoadingFirmware = false;


            //Create loader data
            LoadFirmwareChange end = new LoadFirmwareChange(LoadFirmwareChangeType .EndLoading, Address, 1);
            //publish event
            loaderChange.Publish(end);





            return false;
        }
        public delegate void InstrumentLoaderEventHandler(object sender, XFE_InstrumentLoaderEventArgs args);
        public event InstrumentLoaderEventHandler InstrumentLoaderEvent;
        /// <summary>
        /// Raises InstrumentLoaderEvent only when a handler is attached; handlers run synchronously
        /// on the thread doing the load, so slow handlers lengthen it.
        /// </summary>
        public void doInstrumentLoaderProgress(int Position, int Count)
        {
            if (InstrumentLoaderEvent != null)
            {
                XFE_InstrumentLoaderEventArgs args = new XFE_InstrumentLoaderEventArgs(Position, Count);

                InstrumentLoaderEvent(this, args);
            }
        }
    }
}
