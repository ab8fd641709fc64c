/*
 * Reads the tick range of an experiment and of its oxygen signal, whose layout depends on the file
 * version and on whether the file is XF96 or XF24. Fields missing from older layouts fall back to
 * the overall experiment range, so every branch sets all four values.
 */
namespace Xfe.Services.XfdImport
{
    public class XFDRateInfo
    {
        public long FirstTick;                                             // first tick in experiment
        public long LastTick;                                              // last tick in experiment
        public long O2LevelFirstTick;                                      // first tick of the oxygen signal array
        public long O2LevelLastTick;                                       // last tick of the oxygen signal array

        public void Import(XFDBinaryReader _Reader, double dVersionNumber, bool isxf96 = true)
        {
            if (isxf96)
            {
                FirstTick = _Reader.ReadInt32();
                LastTick = _Reader.ReadInt32();
                O2LevelFirstTick = _Reader.ReadInt32();
                // XF96 files up to version 1.9 read the O2 first tick but then overwrite it with
                // FirstTick below; the read still advances the stream.
                if (dVersionNumber > 1.9)
                {
                    O2LevelLastTick = _Reader.ReadInt32();
                }
                else
                {
                    O2LevelFirstTick = FirstTick;
                    O2LevelLastTick  = LastTick;
                }
            }
            else
            {
                //XF24 clippings

                FirstTick = _Reader.ReadInt32();
                LastTick = _Reader.ReadInt32();

                // XF24 versions 1.6 to 5.5 store a 32-bit field here that is skipped; e.g. version
                // 3.0 reads it, discards it and reuses FirstTick.
                if ((dVersionNumber >= 1.6) && (dVersionNumber <= 5.5))
                {
                    int iUnused = _Reader.ReadInt32();
                    O2LevelFirstTick = FirstTick;
                }
                else if (dVersionNumber < 1.6)
                {
                    O2LevelFirstTick = FirstTick;
                }
                else
                {
                    O2LevelFirstTick = _Reader.ReadInt32();
                }

                if (dVersionNumber > 5.5)
                {
                    O2LevelLastTick = _Reader.ReadInt32();
                }
                else
                {
                    O2LevelLastTick = LastTick;
                }
            }
        }
    }
}
