/*
 * Declares the service that gathers tests for an instrument controller and runs several of them.
 * Tests come from GetAvailableTests or from a file, and CheckTestsList can check them.
 * StartMultipleTest then accepts them as objects, Guids or a file name, with options for loop
 * count, maximum duration and ordering. ChangeNumLoops, AbortMultipleTest and EndRunning act on a
 * run in progress.
 */
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Instrument.Controller;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface ITestServiceProvider
    {
        bool RunFromUtility { get; set; }

        bool AddMandatoryTests { get; set;}

        String TestNotes { get; set; }

        List<ITestInterface> GetAvailableTests(IInstrumentController Controller, bool OnlyReleasedTest = true, String TestType = "", bool showAllTests = false);

        List<ITestInterface> GetTestsFromFile(IInstrumentController Controller, String FileName, bool OnlyReleasedTest = true);

        /// <summary>
        /// All three overloads share the same defaults: one loop, MaximumDurationInHours 0 and
        /// OrderTestBeforeRun true.
        /// </summary>
        void StartMultipleTest(IInstrumentController Controller, List<ITestInterface> Tests, int NumLoops = 1, Double MaximumDurationInHours = 0, bool OrderTestBeforeRun = true);

        void StartMultipleTest(IInstrumentController Controller, List<Guid> TestGuids, int NumLoops = 1, Double MaximumDurationInHours = 0, bool OrderTestBeforeRun = true);

        void StartMultipleTest(IInstrumentController Controller, String FileName, int NumLoops = 1, Double MaximumDurationInHours = 0, bool OrderTestBeforeRun = true);

        void AbortMultipleTest(bool AllTests = true);

        List<ITestInterface> CheckTestsList(IInstrumentController Controller, List<ITestInterface> Tests, bool OrderTest = true);

        bool RunningTests { get; }

        void ResendLastTestRequest();

        void InitializeTests(IInstrumentController Controller);

        void ChangeNumLoops(int NewNumLoops);

        void EndRunning();
    }
}
