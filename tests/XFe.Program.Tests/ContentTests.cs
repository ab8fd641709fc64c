using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Update;
using Xunit;

namespace XFe.Program.Tests
{
    /// <summary>Content on a drive deployed by the content service the program's start starts.</summary>
    public class ContentTests
    {
        [Fact]
        public void AContentPackageOnADriveIsDeployed() => TheProgram.Run(DeploysAContentPackage);

        [Fact]
        public void APlateFileOnADriveIsDeployedOnceTheUserAgrees() => TheProgram.Run(DeploysAPlateFile);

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

        private static void DeploysAPlateFile()
        {
            TheProgram.Start();
            var prompts = new List<ClientAttentionToServiceRequestedEventArgs>();
            TheProgram.Get<IEventAggregator>().GetEvent<ClientAttentionToServiceRequestedEvent_BG>().Subscribe(e => { lock (prompts) prompts.Add((ClientAttentionToServiceRequestedEventArgs)e); }, true);
            var plates = TheProgram.Get<IXfePlateService>();
            string drive = Drive();
            // One of the program's own plate definitions, under a type letter (the name's ninth character) it does not have.
            using (Stream builtIn = plates.GetType().Assembly.GetManifestResourceStream("XFe96PlaV.plate"))
            using (var file = File.Create(Path.Combine(drive, "XFe96PlaZ.Plate")))
            {
                builtIn.CopyTo(file);
            }

            InsertDrive(drive, () => { lock (prompts) return prompts.Count > 0; });
            var prompt = prompts.First();
            Assert.Equal(ClientAttentionRequest.DataTransferInitiated, prompt.ClientAttentionRequest);
            Assert.False(File.Exists(plates.DefinitionsPath + "XFe96PlaZ.Plate"));

            // The user answers Yes: the file goes where the plate service reads its definitions.
            prompt.YesCommand(prompt.Data);

            Assert.True(File.Exists(plates.DefinitionsPath + "XFe96PlaZ.Plate"));
        }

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
