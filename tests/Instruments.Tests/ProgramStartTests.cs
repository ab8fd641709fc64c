using System;
using System.Linq;
using CommonServiceLocator;
using ElvaVex;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Services.Configuration.Tests;
using Xunit;

namespace Instruments.Tests
{
    public class ProgramStartTests
    {
        [Fact]
        public void AFirstStartWithTheEightInstrumentParts_FixesTheirDefaults_AndANewAssayTakesTheProtocolDefaults()
        {
            ComposedProgram.RunInstalled(() =>
            {
                Xfe.Tests.Shared.MonoWpfTypes.Register();
                // The real configuration service over the eight instrument parts, as the program's MEF
                // catalog joins them: it loads every part's defaults and runs their FixDefaults.
                using (var program = new ComposedProgram(typeof(RuntimeCalculator).Assembly,
                    typeof(Xfe.Instruments.Xfe24.Xfe24).Assembly, typeof(Xfe.Instruments.Xfe24P.Xfe24P).Assembly,
                    typeof(Xfe.Instruments.Xfe24Ph.Xfe24Ph).Assembly, typeof(Xfe.Instruments.Xfe96.Xfe96).Assembly,
                    typeof(Xfe.Instruments.Xfe96h.XfeInstrumentConfiguration).Assembly, typeof(Xfe.Instruments.RalriVik.RalriVik).Assembly,
                    typeof(Xfe.Instruments.XFp.XFe8InstrumentConfiguration).Assembly, typeof(Xfe.Instruments.XFph.Xfph).Assembly))
                {
                    var configuration = program.Get<IConfigurationService>();
                    // FixDefaults raised the XFp's short mix default of 3 seconds to 120.
                    Assert.Equal("3", configuration.GetDefault("MixTimePE"));
                    Assert.Equal(120, configuration.Get<int>("MixTimePE"));

                    // The instrument type as the program's code finds it, through the service locator.
                    var instrument = ServiceLocator.Current.GetAllInstances<IInstrumentType>().Single(i => i.Id == AppAndInstrumentLocator.Xfe24PGuid);
                    var assay = (XfeAssay)instrument.CreateAssay();

                    var baseline = (MeasurementInstruction)assay.Protocol.Instructions[1];
                    Assert.Equal(3, baseline.LoopCount);
                    Assert.Equal(TimeSpan.FromMinutes(3), baseline.MixTime);
                    Assert.Equal(TimeSpan.FromMinutes(3), baseline.WaitTime);
                    Assert.Equal(TimeSpan.FromMinutes(2), baseline.MeasureTime);
                }
            });
        }
    }
}
