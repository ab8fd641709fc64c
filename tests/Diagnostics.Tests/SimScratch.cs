using System; using System.Diagnostics; using MIRONO.Infrastructure.Interfaces.Services; using Xunit; using Xunit.Abstractions;
namespace Diagnostics.Tests {
public class SimScratch {
  readonly ITestOutputHelper o; public SimScratch(ITestOutputHelper o){this.o=o;}
  void Go<T>(Action<T> setup = null) where T: class, ITestInterface {
    var sw = Stopwatch.StartNew();
    var h = DiagnosticHarness.OnSimulator(); var t = h.Compose<T>();
    t.InitializeTest(h.Instrument, false); setup?.Invoke(t); ((Test.TestBase.XFETestBase)(object)t).MinimumConnectionTime = TimeSpan.Zero;
    t.StartTest(false); bool ended = h.Ended.Wait(TimeSpan.FromSeconds(45));
    o.WriteLine(typeof(T).Name + " ended=" + ended + " " + t.CurrentTestResult + " '" + t.TestResultDescription + "' " + sw.Elapsed + " progress=" + string.Join("|", h.Progress));
    if (!ended) t.AbortTest();
    Assert.True(false, typeof(T).Name + " ended=" + ended + " " + t.CurrentTestResult + " '" + t.TestResultDescription + "' " + sw.Elapsed + " progress=" + string.Join("|", h.Progress));
  }
  [Fact] public void EO() => Go<EODriftTest.EODriftTest>(t => { DiagnosticHarness.SetParameter(t, "NumberOfSamples", 3, 1); DiagnosticHarness.SetParameter(t, "SampleSpacing", 0, 0); DiagnosticHarness.SetParameter(t, "NumSamplesPerBurst", 2, 1); });
  [Fact] public void Barcode() => Go<BarcodeTest.BarcodeTest>();
  [Fact] public void Calib() => Go<CalibrationTest.CalibrationTest>();
  [Fact] public void AZ() => Go<AutozeroTest.AutozeroTest>();
  [Fact(Skip="x")] public void LED() => Go<LEDDriftTest.LEDDriftTest>(t => { DiagnosticHarness.SetParameter(t, "NumberOfSamples", 2, 1); DiagnosticHarness.SetParameter(t, "SampleSpacing", 0, 0); DiagnosticHarness.SetParameter(t, "NumSamplesPerBurst", 2, 1); DiagnosticHarness.SetParameter(t, "WaitTime", 0, 0); });
}}
namespace Diagnostics.Tests { public class SimScratch2 {
  [Fact] public void Cal() { var h = DiagnosticHarness.OnSimulator(); var c = h.Instrument;
    try { bool r = c.DoCalibration(c.ControllerEO.GetAvailableAnalytes(), true, false, false, false, false, false, false, false, false, false); Assert.True(false, "returned " + r); }
    catch (Exception e) { Assert.True(false, e.ToString()); } }
  [Fact] public void LoadPlate() { var h = DiagnosticHarness.OnSimulator(); var c = h.Instrument;
    try { bool r = c.DoLoadPlate(false, "x", MIRONO.Infrastructure.Events.ClientAttentionRequest.PlateLoadChangeMessage, false); Assert.True(false, "returned " + r + " " + c.ControllerMotor.GetMotorStatus(MIRONO.Client.Domain.MotorAxis.X)); }
    catch (Exception e) { Assert.True(false, e.ToString()); } }
}}
