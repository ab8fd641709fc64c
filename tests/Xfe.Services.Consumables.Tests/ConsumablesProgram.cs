using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Threading;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xfe.Services.Consumables;

namespace Xfe.Services.Consumables.Tests
{
    /// <summary>
    /// The consumables part as the program joins it: a MEF container over its assembly, with the
    /// configuration service naming the plate and cartridge definition folders (here one temporary
    /// folder, empty unless a test writes a file to it). The services read their catalogues in the
    /// background at start, as in the program; the program is ready once the built-in types are in.
    /// </summary>
    internal sealed class ConsumablesProgram : IDisposable
    {
        private readonly CompositionContainer _container;

        public string Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        public IXfePlateService Plates { get; }
        public IXfeCartridgeService Cartridges { get; }

        public ConsumablesProgram(Action<string> writeDefinitions = null)
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            writeDefinitions?.Invoke(Folder);
            var configuration = new Mock<IConfigurationService>();
            configuration.Setup(c => c.Get<string>(ConfigurationSetting.PlateDefinitionsFolder)).Returns(Folder);
            configuration.Setup(c => c.Get<string>(ConfigurationSetting.PathCartridge)).Returns(Folder);
            _container = new CompositionContainer(new AssemblyCatalog(typeof(XfePlateService).Assembly));
            var batch = new CompositionBatch();
            batch.AddExportedValue(configuration.Object);
            _container.Compose(batch);
            Plates = _container.GetExportedValue<IXfePlateService>();
            Cartridges = _container.GetExportedValue<IXfeCartridgeService>();
            SpinWait.SpinUntil(() => Plates.IsPlateTypeAvailable("V") && Cartridges.IsCartridgeTypeAvailable("W"), 5000);
        }

        public void Dispose()
        {
            _container.Dispose();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
