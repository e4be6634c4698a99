// Stand-in for SDR#'s SDRSharp.PanView controls, SpectrumAnalyzer and Waterfall, which are renderers and not rebuilt:
// plain controls that draw what MainForm hands them and retune when dragged, with only the members MainForm uses.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SDRSharp.PanView
{
    public enum BandType
    {
        Center
    }

    public enum SpectrumStyle
    {
        SimpleCurve,
        StaticGradient,
        DynamicGradient,
        MinMax
    }

    public class FrequencyEventArgs : EventArgs
    {
        public long Frequency { get; set; }

        public bool Cancel { get; set; }
    }

    public delegate void ManualFrequencyChangeEventHandler(object sender, FrequencyEventArgs e);

    public abstract class PanViewControl : Control
    {
        protected static readonly Color[] Palette = { Color.Red, Color.Yellow, Color.Cyan, Color.Blue, Color.Black };

        private long _centerFrequency;
        private int _spectrumWidth;
        private int _displayOffset;
        private int _displayRange;
        private int _dragX;
        private long _dragCenterFrequency;

        protected PanViewControl()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(16, 16, 32);
            ForeColor = Color.Silver;
        }

        public event ManualFrequencyChangeEventHandler CenterFrequencyChanged;

        /// <summary>
        /// Of these auto-properties only Attack, Decay and UseSmoothing are read, and only by
        /// SpectrumAnalyzer.Render. The rest are stored and never drawn from, whereas SDR#'s
        /// controls use them to draw the filter band, the frequency marker and hot tracking, to
        /// snap to StepSize and to zoom.
        /// </summary>
        public float Attack { get; set; }
        public float Decay { get; set; }
        public BandType BandType { get; set; }
        public int Contrast { get; set; }
        public bool EnableFilter { get; set; }
        public bool EnableFilterMove { get; set; }
        public bool EnableFrequencyMarker { get; set; }
        public bool EnableHotTracking { get; set; }
        public bool EnableSideFilterResize { get; set; }
        public int FilterBandwidth { get; set; }
        public int FilterOffset { get; set; }
        public long Frequency { get; set; }
        public int StepSize { get; set; }
        public bool UseSmoothing { get; set; }
        public bool UseSnap { get; set; }
        public int Zoom { get; set; }

        public long CenterFrequency
        {
            get { return _centerFrequency; }
            set { _centerFrequency = value; Invalidate(); }
        }

        public int SpectrumWidth
        {
            get { return _spectrumWidth; }
            set { _spectrumWidth = value; Invalidate(); }
        }

        public int DisplayOffset
        {
            get { return _displayOffset; }
            set { _displayOffset = value; Invalidate(); }
        }

        public int DisplayRange
        {
            get { return _displayRange; }
            set { _displayRange = value; Invalidate(); }
        }

        public abstract unsafe void Render(float* buffer, int length);

        protected Color LevelColor(float level)
        {
            float position = Math.Max(0f, Math.Min(1f, (DisplayOffset - level) / DisplayRange)) * (Palette.Length - 1);
            int index = Math.Min((int)position, Palette.Length - 2);
            float fraction = position - index;
            Color upper = Palette[index], lower = Palette[index + 1];
            return Color.FromArgb((int)(upper.R + (lower.R - upper.R) * fraction),
                (int)(upper.G + (lower.G - upper.G) * fraction), (int)(upper.B + (lower.B - upper.B) * fraction));
        }

        // The lowest and the highest of the values that fall into each pixel column.
        protected void Columns(float[] values, out float[] min, out float[] max)
        {
            min = new float[Width];
            max = new float[Width];
            for (int x = 0; x < Width; x++)
            {
                int first = x * values.Length / Width;
                int last = Math.Max(first + 1, (x + 1) * values.Length / Width);
                min[x] = float.MaxValue;
                max[x] = float.MinValue;
                for (int i = first; i < last; i++)
                {
                    min[x] = Math.Min(min[x], values[i]);
                    max[x] = Math.Max(max[x], values[i]);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            _dragX = e.X;
            _dragCenterFrequency = CenterFrequency;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.Button == MouseButtons.Left && Width > 0)
            {
                var args = new FrequencyEventArgs { Frequency = _dragCenterFrequency - (long)(e.X - _dragX) * SpectrumWidth / Width };
                CenterFrequencyChanged?.Invoke(this, args);
                if (!args.Cancel)
                {
                    CenterFrequency = args.Frequency;
                }
            }
        }
    }

    public class SpectrumAnalyzer : PanViewControl
    {
        private float[] _values = new float[0];

        /// <summary>
        /// These five are stored and read nowhere, so no SNR, peak marks or status text appear,
        /// unlike SDR#'s analyzer, which draws them when set.
        /// </summary>
        public bool EnableSNR { get; set; }
        public bool MarkPeaks { get; set; }
        public SpectrumStyle SpectrumStyle { get; set; }
        public string StatusText { get; set; }
        public bool UseSimpleHotTracking { get; set; }
        public bool UseStepSizeForDisplay { get; set; }

        public override unsafe void Render(float* buffer, int length)
        {
            lock (this)
            {
                bool smooth = UseSmoothing && _values.Length == length;
                if (!smooth)
                {
                    _values = new float[length];
                }
                for (int i = 0; i < length; i++)
                {
                    float value = buffer[i];
                    _values[i] = smooth ? _values[i] + (value - _values[i]) * (value > _values[i] ? Attack : Decay) : value;
                }
            }
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(Invalidate));
            }
        }

        private float LevelY(float level)
        {
            return Math.Max(0f, Math.Min(Height - 1, (DisplayOffset - level) * Height / DisplayRange));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var graphics = e.Graphics;
            DrawSpectrum(graphics);
            using (var pen = new Pen(Color.FromArgb(64, 64, 96)))
            using (var brush = new SolidBrush(ForeColor))
            {
                for (int level = DisplayOffset; level > DisplayOffset - DisplayRange; level -= 10)
                {
                    graphics.DrawLine(pen, 0, LevelY(level), Width, LevelY(level));
                    graphics.DrawString(level + " dB", Font, brush, 2, LevelY(level));
                }
                var format = new StringFormat { Alignment = StringAlignment.Center };
                for (int i = -1; i <= 1; i++)
                {
                    float x = Math.Max(40, Math.Min(Width - 40, Width * (i + 1) / 2f));
                    graphics.DrawString((CenterFrequency + i * SpectrumWidth / 2) / 1e6 + " MHz", Font, brush, x, Height - Font.Height, format);
                }
            }
        }

        private void DrawSpectrum(Graphics graphics)
        {
            float[] min, max;
            lock (this)
            {
                if (_values.Length == 0 || Width < 2)
                {
                    return;
                }
                Columns(_values, out min, out max);
            }
            var points = new PointF[Width];
            for (int x = 0; x < Width; x++)
            {
                points[x] = new PointF(x, LevelY(max[x]));
            }
            using (var pen = new Pen(Color.Gold))
            {
                switch (SpectrumStyle)
                {
                    case SpectrumStyle.StaticGradient:
                        var area = new PointF[Width + 2];
                        points.CopyTo(area, 0);
                        area[Width] = new PointF(Width - 1, Height);
                        area[Width + 1] = new PointF(0, Height);
                        using (var brush = new LinearGradientBrush(ClientRectangle, Color.Red, Color.Black, LinearGradientMode.Vertical))
                        {
                            brush.InterpolationColors = new ColorBlend { Colors = Palette, Positions = new[] { 0f, 0.25f, 0.5f, 0.75f, 1f } };
                            graphics.FillPolygon(brush, area);
                        }
                        graphics.DrawLines(pen, points);
                        break;
                    case SpectrumStyle.DynamicGradient:
                        for (int x = 0; x < Width; x++)
                        {
                            pen.Color = LevelColor(max[x]);
                            graphics.DrawLine(pen, x, points[x].Y, x, Height);
                        }
                        break;
                    case SpectrumStyle.MinMax:
                        for (int x = 0; x < Width; x++)
                        {
                            graphics.DrawLine(pen, x, points[x].Y, x, LevelY(min[x]) + 1);
                        }
                        break;
                    default:
                        graphics.DrawLines(pen, points);
                        break;
                }
            }
        }
    }

    public class Waterfall : PanViewControl
    {
        private Bitmap _image;
        private int _lineCount;

        public int TimestampInterval { get; set; }
        public bool UseTimestamps { get; set; }

        public override unsafe void Render(float* buffer, int length)
        {
            if (Width < 1 || Height < 1)
            {
                return;
            }
            var values = new float[length];
            for (int i = 0; i < length; i++)
            {
                values[i] = buffer[i];
            }
            float[] min, max;
            Columns(values, out min, out max);
            var image = new Bitmap(Width, Height);
            using (var graphics = Graphics.FromImage(image))
            using (var brush = new SolidBrush(BackColor))
            {
                graphics.Clear(BackColor);
                if (_image != null)
                {
                    graphics.DrawImageUnscaled(_image, 0, 1);
                    _image.Dispose();
                }
                for (int x = 0; x < Width; x++)
                {
                    brush.Color = LevelColor(max[x]);
                    graphics.FillRectangle(brush, x, 0, 1, 1);
                }
                if (UseTimestamps && ++_lineCount % TimestampInterval == 0)
                {
                    graphics.DrawString(DateTime.Now.ToString("HH:mm:ss"), Font, Brushes.White, 2, 0);
                }
            }
            _image = image;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_image != null)
            {
                e.Graphics.DrawImageUnscaled(_image, 0, 0);
            }
        }
    }
}
