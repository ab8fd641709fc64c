/*
 * Describes one injection: the contents loaded in a port, the port itself, and a volume with its
 * unit. DeepClone copies the contents list and the port, so a copied injection can be edited
 * without touching the original.
 */
using System.Collections.Generic;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Client.Domain.Assay.Protocol
{
    public class PortInjection : System.IDisposable
    {
        private List<PortContent> _portContents;
        private PortInfo _port;
        private double? _volume;
        private string _volumeUnit;

        public PortInjection()
        {
            PortContents = new List<PortContent>();
            Port = new PortInfo();
        }

        /// <summary>
        /// Unlike the parameterless constructor, this one also sets the port location and a
        /// starting volume of 25, and leaves VolumeUnit null.
        /// </summary>
        public PortInjection(PortLocations portLoc)
        {
            PortContents = new List<PortContent>();
            Port = new PortInfo();
            Port.PortLocation = portLoc;
            Volume = 25;
        }

        /// <summary>
        /// Only empties PortContents; any exception, such as a NullReferenceException when
        /// PortContents has been set to null, goes to ExceptionHelper.HandleException instead of
        /// leaving Dispose.
        /// </summary>
        public void Dispose()
        {
            try
            {
                PortContents.Clear();
            }
            catch (System.Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        public List<PortContent> PortContents
        {
            get { return _portContents; }
            set { _portContents = value; }
        }

        public PortInfo Port
        {
            get { return _port; }
            set { _port = value; }
        }

        public double? Volume
        {
            get { return _volume; }
            set { _volume = value; }
        }

        public string VolumeUnit
        {
            get { return _volumeUnit; }
            set { _volumeUnit = value; }
        }

        /// <summary>
        /// MemberwiseClone carries Volume and VolumeUnit over; the contents list and Port are then
        /// replaced by copies of each entry and of the port.
        /// </summary>
        public object DeepClone()
        {
            var copy = (PortInjection)MemberwiseClone();
            copy.PortContents = new List<PortContent>();
            foreach (var item in PortContents)
            {
                copy.PortContents.Add(item.ShallowClone());
            }
            copy.Port = Port.ShallowClone();
            return copy;
        }
    }
}
