using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.AnalyzeBase.Data
{
    /// <summary>
    /// Saved settings of one visualization tab, written to and read from the session as XML.
    /// </summary>
    public class VisualizationBase : IVisualizationBase
    {
        public VisualizationBase()
        {
            WellsInCalculations = new List<int>();
        }

        /// <summary>
        /// Takes the identity of the live visualization.
        /// </summary>
        public VisualizationBase(IVisualization vm) : this()
        {
            ViewId = vm.ViewId;
            Name = vm.Name;
            TabIndex = vm.TabIndex;
            IsNormalized = vm.IsNormalized;
        }

        /// <summary>
        /// Takes the identity and the wells in calculations of saved data, such as data in an older
        /// format; null leaves the defaults.
        /// </summary>
        public VisualizationBase(IVisualizationBase view) : this()
        {
            if (view == null)
            {
                return;
            }

            ViewId = view.ViewId;
            Name = view.Name;
            TabIndex = view.TabIndex;
            IsNormalized = view.IsNormalized;
            if (view.WellsInCalculations != null)
            {
                WellsInCalculations.AddRange(view.WellsInCalculations);
            }
        }

        public Guid ViewId { get; set; }

        public string Name { get; set; }

        public int TabIndex { get; set; }

        public bool IsNormalized { get; set; }

        public List<int> WellsInCalculations { get; set; }

        /// <summary>
        /// Writes this object as XML in the form of T.
        /// </summary>
        public string Serialize<T>()
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, this);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Reads saved data written by Serialize.
        /// </summary>
        public static T Deserialize<T>(string data) where T : IVisualizationBase
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var reader = new StringReader(data))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        public virtual void Dispose()
        {
        }
    }
}
