using System;
using System.IO;
using System.Linq;
using Xunit;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Diagnostics;
namespace Controllers.XFe8.Tests
{
    public class DebugTests
    {
        [Fact]
        public void Dbg()
        {
            File.Delete("/tmp/xfe8trace.log");
            TraceHelper.LogFileName = "/tmp/xfe8trace.log"; TraceHelper.Initialize();
            using (Simulator sim = new Simulator().Connect())
            {
                XfeAssay assay = AssayHelper.CreateNewAssay(sim.Manager.CurrentInstrument, true);
                ((CalibrationInstruction)assay.Protocol.Instructions[0]).EqualibrateAfterCalibrate = false;
                AssayHelper.AddMeasurementInstruction(assay, "Baseline", 1, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.FromSeconds(3));
                AssayHelper.AddInjectionInstruction(assay, "Injection A", PortLocations.PORT_A, 1, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.FromSeconds(3));
                DateTime t0 = DateTime.Now;
                sim.Manager.StartAssay(assay);
                bool ok = Simulator.Until(() => sim.Asked(ClientAttentionRequest.End_Assay_Fully, ClientAttentionRequest.End_Assay_After_Error), 120);
                string a = $"ok={ok} t={(DateTime.Now - t0).TotalSeconds} ticks={assay.AssayDataSet.PlateTickDataSets.Count}";
                throw new Exception(a + "\n" + string.Join("\n", sim.Requests.ConvertAll(q => q.ClientAttentionRequest + " " + q.MessageText)));
            }
        }
    }
}
