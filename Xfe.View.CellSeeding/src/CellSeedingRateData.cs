/*
 * Holds one cell line's seeding row: its group, density, and OCR and ECAR rates with their
 * standard deviations. Only the four rate properties raise change notifications, through the Prism
 * NotificationObject base, and only when the value differs, while CellLine, Group, GroupName,
 * Density and GroupColor raise nothing. GroupBrush is rebuilt from GroupColor via ColorHelper on
 * every read.
 */
using Microsoft.Practices.Prism.ViewModel;
using System;
using System.Windows.Media;
using MIRONO.Infrastructure.Helpers;

namespace Xfe.View.CellSeeding
{
    public class CellSeedingRateData : NotificationObject, IDisposable
    {
        private double _ocr;
        private double _ocrsd;
        private double _ecar;
        private double _ecarsd;

        private byte[] _groupColor;

        public string CellLine { get; set; }

        public int Group { get; set; }

        public string GroupName { get; set; }

        public Brush GroupBrush => ColorHelper.GetBrushFromRGB(GroupColor);
        public byte[] GroupColor
        {
            get { return _groupColor; }
            set
            {
                _groupColor = value;
            }
        }

        public double Density { get; set; }

        public double OCR
        {
            get { return _ocr; }
            set
            {
                // double.Epsilon is the smallest positive double, so this acts as an
                // exact-equality test: setting 5.0 over 5.0 raises nothing, while 5.0000001 over
                // 5.0 stores and notifies.
                if (Math.Abs(_ocr - value) < double.Epsilon) return;

                _ocr = value;
                RaisePropertyChanged(() => OCR);
            }
        }

        public double OCRSD
        {
            get { return _ocrsd; }
            set
            {
                if (Math.Abs(_ocrsd - value) < double.Epsilon) return;

                _ocrsd = value;
                RaisePropertyChanged(() => OCRSD);
            }
        }

        public double ECAR
        {
            get { return _ecar; }
            set
            {
                if (Math.Abs(_ecar - value) < double.Epsilon) return;

                _ecar = value;
                RaisePropertyChanged(() => ECAR);
            }
        }

        public double ECARSD
        {
            get { return _ecarsd; }
            set
            {
                if (Math.Abs(_ecarsd - value) < double.Epsilon) return;

                _ecarsd = value;
                RaisePropertyChanged(() => ECARSD);
            }
        }

        public void Dispose()
        {
            // Only the colour reference is cleared; the rate and density values stay readable
            // after disposal.
            GroupColor = null;
        }
    }
}
