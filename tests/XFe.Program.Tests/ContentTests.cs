using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Client.Domain.Library;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Update;
using MIRONO.Modules.Library.ViewModel;
using Mirono.Services.Content.Listeners;
using Xunit;

namespace XFe.Program.Tests
{
    /// <summary>Content on a drive deployed by the content service the program's start starts.</summary>
    public class ContentTests
    {
        [Fact]
        public void AContentPackageOnADriveIsDeployed() => TheProgram.Run(DeploysAContentPackage);

        [Fact]
        public void ContentOnADriveIsDeployedWhereTheProgramReadsItWhenTheUserSaysYes() => TheProgram.Run(DeploysWhenYes);

        [Fact]
        public void ContentOnADriveIsNotDeployedWhenTheUserSaysNo() => TheProgram.Run(DeploysNothingWhenNo);

        private static void DeploysAContentPackage()
        {
            TheProgram.Start();
            var configuration = TheProgram.Get<IConfigurationService>();
            string drive = Drive();
            using (var file = File.Create(Path.Combine(drive, "XmlContent.shx")))
            {
                new XmlSerializer(typeof(XmlContentPackage)).Serialize(file, new XmlContentPackage
                {
                    Name = "Longer assays",
                    Payload = "<XfeConfigurationData><AssayDurationLimit>4321</AssayDurationLimit></XfeConfigurationData>"
                });
            }

            InsertDrive(drive, () => ((XfeConfigurationData)configuration.InstrumentConfigurationData).AssayDurationLimit == 4321);
        }

        private const string RebootPrompt = "This content update requires a reboot";

        private static void DeploysWhenYes()
        {
            TheProgram.Start();
            // The user says Yes to every import, and No to the reboot that the instrument configuration asks for;
            // a stand-in for the system's shutdown command records whether the program reboots.
            TheProgram.Answers["Question"] = new Func<object[], object>(question => !((string)question[1]).StartsWith(RebootPrompt));
            string bin = Directory.CreateDirectory(Path.GetFullPath("bin")).FullName, path = Environment.GetEnvironmentVariable("PATH");
            File.WriteAllText(Path.Combine(bin, "shutdown"), "#!/bin/sh\necho \"$@\" > " + Path.Combine(bin, "rebooted") + "\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "shutdown")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            string drive = FilledDrive();
            try
            {
                InsertDrive(drive, () => Asked(RebootPrompt));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }

            var plates = TheProgram.Get<IXfePlateService>();
            var configuration = TheProgram.Get<IConfigurationService>();
            // The plate and cartridge services read *.plate and *.cartridge, the drive's listeners copy *.Plate and
            // *.Cartridge: on Windows the same files, here (case-sensitive) the copies stand where the services read.
            Assert.True(File.Exists(plates.DefinitionsPath + "XFe96PlaY.Plate") && File.Exists(plates.DefinitionsPath + "XFe96PlaZ.Plate"));
            Assert.True(File.Exists(configuration.Get<string>(ConfigurationSetting.PathCartridge) + "XFe96CarZ.Cartridge"));
            Assert.Equal(new[] { "A549", "HepG2" }, CellLines());
            Assert.Equal(4321, ((XfeConfigurationData)configuration.InstrumentConfigurationData).AssayDurationLimit);
            Assert.False(File.Exists(Path.Combine(bin, "rebooted")), "the program rebooted");
        }

        private static void DeploysNothingWhenNo()
        {
            TheProgram.Start();
            var configuration = TheProgram.Get<IConfigurationService>();
            InsertDrive(FilledDrive(), () => Asked("XFp has detected instrument configuration updates"));

            Assert.Empty(Directory.GetFiles(TheProgram.Get<IXfePlateService>().DefinitionsPath));
            Assert.Empty(Directory.GetFiles(configuration.Get<string>(ConfigurationSetting.PathCartridge)));
            Assert.Empty(CellLines());
            Assert.NotEqual(4321, ((XfeConfigurationData)configuration.InstrumentConfigurationData).AssayDurationLimit);
        }

        /// <summary>
        /// A drive with two plate files, a cartridge file, two cell lines of the catalog and an instrument configuration;
        /// the shell's widgets made as the start makes them (the status widget asks the user about what a drive holds).
        /// </summary>
        private static string FilledDrive()
        {
            // The catalog's listener and deployer know the catalog's types from the types of every loaded assembly, which
            // Mono can't list for the parts that name WPF types (the catalog's own among them): they get the types that load
            // (the catalog's all), as the program's catalog is read here.
            UsbCatalogFileListener.KnownTypes = AppDomain.CurrentDomain.GetAssemblies().SelectMany(Types).Where(t => t.IsSubclassOf(typeof(BaseDataModel))).ToList();
            string drive = Drive();
            // The program's own plate and cartridge definitions, under type letters (the name's ninth character) it does not have.
            Assembly consumables = TheProgram.Get<IXfePlateService>().GetType().Assembly;
            foreach (var file in new[] { "XFe96PlaV.plate:XFe96PlaY.Plate", "XFe96PlaV.plate:XFe96PlaZ.Plate", "XFe96CarW.cartridge:XFe96CarZ.Cartridge" }.Select(f => f.Split(':')))
            {
                using (Stream builtIn = consumables.GetManifestResourceStream(file[0]))
                using (var copy = File.Create(Path.Combine(drive, file[1])))
                {
                    builtIn.CopyTo(copy);
                }
            }

            foreach (string name in new[] { "HepG2", "A549" })
            {
                using (var file = File.Create(Path.Combine(drive, name + ".CellLine")))
                {
                    new XmlSerializer(typeof(CellLine)).Serialize(file, new CellLine { Name = name, CellLineName = name });
                }
            }

            File.WriteAllText(Path.Combine(drive, "InstrumentConfigurationPart.xml"), "<XfeConfigurationData><AssayDurationLimit>4321</AssayDurationLimit></XfeConfigurationData>");
            return drive;
        }

        private static IEnumerable<Type> Types(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
        }

        /// <summary>Whether the user was asked a question that begins so.</summary>
        private static bool Asked(string question)
        {
            lock (TheProgram.Dialogs) return TheProgram.Dialogs.Any(d => d.StartsWith("Question(Content Update, " + question));
        }

        /// <summary>The cell lines the library lists.</summary>
        private static IEnumerable<string> CellLines() =>
            TheProgram.Get<CellLineLibraryListViewModel>().LibraryItems.Rows.Cast<DataRow>().Select(r => (string)r["Name"]).OrderBy(n => n);

        /// <summary>A folder standing in for a USB drive (in the run's folder, which TheProgram.Run clears).</summary>
        internal static string Drive() => Directory.CreateDirectory(Path.Combine(Environment.CurrentDirectory, "Drive")).FullName;

        /// <summary>
        /// Reports the drive's arrival as 071's drive listener does, until what it holds is taken in (the content service's
        /// listeners subscribe on the thread its start makes).
        /// </summary>
        internal static void InsertDrive(string drive, Func<bool> takenIn)
        {
            var arrival = new XfeDriveEventArgs { DriveName = drive, EventType = DriveEventType.Added, DriveType = DriveType.Removable };
            Assert.True(SpinWait.SpinUntil(() =>
            {
                TheProgram.Get<IEventAggregator>().GetEvent<DriveEvent>().Publish(arrival);
                return takenIn() || SpinWait.SpinUntil(takenIn, 200);
            }, 30000), "Nothing was taken in from " + drive);
        }
    }
}
