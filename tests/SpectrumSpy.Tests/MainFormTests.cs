/*
 * Drives MainForm as a user would and checks what reaches its displays and device. Each test
 * builds and shows a form, then uses reflection on its private fields to set controls and read the
 * spectrum analyzer, waterfall, power buffer and device. The constructor snapshots the application
 * configuration file before the form starts, and Dispose puts it back or deletes it and clears
 * AIRSPY_SIGNALS, so one test's saved settings or signals never reach the next. Parallel runs are
 * turned off because every test shares that file and the process environment.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SDRSharp.FrontEnds.Airspy;
using SDRSharp.PanView;
using SDRSharp.Radio;
using Telerik.WinControls.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpectrumSpy.Tests
{
    // Each test shows a MainForm as Program does and leaves the settings file as it found it.
    public sealed class MainFormTests : IDisposable
    {
        private readonly string _settingsFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
        private readonly string _savedSettings;
        private readonly MainForm _form;

        public MainFormTests()
        {
            // A null snapshot records that the file did not exist, so Dispose deletes it rather
            // than writing empty text.
            _savedSettings = File.Exists(_settingsFile) ? File.ReadAllText(_settingsFile) : null;
            _form = Show(new MainForm());
        }

        public void Dispose()
        {
            // The form goes first, then the file is restored, so the next test starts from the
            // snapshot content.
            _form.Dispose();
            if (_savedSettings == null)
            {
                File.Delete(_settingsFile);
            }
            else
            {
                File.WriteAllText(_settingsFile, _savedSettings);
            }
            // The play test sets this variable; clearing it makes later device starts fall back to
            // their built-in signal list.
            Environment.SetEnvironmentVariable("AIRSPY_SIGNALS", null);
        }

        private static MainForm Show(MainForm form)
        {
            form.Show();
            // Lets queued messages such as Load and layout run, so fields already reflect the
            // startup settings when the test reads them.
            Application.DoEvents();
            return form;
        }

        private static T Get<T>(MainForm form, string name)
        {
            // GetField returns null for a wrong name, which surfaces here as a
            // NullReferenceException; a wrong T gives an InvalidCastException.
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private T Get<T>(string name)
        {
            return Get<T>(_form, name);
        }

        private static void Drag(Control control, int fromX, int toX)
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // Calls the protected handlers directly, with y fixed at 10; no mouse-up is sent, so
            // each call is a press followed by one move.
            control.GetType().GetMethod("OnMouseDown", flags).Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, fromX, 10, 0) });
            control.GetType().GetMethod("OnMouseMove", flags).Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 0, toX, 10, 0) });
        }

        private static void PumpUntil(Func<bool> done)
        {
            // Pumps for up to 60 seconds; if the condition never holds, the final assertion fails
            // the test instead of hanging it.
            var deadline = DateTime.Now.AddSeconds(60);
            while (!done() && DateTime.Now < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        [Fact]
        public void StartOpensTheWindowWithTheDefaultSettings()
        {
            var spectrum = Get<SpectrumAnalyzer>("spectrumAnalyzer");
            Assert.Equal("Spectrum Spy", _form.Text);
            Assert.Equal(98000000L, spectrum.CenterFrequency);
            Assert.Equal(20000000, spectrum.SpectrumWidth);
            Assert.Equal(SpectrumStyle.StaticGradient, spectrum.SpectrumStyle);
        }

        [Fact]
        public void ClosingSavesTheSettingsThatTheNextStartRestores()
        {
            // Index 2 gives a 50 MHz span, and -70 to -20 gives offset -20 with range 50 (-20
            // minus -70); style index 3 is MinMax.
            Get<RadDropDownList>("spanComboBox").SelectedIndex = 2;
            Get<RadSpinEditor>("centerNumericUpDown").Value = 433;
            Get<RadSpinEditor>("minYNumericUpDown").Value = -70;
            Get<RadSpinEditor>("maxYNumericUpDown").Value = -20;
            Get<RadTrackBar>("rfGainTrackBar").Value = 12;
            Get<RadDropDownList>("displayStyleComboBox").SelectedIndex = 3;
            _form.Bounds = new Rectangle(40, 30, 1000, 820);
            Application.DoEvents();
            _form.Close();

            using (var next = Show(new MainForm()))
            {
                var spectrum = Get<SpectrumAnalyzer>(next, "spectrumAnalyzer");
                Assert.Equal(50000000, spectrum.SpectrumWidth);
                Assert.Equal(433000000L, spectrum.CenterFrequency);
                Assert.Equal(-20, spectrum.DisplayOffset);
                Assert.Equal(50, spectrum.DisplayRange);
                Assert.Equal(12f, Get<RadTrackBar>(next, "rfGainTrackBar").Value);
                Assert.Equal(SpectrumStyle.MinMax, spectrum.SpectrumStyle);
                Assert.Equal(new Rectangle(40, 30, 1000, 820), next.Bounds);
            }
        }

        [Fact]
        public unsafe void PlaySweepsTheSpanAndStopsAgain()
        {
            // With the default 98 MHz center and 20 MHz span the sweep covers 88 to 108 MHz, so
            // this carrier sits 13.3 MHz in: 13.3 / 20 * 8192 is about 5448, checked to within 8
            // points.
            Environment.SetEnvironmentVariable("AIRSPY_SIGNALS", "101.3");
            var power = (float*)Get<UnsafeBuffer>("_powerBuffer");
            Get<RadButton>("playStopButton").PerformClick();
            Assert.NotNull(Get<AirspyDevice>("_device"));

            // A pass is done once every point of the span has been written.
            PumpUntil(() => Enumerable.Range(0, 8192).All(i => power[i] != 0));
            int peak = Enumerable.Range(0, 8192).OrderBy(i => -power[i]).First();
            Assert.InRange(peak, 13.3 / 20 * 8192 - 8, 13.3 / 20 * 8192 + 8);
            // A point 200 places higher must be at least 30 below the peak, so the carrier stands
            // clear of the noise.
            Assert.True(power[peak] > power[peak + 200] + 30);

            Get<RadButton>("playStopButton").PerformClick();
            // The button toggles; the device field is set while playing and null again after stop.
            Assert.Null(Get<AirspyDevice>("_device"));
        }

        [Fact]
        public void RfGainChangesTheRunningDevicesGain()
        {
            Get<RadButton>("playStopButton").PerformClick();
            // No message pumping happens between the change and the check, so the gain must reach
            // the running device at once.
            Get<RadTrackBar>("rfGainTrackBar").Value = 14;
            Assert.Equal(14, Get<AirspyDevice>("_device").LinearityGain);
            Get<RadButton>("playStopButton").PerformClick();
        }

        [Fact]
        public void SpanSetsTheWidthAndTheLimitsOfTheCenter()
        {
            // Index 7 is a 1875 MHz span; center minimum and maximum both become 962, pinning the
            // center at 962 MHz.
            Get<RadDropDownList>("spanComboBox").SelectedIndex = 7;
            var center = Get<RadSpinEditor>("centerNumericUpDown");
            Assert.Equal(1875000000, Get<SpectrumAnalyzer>("spectrumAnalyzer").SpectrumWidth);
            Assert.Equal(1875000000, Get<Waterfall>("waterfall").SpectrumWidth);
            Assert.Equal(962, center.Minimum);
            Assert.Equal(962, center.Maximum);
            Assert.Equal(962000000L, Get<Waterfall>("waterfall").CenterFrequency);
        }

        [Fact]
        public void CenterMovesBothDisplays()
        {
            Get<RadSpinEditor>("centerNumericUpDown").Value = 200;
            Assert.Equal(200000000L, Get<SpectrumAnalyzer>("spectrumAnalyzer").CenterFrequency);
            Assert.Equal(200000000L, Get<Waterfall>("waterfall").CenterFrequency);
        }

        [Fact]
        public void YScaleIsRoundedToTenDecibelsAndKeptTenApart()
        {
            var minY = Get<RadSpinEditor>("minYNumericUpDown");
            var maxY = Get<RadSpinEditor>("maxYNumericUpDown");
            // -25 snaps to -20 and -55 to -50; each editor's limit then stays 10 dB from the
            // other, so range is -20 minus -50, which is 30.
            maxY.Value = -25;
            Assert.Equal(-20, maxY.Value);
            Assert.Equal(-30, minY.Maximum);
            minY.Value = -55;
            Assert.Equal(-50, minY.Value);
            Assert.Equal(-40, maxY.Minimum);
            Assert.Equal(-20, Get<Waterfall>("waterfall").DisplayOffset);
            Assert.Equal(30, Get<Waterfall>("waterfall").DisplayRange);
            Assert.Equal(30, Get<SpectrumAnalyzer>("spectrumAnalyzer").DisplayRange);
        }

        [Fact]
        public void StyleSwitchesHowTheSpectrumIsDrawn()
        {
            Get<RadDropDownList>("displayStyleComboBox").SelectedIndex = 3;
            Assert.Equal(SpectrumStyle.MinMax, Get<SpectrumAnalyzer>("spectrumAnalyzer").SpectrumStyle);
        }

        [Fact]
        public void DraggingTunesToWholeMegahertzAndStopsAtTheLimit()
        {
            var spectrum = Get<SpectrumAnalyzer>("spectrumAnalyzer");
            var waterfall = Get<Waterfall>("waterfall");
            // An eighth of the width is about 2.5 MHz of the 20 MHz span; dragging right moves the
            // center down from 98 to a whole 95 MHz.
            Drag(spectrum, 500, 500 + spectrum.Width / 8);
            Assert.Equal(95, Get<RadSpinEditor>("centerNumericUpDown").Value);
            Assert.Equal(95000000L, waterfall.CenterFrequency);

            // A drag of four widths still leaves the center at 95, and both displays agree with
            // it.
            Drag(waterfall, 0, waterfall.Width * 4);
            Assert.Equal(95, Get<RadSpinEditor>("centerNumericUpDown").Value);
            Assert.Equal(95000000L, spectrum.CenterFrequency);
            Assert.Equal(95000000L, waterfall.CenterFrequency);
        }
    }
}
