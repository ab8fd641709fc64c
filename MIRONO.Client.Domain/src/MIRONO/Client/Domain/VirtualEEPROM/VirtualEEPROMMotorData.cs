/*
 * Stores motor settings as plain properties: X positions, a Z main value with several Z offsets,
 * two Z currents, a door time and mix values. The class computes nothing from them. Each offset is
 * stored as given and is never combined with ZMain here, and no range is checked.
 */
namespace MIRONO.Client.Domain.VirtualEEPROM
{
    public class VirtualEEPROMMotorData
    {

        /// <summary>
        /// Position and mix values are long, while the door time and the two Z currents are int.
        /// </summary>
        private long _Xmeasure;
        private long _XLoad;
        private long _XBarcode;
        private long _Zmain;
        private long _ZmeasureOffset;
        private long _ZloadOffset;
        private long _ZstripOffset;
        private long _ZwaitOffset;
        private long _ZinjectOffset;
        private long _ZbottomMixOffset;
        private int _maxOpenDoorTime;
        private int _ZstallCurrent;
        private int _ZoperationCurrent;
        private long _mixDwellTime;
        private long _mixStrokeLength;
        private long _mixSpeed;
        



        /// <summary>
        /// Property names use capitals, such as XMeasure and ZMain, while the fields use other
        /// casing, such as _Xmeasure and _Zmain. Refer to these values by the property names.
        /// </summary>
        public long XMeasure
        {
            get{return _Xmeasure;}
            set{_Xmeasure = value;}
        }
        public long XLoad
        {
            get { return _XLoad; }
            set{_XLoad = value;}
        }
        public long XBarcode
        {
            get { return _XBarcode; }
            set{_XBarcode = value;}
        }
        public long ZMain
        {
            get { return _Zmain; }
            set{_Zmain = value;}
        }
        public long ZMeasureOffset
        {
            get { return _ZmeasureOffset; }
            set{_ZmeasureOffset = value;}
        }
        public long ZLoadOffset
        {
            get { return _ZloadOffset; }
            set { _ZloadOffset = value; }
        }
        public long ZStripOffset
        {
            get { return _ZstripOffset; }
            set { _ZstripOffset = value; }
        }
        public long ZWaitOffset
        {
            get { return _ZwaitOffset; }
            set { _ZwaitOffset = value; }
        }
        public long ZInjectOffset
        {
            get { return _ZinjectOffset; }
            set { _ZinjectOffset = value; }
        }
        public long ZBottomMixOffset
        {
            get { return _ZbottomMixOffset; }
            set { _ZbottomMixOffset = value; }
        }
        public int MaxOpenDoorTime
        {
            get { return _maxOpenDoorTime; }
            set { _maxOpenDoorTime = value; }
        }
        /// <summary>
        /// Stall and operation currents are separate values; nothing here keeps one above or below
        /// the other.
        /// </summary>
        public int ZStallCurrent { 
            get { return  _ZstallCurrent; }
            set {  _ZstallCurrent = value;}
        }
        public int ZOperationCurrent { 
            get { return _ZoperationCurrent; }
            set { _ZoperationCurrent = value;}
        }

        /// <summary>
        /// The three mix values are independent; setting one does not adjust the others.
        /// </summary>
        public long MixDwellTime
        {
            get { return _mixDwellTime; }
            set { _mixDwellTime = value; }
        }
        public long MixStrokeLength
        {
            get { return _mixStrokeLength; }
            set { _mixStrokeLength = value; }
        }
        public long MixSpeed
        {
            get { return _mixSpeed; }
            set { _mixSpeed = value; }
        }

    }
}
