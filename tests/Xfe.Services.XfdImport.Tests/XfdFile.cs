// Test data: writes an older 96-well data file (XFD) in the layout the importer reads, field by field.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Xfe.Services.XfdImport.Tests
{
    /// <summary>
    /// A 96-well (8 x 12) XFD file: file version 3.4, calibration 1.4 (O2 and pH), ticks 2.2 holding
    /// the full cycle (pH and O2), configuration 3.3 (its well layout is 24 wells), time events 1.1.
    /// Every signal is <see cref="Signal"/> of its array, tick and well, so a reader can tell where
    /// each value came from.
    /// </summary>
    internal sealed class XfdFile
    {
        /// <summary>
        /// Written as the file's first field. Tests can put another value in Magic to write a file
        /// with a different one.
        /// </summary>
        public const int Magic96 = 1180194932;
        public const int Rows = 8;
        public const int Columns = 12;
        /// <summary>
        /// Every grid written per tick holds this many ints, one per well.
        /// </summary>
        public const int Wells = Rows * Columns;

        // The signal arrays of a tick, numbered as Signal() numbers them.
        public const int S2_O2 = 4, RefPH_On = 5, RefPH_Off = 6, RefO2_On = 7, RefO2_Off = 8,
            S2_PH_Light = 11, S2_PH_Dark = 12, S2_O2_Light = 15, S2_O2_Dark = 16, S2_PH = 3;

        /// <summary>
        /// Every time in the file derives from this start: tick times, the calibration time 20
        /// minutes earlier, the time events around it and the media and plating dates.
        /// </summary>
        public static readonly DateTime Started = new DateTime(2015, 3, 2, 10, 0, 0);

        public int Magic = Magic96;
        public int ProfileType;
        /// <summary>
        /// The number of ticks actually written. Setting WrittenTickCount to something else makes
        /// the header disagree with the body.
        /// </summary>
        public int TickCount = 3;
        /// <summary>The tick count written into the file; by default the ticks that follow.</summary>
        public int? WrittenTickCount;
        /// <summary>
        /// Only the O2 sensor uses this count, while pH always gets Wells. A smaller value gives an
        /// O2 calibration covering fewer wells than the plate has.
        /// </summary>
        public int O2WellCount = Wells;
        public int O2CalcMethod;
        public string PlateType = "V";
        public double AtmosphericPressure = 755.5;
        /// <summary>
        /// Each span is a start and end tick, and ToBytes writes each pair twice in a row.
        /// </summary>
        public List<int[]> RateSpans = new List<int[]> { new[] { 0, 1 }, new[] { 2, 2 } };
        /// <summary>
        /// Indexes 0 and 95, the first and last of the 96 wells.
        /// </summary>
        public int[] BackgroundWells = { 0, 95 };
        public int[] GroupWells = { 1, 2, 13 };
        public double O2FileFo = 0.214, O2FileKsv = 0.0217, DirectKsvC1 = 48000, DirectKsvC2 = 0.019;
        /// <summary>
        /// Index of the O2 well whose calibration emission is written 4 % above target. BadPhWell
        /// of -1 matches no index, so pH has no such well by default.
        /// </summary>
        public int BadO2Well = 5;
        public int BadPhWell = -1;
        /// <summary>Writes one running medium, used by every well, into the media table.</summary>
        public bool RunningMedium;

        public static int Signal(int array, int tick, int well)
        {
            // Packs array, tick and well into one int. For example, array 4, tick 2, well 13 gives
            // 400000 + 2000 + 13 = 402013. Values stay distinct while wells are below 1000 and
            // ticks below 100.
            return array * 100000 + tick * 1000 + well;
        }

        public static DateTime TickTime(int tick)
        {
            // Ticks are six minutes apart, so tick 2 falls at 10:12.
            return Started.AddMinutes(6 * tick);
        }

        /// <summary>
        /// Returns the path so a caller can write and use the file in one expression.
        /// </summary>
        public string WriteTo(string path)
        {
            File.WriteAllBytes(path, ToBytes());
            return path;
        }

        public byte[] ToBytes()
        {
            var stream = new MemoryStream();
            // ASCII only affects char data. Strings are never written with Write(string) here;
            // they go through Text as fixed-size byte blocks.
            using (var w = new BinaryWriter(stream, Encoding.ASCII))
            {
                // Field order and type are the layout: int and float take 4 bytes, double 8, bool
                // 1. Changing either shifts every later field.
                w.Write(Magic);
                // The file version is a double, as are the section versions below.
                w.Write(3.4);
                w.Write(0);                 // recalculating
                w.Write(0); w.Write(0);     // software mode (none of those that override), export mode
                w.Write(ProfileType);
                WriteCalibration(w);
                w.Write(Started.ToOADate());
                w.Write(WrittenTickCount ?? TickCount);
                for (int t = 0; t < TickCount; t++)
                {
                    WriteTick(w, t);
                }
                // A count of zero, so no second list of ticks follows.
                w.Write(0);                 // second tick list
                w.Write(AtmosphericPressure);
                w.Write(RateSpans.Count);
                foreach (var span in RateSpans)
                {
                    // Each span's start and end are written twice.
                    w.Write(span[0]); w.Write(span[1]); w.Write(span[0]); w.Write(span[1]);
                }
                WriteConfiguration(w);
                WriteTimeEvents(w);
                w.Write(BackgroundWells.Length);
                foreach (var well in BackgroundWells) w.Write(well);
                w.Write(0);                 // temperature correction statistics
                w.Write(0);                 // data set
                w.Write(O2CalcMethod);
                // The same method is written again as the original method.
                w.Write(O2CalcMethod);      // original method
                w.Write(false);             // leak correction
                w.Write(1); w.Write(0); w.Write(0);   // visible, average, active profile
                w.Write(0);                 // rate calculation mode
                w.Write(0);                 // display configurations
                w.Write(false); w.Write(false); w.Write(false);
                w.Write(O2FileFo);          // F0
                w.Write(0.55);              // fo1 (CO)
                w.Write(0.33);              // target emission (COb)
                w.Write(O2FileKsv);
                // Seven rows of five doubles, row i holding 0.1i to 0.5i. For example, row 3 is
                // 0.3, 0.6, 0.9, 1.2 and 1.5.
                for (int i = 0; i < 7; i++)
                {
                    w.Write(0.1 * i); w.Write(0.2 * i); w.Write(0.3 * i); w.Write(0.4 * i); w.Write(0.5 * i);
                }
                w.Write(700.0); w.Write(1.0); w.Write(300.0); w.Write(250.0); w.Write(40.0); w.Write(20.5);
                // 64 zero bytes of padding.
                w.Write(new byte[64]);
                w.Write(0);                 // export parameters
                w.Write(4);                 // ports
            }
            // ToArray still works after the writer has disposed the stream, because a closed
            // MemoryStream keeps its buffer for ToArray.
            return stream.ToArray();
        }

        private void WriteCalibration(BinaryWriter w)
        {
            // An int 0 and then the version 1.4 as a double open the section. Configuration and
            // its parts follow the same pattern, while ticks and time events begin with their
            // version alone.
            w.Write(0);
            w.Write(1.4);
            w.Write(0);                     // instrument type
            // Two sensors follow: type 0 for O2 with target 5000 and type 1 for pH with target
            // 3000.
            w.Write(2);
            WriteSensor(w, 0, O2WellCount, 5000.0);
            WriteSensor(w, 1, Wells, 3000.0);
            for (int i = 0; i < 3; i++) w.Write(0.0);
            for (int i = 0; i < 3; i++) w.Write(0);
            w.Write(0.05); w.Write(0.05);   // validity
            w.Write(0);
            w.Write(0); w.Write(0f); w.Write(0); w.Write(0); w.Write(0f); w.Write(0); w.Write(0f); w.Write(0); w.Write(0f);
            for (int i = 0; i < 4; i++) w.Write(0.0);
            w.Write(0); w.Write(0f); w.Write(0); w.Write(0); w.Write(0f);
            w.Write(0);
            for (int i = 0; i < 6; i++) w.Write(0.0);
            w.Write(0);
            w.Write(0f); w.Write(0);
            for (int i = 0; i < 7; i++) w.Write(0.0);
            w.Write(0);
        }

        private void WriteSensor(BinaryWriter w, int type, int wells, double target)
        {
            w.Write(type);
            w.Write(wells);
            // The column count, followed after the well table by one gain value of 7 per column.
            w.Write(Columns);
            for (int i = 0; i < wells; i++)
            {
                // Per-well values depend on sensor and index. O2 well 3 gets reference delta 13
                // and LED level 1003; pH well 3 gets 13 and 1503.
                w.Write(10 + i);            // initial reference delta
                w.Write(1000 + type * 500 + i);   // LED level
            }
            for (int i = 0; i < Columns; i++) w.Write(7);
            for (int i = 0; i < wells; i++)
            {
                w.Write(true);
                // One O2 well (and one pH well, if set) is 4 % off its target.
                w.Write(i == (type == 0 ? BadO2Well : BadPhWell) ? target * 1.04 : target);
                // Each well entry is a valid flag, its emission, an int 0 and 1.0.
                w.Write(0);
                w.Write(1.0);
            }
            // The calibration is dated 20 minutes before the run starts.
            w.Write(Started.AddMinutes(-20).ToOADate());
            w.Write(true);
            w.Write(target);
            w.Write(15);
            // 512 zero bytes.
            w.Write(new byte[512]);
            w.Write(1.5); w.Write(2.5); w.Write(3.5); w.Write(4.5);   // gain curve
            w.Write(0.0);                   // calibration value
            // Both sensors get the same DirectKsvC1 and DirectKsvC2, followed by two zero doubles
            // here and eight more after.
            w.Write(DirectKsvC1); w.Write(DirectKsvC2); w.Write(0.0); w.Write(0.0);
            for (int i = 0; i < 8; i++) w.Write(0.0);
        }

        private void WriteTick(BinaryWriter w, int t)
        {
            w.Write(2.2);
            w.Write(TickTime(t).ToOADate());
            // Rows and columns appear twice, before and after the cycle type.
            w.Write(Rows); w.Write(Columns);
            w.Write(0);                     // full cycle: pH and O2
            w.Write(Rows); w.Write(Columns);
            // The first eight grids, whose order is part of the layout: arrays 1 and 2, then pH,
            // O2 and the four reference arrays.
            foreach (int array in new[] { 1, 2, S2_PH, S2_O2, RefPH_On, RefPH_Off, RefO2_On, RefO2_Off })
            {
                WriteGrid(w, array, t);
            }
            w.Write(0);                     // action
            // Every well is marked valid with an int 1.
            for (int i = 0; i < Wells; i++) w.Write(1);   // valid wells
            w.Write(36.5);                  // temperature
            // The second eight grids: arrays 9 and 10, pH light and dark, 13 and 14, then O2 light
            // and dark.
            foreach (int array in new[] { 9, 10, S2_PH_Light, S2_PH_Dark, 13, 14, S2_O2_Light, S2_O2_Dark })
            {
                WriteGrid(w, array, t);
            }
            w.Write(false);                 // no extra arrays
            // Rises 0.1 per tick: 37.0, 37.1 and 37.2 for the three default ticks.
            w.Write(37.0 + t * 0.1);        // tray temperature
        }

        private static void WriteGrid(BinaryWriter w, int array, int tick)
        {
            for (int well = 0; well < Wells; well++)
            {
                // One int per well, each naming its own array, tick and well through Signal.
                w.Write(Signal(array, tick, well));
            }
        }

        private void WriteConfiguration(BinaryWriter w)
        {
            w.Write(0);
            w.Write(3.3);
            // description 2.2
            w.Write(0);
            w.Write(2.2);
            // Text fields are fixed 256-byte blocks unless a size is given; the notes take 16384.
            Text(w, "tech"); Text(w, "Project X"); Text(w, "P-7"); Text(w, "Mito Stress");
            Text(w, "Notes of the run", 16384);
            Text(w, "Dr. Who"); Text(w, "Biology");
            Text(w, "Plate 1"); w.Write(1);
            Text(w, "XF96-0042");
            Text(w, "Company"); Text(w, "result.xls");
            Text(w, "1.4.2.1"); Text(w, "dll1"); Text(w, "dll2");
            w.Write(1f); w.Write(1f); w.Write(1f); w.Write(1f);
            // protocol: calibrate, 3 x (mix, measure), inject port A, 2 x (mix, measure)
            var commands = new[]
            {
                new[] { 0, 0, 0 }, new[] { 11, 0, 0 }, new[] { 10, 0, 0 }, new[] { 9, 0, 0 },
                new[] { 3, 3, 0 }, new[] { 2, 180, 0 }, new[] { 1, 180, 0 }, new[] { 4, 0, 4 },
                new[] { 6, 0, 0 },
                new[] { 3, 2, 0 }, new[] { 2, 180, 0 }, new[] { 1, 120, 0 }, new[] { 4, 0, 9 },
            };
            // Thirteen commands, each three ints plus two zero ints, so 20 bytes per command.
            w.Write(commands.Length);
            foreach (var c in commands)
            {
                w.Write(c[0]); w.Write(c[1]); w.Write(c[2]); w.Write(0); w.Write(0);
            }
            w.Write(0);                     // protocol marks
            for (int i = 0; i < 24; i++)
            {
                // Twenty-four entries, each two zero ints and an empty 256-byte text.
                w.Write(0); w.Write(0); Text(w, "");
            }
            w.Write(1);                     // one group
            Text(w, "Control");
            w.Write(0x00336699);
            // The group's well count and then its indexes, by default wells 1, 2 and 13.
            w.Write(GroupWells.Length);
            foreach (var well in GroupWells) w.Write(well);
            for (int i = 0; i < 4; i++)
            {
                w.Write(0f); w.Write(0f); Text(w, ""); Text(w, "");
            }
            w.Write(0);                     // measurement type
            w.Write(0); w.Write(0); w.Write(0); w.Write(0);
            w.Write(0);                     // plate type: 96 wells
            // display 1.0
            w.Write(0); w.Write(1.0); w.Write(0);
            w.Write(0f); w.Write(0f); w.Write(0f); w.Write(0f);
            w.Write(new byte[16]);
            w.Write(3); w.Write(0); w.Write(1);   // O2 rate: average, offset, technique
            w.Write(9.9f);                  // O2 rate volume
            // cells 1.0, none
            w.Write(0); w.Write(1.0); w.Write(0);
            // compounds 1.1, none
            w.Write(0); w.Write(1.1); w.Write(0);
            // media 1.2, none or one running medium
            w.Write(0); w.Write(1.2); w.Write(0); w.Write(RunningMedium ? 1 : 0); w.Write(0);
            // With RunningMedium, one medium record follows: six texts, a double, a date, two
            // floats of 7.4, four zero floats and a vendor text.
            if (RunningMedium)
            {
                Text(w, "DMEM"); Text(w, "base"); Text(w, "type"); Text(w, "LOT-9");
                Text(w, "Glucose 10 mM"); Text(w, "Medium Maker");
                w.Write(0.0); w.Write(Started.AddDays(-2).ToOADate()); w.Write(7.4f); w.Write(7.4f);
                w.Write(0f); w.Write(0f); w.Write(0f); w.Write(0f);
                Text(w, "Vendor");
            }
            // With a medium, Wells (96) is written as the layout size and 3 * Wells = 288 entries
            // of int, float, int follow. Without one, both are zero.
            w.Write(RunningMedium ? Wells : 0);   // layout size
            for (int i = 0; i < (RunningMedium ? 3 * Wells : 0); i++)
            {
                w.Write(0); w.Write(0f); w.Write(0);
            }
            // plating 1.0
            w.Write(0); w.Write(1.0); Text(w, "plating.xfp"); Text(w, "Plater"); w.Write(Started.AddDays(-1).ToOADate());
            // consumables 2.0
            w.Write(0); w.Write(2.0);
            Text(w, "CART-BC"); Text(w, "CS-1"); Text(w, "CL-2"); Text(w, "CT");
            // Four entries, each an empty text, four zero doubles and an int.
            for (int i = 0; i < 4; i++)
            {
                Text(w, "");
                for (int j = 0; j < 4; j++) w.Write(0.0);
                w.Write(0);
            }
            // PlateType is written as a text field, so tests can vary it through the public field.
            Text(w, "PLATE-BC"); Text(w, "PS-3"); Text(w, "PL-4"); Text(w, PlateType); Text(w, "N");
            w.Write(2.4);                   // O2 buffer capacity
            w.Write(0); w.Write(0);         // baseline source and rate
        }

        private static void WriteTimeEvents(BinaryWriter w)
        {
            // Version 1.1 and then three events. Each is an int kind, a time relative to Started
            // (10 minutes before, at the start, 20 minutes after) and an empty text.
            w.Write(1.1);
            w.Write(3);
            foreach (var e in new[] { new[] { 10, -10 }, new[] { 1, 0 }, new[] { 6, 20 } })
            {
                w.Write(e[0]);
                w.Write(Started.AddMinutes(e[1]).ToOADate());
                Text(w, "");
            }
        }

        private static void Text(BinaryWriter w, string text, int size = 256)
        {
            // GetBytes fills a zeroed buffer, so shorter text is followed by zero bytes. Text
            // longer than size makes GetBytes throw an ArgumentException, and characters outside
            // ASCII become '?'.
            var bytes = new byte[size];
            Encoding.ASCII.GetBytes(text, 0, text.Length, bytes, 0);
            w.Write(bytes);
        }
    }
}
