/*
 * Declares one runnable test: descriptive metadata, its parameters, status and result, and the
 * calls that drive it. InitializeTest sets it up with an instrument controller. CanStartTest and
 * IsTestCompatible check it. StartTest runs it, ContinueTest passes back a TestAnswer with an
 * optional value, and CompleteTest or AbortTest end it. MandatoryTests names other tests by Guid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface ITestInterface
    {
        String TestName { get; }

        Guid TestId { get; }

        String TestDescription { get; }

        List<String> FullTestDescription { get; }

        List<String> WhatYouNeed { get; }

        String TestType { get; }

        String TestResultDescription { get; }

        TestResult CurrentTestResult { get; }

        TestStatus CurrentTestStatus { get; }

        double TestPriority { get; }

        bool TestNeedUser { get; }

        double TestVersion { get; }

        bool AvailableInUtility { get; }

        String TestOutputFileName { get; set; }

        bool TestUseDefaultResultFileName { get; set; }

        bool TestIsReleased { get; }

        // Parameters of the test

        List<TestParameter> TestParameters { get;  }

        // This Test is a success if all test from the MandatoryTest Parameters returns success.

        bool TestMandatorySuccess { get; }

        String TestInfo { get; }

        TimeSpan TestDuration { get; }

        TimeSpan TestMinimumConnectionTime { get; }

        List<Guid> MandatoryTests { get; } //Tests that are used to optain results of this one

        bool RunningFromUtility { get; }

        bool CanStartNextTest();

        bool CanStartTest();

        /// <summary>
        /// FromUtility is required. NewLoop, LoopIndex and NumLoops default to false, 0 and 0.
        /// </summary>
        bool StartTest(bool FromUtility, bool NewLoop = false, int LoopIndex = 0, int NumLoops = 0);

        void AbortTest();

        void ContinueTest(TestAnswer Answer, Object Value = null);

        bool ModifyParameter(String Name, Object NewValue);
        
        bool CreateReport();

        bool IsTestCompatible();

        void ResetTest();

        void InitializeTest(IInstrumentController Controller, bool FromUtility);

        TestParameter GetParameter(string name);

        void CompleteTest(TestResult TResult, String RDescription);

        void ResendPreviousRequest();

        /// <summary>
        /// LoadCalibrationData and LoadTestData both take an analyte name and an untyped object,
        /// and both return bool.
        /// </summary>
        bool LoadCalibrationData(string Analyte, object CalibrationData);

        bool LoadTestData(string Analyte, object TestData);

        void DoManualTest();

        string Notes { get; set; }
    }
}
