// Stand-in for SDR#'s SDRSharp.Radio library, which is not served here: the settings, buffers and signal processing
// that MainForm uses, with only those members. The FFT and the window are handed on to MathNet.Numerics.
using System;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using MathNet.Numerics.IntegralTransforms;

namespace SDRSharp.Radio
{
    public static class Utils
    {
        // The program's appSettings (SpectrumSpy.exe.config beside the exe), read anew each time.
        private static Configuration OpenSettings()
        {
            return ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile },
                ConfigurationUserLevel.None);
        }

        private static string GetSetting(string name)
        {
            return OpenSettings().AppSettings.Settings[name]?.Value;
        }

        public static int GetIntSetting(string name, int defaultValue)
        {
            int value;
            return int.TryParse(GetSetting(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static double GetDoubleSetting(string name, double defaultValue)
        {
            double value;
            return double.TryParse(GetSetting(name), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static bool GetBooleanSetting(string name)
        {
            bool value;
            return bool.TryParse(GetSetting(name), out value) && value;
        }

        public static int[] GetIntArraySetting(string name, int[] defaultValue)
        {
            try
            {
                return GetSetting(name).Split(',').Select(item => int.Parse(item, CultureInfo.InvariantCulture)).ToArray();
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static void SaveSetting(string name, object value)
        {
            var configuration = OpenSettings();
            var settings = configuration.AppSettings.Settings;
            settings.Remove(name);
            settings.Add(name, Convert.ToString(value, CultureInfo.InvariantCulture));
            configuration.Save(ConfigurationSaveMode.Modified);
        }

        public static string IntArrayToString(int[] values)
        {
            return string.Join(",", values.Select(item => item.ToString(CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// There is no Dispose here, so the pinned array is freed only when the finalizer runs, unlike
    /// SDR#'s UnsafeBuffer, which is IDisposable and can be freed at once.
    /// </summary>
    public sealed unsafe class UnsafeBuffer
    {
        private readonly GCHandle _handle;

        private UnsafeBuffer(int length, int sizeOfElement)
        {
            _handle = GCHandle.Alloc(new byte[length * sizeOfElement], GCHandleType.Pinned);
        }

        ~UnsafeBuffer()
        {
            _handle.Free();
        }

        public static UnsafeBuffer Create(int length, int sizeOfElement)
        {
            return new UnsafeBuffer(length, sizeOfElement);
        }

        public static implicit operator void*(UnsafeBuffer buffer)
        {
            return (void*)buffer._handle.AddrOfPinnedObject();
        }
    }

    public struct Complex
    {
        public float Real;
        public float Imag;

        public static implicit operator Complex(float real)
        {
            return new Complex { Real = real };
        }
    }

    public enum WindowType
    {
        Hamming
    }

    public static class FilterBuilder
    {
        public static float[] MakeWindow(WindowType type, int length)
        {
            // The type argument is ignored and a MathNet Hamming window is always returned,
            // whereas SDR#'s builder picks the window by type.
            return MathNet.Numerics.Window.Hamming(length).Select(item => (float)item).ToArray();
        }
    }

    public static unsafe class Fourier
    {
        public static void ForwardTransform(Complex* buffer, int length, bool rearrange)
        {
            var samples = new System.Numerics.Complex[length];
            for (int i = 0; i < length; i++)
            {
                samples[i] = new System.Numerics.Complex(buffer[i].Real, buffer[i].Imag);
            }
            MathNet.Numerics.IntegralTransforms.Fourier.Forward(samples, FourierOptions.Matlab);
            for (int i = 0; i < length; i++)
            {
                var sample = samples[rearrange ? (i + length / 2) % length : i];
                buffer[i] = new Complex { Real = (float)sample.Real, Imag = (float)sample.Imaginary };
            }
        }

        public static void SpectrumPower(Complex* source, float* destination, int length, float offset)
        {
            for (int i = 0; i < length; i++)
            {
                double power = source[i].Real * source[i].Real + source[i].Imag * source[i].Imag;
                destination[i] = (float)(10.0 * Math.Log10(power) + offset);
            }
        }

        public static void SmoothMaxCopy(float* source, float* destination, int sourceLength, int destinationLength, float zoom, float offset)
        {
            double step = sourceLength / zoom / destinationLength;
            for (int i = 0; i < destinationLength; i++)
            {
                int first = (int)(offset + i * step);
                int last = (int)(offset + (i + 1) * step);
                if (last <= first)
                {
                    first = (int)(offset + (i + 0.5) * step);
                    last = first + 1;
                }
                float max = source[Math.Min(first, sourceLength - 1)];
                for (int j = first + 1; j < last && j < sourceLength; j++)
                {
                    max = Math.Max(max, source[j]);
                }
                destination[i] = max;
            }
        }
    }
}
