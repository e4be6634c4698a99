// Stand-in for the Airspy receiver that MainForm drives through SDR#'s SDRSharp.FrontEnds.Airspy; a device is not rebuilt.
// Between Start and Stop a worker thread hands out buffers of real samples made for the Frequency set at that moment:
// white noise, plus a carrier for each frequency of the environment variable AIRSPY_SIGNALS (MHz, comma-separated)
// that lies within Frequency +/- SampleRate/4. LinearityGain scales all of it by 1 dB a step.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace SDRSharp.FrontEnds.Airspy
{
    public enum AirspyGainMode
    {
        Linearity
    }

    public unsafe class RealSamplesEventArgs : EventArgs
    {
        public float* Buffer { get; set; }

        public int Length { get; set; }
    }

    public sealed unsafe class AirspyDevice : IDisposable
    {
        private const int BufferLength = 65536;
        private const double NoiseLevel = 0.002;
        private const double CarrierLevel = 0.01;

        private double[] _carriers;
        private Thread _worker;
        private volatile bool _running;

        public AirspyDevice(bool useRealSamples)
        {
        }

        public event EventHandler<RealSamplesEventArgs> RealSamplesAvailable;

        public AirspyGainMode GainMode { get; set; }

        public byte LinearityGain { get; set; }

        public bool UsePacking { get; set; }

        public bool BiasTeeEnabled { get; set; }

        public uint Frequency { get; set; }

        public uint SampleRate
        {
            get { return 20000000; }
        }

        public void Start()
        {
            _carriers = (Environment.GetEnvironmentVariable("AIRSPY_SIGNALS") ?? "98.3,433.92,868.3")
                .Split(',').Select(item => double.Parse(item, CultureInfo.InvariantCulture) * 1e6).ToArray();
            _running = true;
            _worker = new Thread(Run) { IsBackground = true };
            _worker.Start();
        }

        public void Stop()
        {
            _running = false;
            _worker?.Join();
        }

        public void Dispose()
        {
            Stop();
        }

        private void Run()
        {
            var random = new Random();
            var buffer = new float[BufferLength];
            while (_running)
            {
                uint frequency = Frequency;
                double gain = Math.Pow(10.0, LinearityGain / 20.0);
                for (int i = 0; i < buffer.Length; i++)
                {
                    buffer[i] = (float)((random.NextDouble() - 0.5) * NoiseLevel * gain);
                }
                foreach (double carrier in _carriers)
                {
                    double offset = frequency + SampleRate / 4.0 - carrier;
                    if (offset >= 0 && offset <= SampleRate / 2.0)
                    {
                        double step = 2.0 * Math.PI * offset / SampleRate;
                        for (int i = 0; i < buffer.Length; i++)
                        {
                            buffer[i] += (float)(Math.Cos(step * i) * CarrierLevel * gain);
                        }
                    }
                }
                fixed (float* samples = buffer)
                {
                    RealSamplesAvailable?.Invoke(this, new RealSamplesEventArgs { Buffer = samples, Length = buffer.Length });
                }
                Thread.Sleep(2);
            }
        }
    }
}
