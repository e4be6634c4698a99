/*
 * Shows a wide radio spectrum by sweeping an Airspy receiver across the chosen span in slices and
 * stitching each slice's power spectrum into one display row. The sample callback thins the
 * incoming buffers and copies the windowed tail of a buffer into an idle rendering context.
 * ProcessFFT then retunes the device to the next slice and queues a thread-pool job that
 * transforms, notches, clips and places the slice into the shared _power row. The spectrum view is
 * redrawn for every slice, while the waterfall gets one line each time the sweep wraps back to the
 * lower edge. Toolbar handlers keep both views in step with the controls, and settings are read on
 * Load and written on FormClosing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SDRSharp.FrontEnds.Airspy;
using SDRSharp.Radio;
using Telerik.WinControls.UI;
using Telerik.WinControls;
using SDRSharp.PanView;
using Telerik.WinControls.Themes;

namespace SpectrumSpy
{
    public class MainForm : RadForm
    {
        /// <summary>
        /// Fraction of each tuned slice that is kept and drawn; the remaining edges of the slice
        /// are discarded. The default 0.8 keeps 80 percent.
        /// </summary>
        private static readonly double _usableBandwidthRatio = Utils.GetDoubleSetting("core.usableBandwidthRatio", 0.8);

        /// <summary>
        /// Span choices in Hz, indexed by spanComboBox.SelectedIndex, so the order must match the
        /// combo items ("10 MHz" through "Full").
        /// </summary>
        private static readonly uint[] AvailableSpans = new uint[]
        {
            10000000,
            20000000,
            50000000,
            100000000,
            200000000,
            500000000,
            1000000000,
            1875000000
        };

        /// <summary>
        /// Buffers dropped between processed ones, per span index: a value of 2 processes every
        /// third buffer, and 0 processes every buffer.
        /// </summary>
        private static readonly int[] BuffersToSkip = new int[]
        {
            2, 2, 2, 2, 1, 1, 0, 0
        };

        /// <summary>
        /// Indexed by displayStyleComboBox.SelectedIndex; the fourth item, "Old school", maps to
        /// MinMax.
        /// </summary>
        private static readonly SpectrumStyle[] AvailableStyles = new SpectrumStyle[]
        {
            SpectrumStyle.SimpleCurve,
            SpectrumStyle.StaticGradient,
            SpectrumStyle.DynamicGradient,
            SpectrumStyle.MinMax
        };

        /// <summary>
        /// Per-job scratch space, so several FFT jobs can run at once without sharing buffers; Busy
        /// marks a context whose job has not finished yet.
        /// </summary>
        private class RenderingContext
        {
            private unsafe Complex* _partialIQ;
            private unsafe float* _partialPower;

            private unsafe UnsafeBuffer _partialIQBuffer = UnsafeBuffer.Create(FFTSize, sizeof(Complex));

            private UnsafeBuffer _partialPowerBuffer = UnsafeBuffer.Create(SpectrumSize, 4);

            public unsafe RenderingContext()
            {
                // Pointers are taken once from the UnsafeBuffer instances, which this context
                // keeps alive for as long as the pointers are used.
                _partialIQ = (Complex*)_partialIQBuffer;
                _partialPower = (float*)_partialPowerBuffer;
            }

            public bool Busy
            {
                get;
                set;
            }

            public unsafe Complex* PartialIQ
            {
                get
                {
                    return _partialIQ;
                }
            }

            public unsafe float* PartialPower
            {
                get
                {
                    return _partialPower;
                }
            }
        }


        private const float FFTOffset = -65.0F;
        private const int FFTSize = 32768;
        /// <summary>
        /// Half of FFTSize; only one half of the FFT output is turned into power values.
        /// </summary>
        private const int SpectrumSize = 16384;
        /// <summary>
        /// Number of points in the stitched row that both views render.
        /// </summary>
        private const int HorizontalResolution = 8192;

        /// <summary>
        /// Defaults for the Y-scale spin editors when no setting is stored.
        /// </summary>
        private const int MaxY = 0;
        private const int MinY = -90;

        private const uint OneMegaHertz = 1000000;
        /// <summary>
        /// Tuner limits used to derive the allowed center range for each span.
        /// </summary>
        private const uint MinTunerFrequency = 25000000;
        private const uint MaxTunerFrequency = 1900000000;

        private TableLayoutPanel settingsTableLayoutPanel;
        private RadButton playStopButton;
        private RadLabel label1;
        private RadDropDownList spanComboBox;
        private RadLabel label2;
        private RadSpinEditor centerNumericUpDown;
        private RadLabel label3;
        private RadLabel label4;
        private RadTrackBar rfGainTrackBar;
        private RadDropDownList displayStyleComboBox;
        private RadLabel label5;
        private Waterfall waterfall;
        private SplitContainer splitContainer;
        private SpectrumAnalyzer spectrumAnalyzer;
        private RadLabel label6;
        private RadLabel label7;
        private RadSpinEditor minYNumericUpDown;
        private RadSpinEditor maxYNumericUpDown;
        private RadButton screenshotButton;
        private FluentTheme fluentTheme1;

        private RenderingContext[] _renderingContexts;
        private float[] _window = FilterBuilder.MakeWindow(WindowType.Hamming, FFTSize);
        private unsafe float* _power;
        /// <summary>
        /// Shared display row that every slice job writes its own horizontal section into.
        /// </summary>
        private UnsafeBuffer _powerBuffer = UnsafeBuffer.Create(HorizontalResolution, 4);
        private int _bufferCount;
        private int _buffersToSkip;

        private AirspyDevice _device;

        /// <summary>
        /// Top, Left, Height, Width and WindowState, in that order, matching the array read in
        /// MainForm_Load.
        /// </summary>
        private int[] _windowState = new int[5];

        /// <summary>
        /// Designer layout: one toolbar row above a split container holding the spectrum and the
        /// waterfall; both views route CenterFrequencyChanged to the same handler.
        /// </summary>
        private void InitializeComponent()
        {
            RadListDataItem radListDataItem1 = new RadListDataItem();
            RadListDataItem radListDataItem2 = new RadListDataItem();
            RadListDataItem radListDataItem3 = new RadListDataItem();
            RadListDataItem radListDataItem4 = new RadListDataItem();
            RadListDataItem radListDataItem5 = new RadListDataItem();
            RadListDataItem radListDataItem6 = new RadListDataItem();
            RadListDataItem radListDataItem7 = new RadListDataItem();
            RadListDataItem radListDataItem8 = new RadListDataItem();
            RadListDataItem radListDataItem9 = new RadListDataItem();
            RadListDataItem radListDataItem10 = new RadListDataItem();
            RadListDataItem radListDataItem11 = new RadListDataItem();
            RadListDataItem radListDataItem12 = new RadListDataItem();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.settingsTableLayoutPanel = new TableLayoutPanel();
            this.displayStyleComboBox = new RadDropDownList();
            this.label4 = new RadLabel();
            this.playStopButton = new RadButton();
            this.label1 = new RadLabel();
            this.spanComboBox = new RadDropDownList();
            this.centerNumericUpDown = new RadSpinEditor();
            this.label2 = new RadLabel();
            this.rfGainTrackBar = new RadTrackBar();
            this.label5 = new RadLabel();
            this.label6 = new RadLabel();
            this.label7 = new RadLabel();
            this.maxYNumericUpDown = new RadSpinEditor();
            this.minYNumericUpDown = new RadSpinEditor();
            this.label3 = new RadLabel();
            this.screenshotButton = new RadButton();
            this.splitContainer = new SplitContainer();
            this.spectrumAnalyzer = new SpectrumAnalyzer();
            this.waterfall = new Waterfall();
            this.fluentTheme1 = new FluentTheme();
            this.settingsTableLayoutPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.displayStyleComboBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.label4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.playStopButton)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.label1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spanComboBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.centerNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.label2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.rfGainTrackBar)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.label5)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.label6)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.label7)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.maxYNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.minYNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.label3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.screenshotButton)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer)).BeginInit();
            this.splitContainer.Panel1.SuspendLayout();
            this.splitContainer.Panel2.SuspendLayout();
            this.splitContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            this.SuspendLayout();
            // 
            // settingsTableLayoutPanel
            // 
            this.settingsTableLayoutPanel.ColumnCount = 16;
            this.settingsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.settingsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.settingsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 10.92896F));
            this.settingsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.settingsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 10.92896F));
            this.settingsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.settingsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.settingsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 10.92896F));
            this.settingsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.settingsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 10.92896F));
            this.settingsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.settingsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23.49727F));
            this.settingsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.settingsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 10.92896F));
            this.settingsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 21.85792F));
            this.settingsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.settingsTableLayoutPanel.Controls.Add(this.displayStyleComboBox, 13, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.label4, 10, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.playStopButton, 0, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.label1, 1, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.spanComboBox, 2, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.centerNumericUpDown, 4, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.label2, 3, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.rfGainTrackBar, 11, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.label5, 12, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.label6, 6, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.label7, 8, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.maxYNumericUpDown, 9, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.minYNumericUpDown, 7, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.label3, 5, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.screenshotButton, 15, 0);
            this.settingsTableLayoutPanel.Dock = DockStyle.Top;
            this.settingsTableLayoutPanel.Location = new Point(0, 0);
            this.settingsTableLayoutPanel.Margin = new Padding(0);
            this.settingsTableLayoutPanel.Name = "settingsTableLayoutPanel";
            this.settingsTableLayoutPanel.RowCount = 1;
            this.settingsTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.settingsTableLayoutPanel.Size = new Size(982, 55);
            this.settingsTableLayoutPanel.TabIndex = 34;
            // 
            // displayStyleComboBox
            // 
            this.displayStyleComboBox.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.displayStyleComboBox.DropDownStyle = RadDropDownStyle.DropDownList;
            this.displayStyleComboBox.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            radListDataItem1.Text = "Simple Curve";
            radListDataItem2.Text = "Static Gradient";
            radListDataItem3.Text = "Dynamic Gradient";
            radListDataItem4.Text = "Old school";
            this.displayStyleComboBox.Items.Add(radListDataItem1);
            this.displayStyleComboBox.Items.Add(radListDataItem2);
            this.displayStyleComboBox.Items.Add(radListDataItem3);
            this.displayStyleComboBox.Items.Add(radListDataItem4);
            this.displayStyleComboBox.Location = new Point(748, 17);
            this.displayStyleComboBox.Name = "displayStyleComboBox";
            this.displayStyleComboBox.Size = new Size(60, 21);
            this.displayStyleComboBox.TabIndex = 9;
            this.displayStyleComboBox.SelectedIndexChanged += new Telerik.WinControls.UI.Data.PositionChangedEventHandler(this.displayStyleComboBox_SelectedIndexChanged);
            // 
            // label4
            // 
            this.label4.Anchor = AnchorStyles.None;
            this.label4.Location = new Point(514, 18);
            this.label4.Name = "label4";
            this.label4.Size = new Size(47, 18);
            this.label4.TabIndex = 6;
            this.label4.Text = "RF Gain:";
            // 
            // playStopButton
            // 
            this.playStopButton.Anchor = AnchorStyles.None;
            this.playStopButton.Image = Properties.Resources.sdr_start;
            this.playStopButton.Location = new Point(3, 13);
            this.playStopButton.Name = "playStopButton";
            this.playStopButton.Size = new Size(30, 29);
            this.playStopButton.TabIndex = 0;
            this.playStopButton.Click += new EventHandler(this.playStopButton_Click);
            // 
            // label1
            // 
            this.label1.Anchor = AnchorStyles.None;
            this.label1.Location = new Point(39, 18);
            this.label1.Name = "label1";
            this.label1.Size = new Size(33, 18);
            this.label1.TabIndex = 1;
            this.label1.Text = "Span:";
            // 
            // spanComboBox
            // 
            this.spanComboBox.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.spanComboBox.DropDownStyle = RadDropDownStyle.DropDownList;
            this.spanComboBox.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            radListDataItem5.Text = "10 MHz";
            radListDataItem6.Text = "20 MHz";
            radListDataItem7.Text = "50 MHz";
            radListDataItem8.Text = "100 MHz";
            radListDataItem9.Text = "200 MHz";
            radListDataItem10.Text = "500 MHz";
            radListDataItem11.Text = "1 GHz";
            radListDataItem12.Text = "Full";
            this.spanComboBox.Items.Add(radListDataItem5);
            this.spanComboBox.Items.Add(radListDataItem6);
            this.spanComboBox.Items.Add(radListDataItem7);
            this.spanComboBox.Items.Add(radListDataItem8);
            this.spanComboBox.Items.Add(radListDataItem9);
            this.spanComboBox.Items.Add(radListDataItem10);
            this.spanComboBox.Items.Add(radListDataItem11);
            this.spanComboBox.Items.Add(radListDataItem12);
            this.spanComboBox.Location = new Point(78, 17);
            this.spanComboBox.Name = "spanComboBox";
            this.spanComboBox.Size = new Size(60, 21);
            this.spanComboBox.TabIndex = 2;
            this.spanComboBox.SelectedIndexChanged += new Telerik.WinControls.UI.Data.PositionChangedEventHandler(this.spanComboBox_SelectedIndexChanged);
            // 
            // centerNumericUpDown
            // 
            this.centerNumericUpDown.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.centerNumericUpDown.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.centerNumericUpDown.Location = new Point(192, 17);
            this.centerNumericUpDown.Maximum = new decimal(new int[] { 1800, 0, 0, 0 });
            this.centerNumericUpDown.Minimum = new decimal(new int[] { 25, 0, 0, 0 });
            this.centerNumericUpDown.Name = "centerNumericUpDown";
            this.centerNumericUpDown.NullableValue = new decimal?(new decimal(new int[] { 1800, 0, 0, 0 }));
            this.centerNumericUpDown.Size = new Size(60, 21);
            this.centerNumericUpDown.TabIndex = 4;
            this.centerNumericUpDown.TextAlignment = HorizontalAlignment.Right;
            this.centerNumericUpDown.ThousandsSeparator = true;
            this.centerNumericUpDown.Value = new decimal(new int[] { 1800, 0, 0, 0 });
            this.centerNumericUpDown.ValueChanged += new EventHandler(this.centerNumericUpDown_ValueChanged);
            // 
            // label2
            // 
            this.label2.Anchor = AnchorStyles.None;
            this.label2.Location = new Point(144, 18);
            this.label2.Name = "label2";
            this.label2.Size = new Size(42, 18);
            this.label2.TabIndex = 3;
            this.label2.Text = "Center:";
            // 
            // rfGainTrackBar
            // 
            this.rfGainTrackBar.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.rfGainTrackBar.LargeTickFrequency = 21;
            this.rfGainTrackBar.Location = new Point(567, 10);
            this.rfGainTrackBar.Maximum = 21F;
            this.rfGainTrackBar.Name = "rfGainTrackBar";
            this.rfGainTrackBar.Size = new Size(136, 34);
            this.rfGainTrackBar.TabIndex = 7;
            this.rfGainTrackBar.Value = 5F;
            this.rfGainTrackBar.ValueChanged += new EventHandler(this.rfGainTrackBar_ValueChanged);
            // 
            // label5
            // 
            this.label5.Anchor = AnchorStyles.None;
            this.label5.Location = new Point(709, 18);
            this.label5.Name = "label5";
            this.label5.Size = new Size(33, 18);
            this.label5.TabIndex = 8;
            this.label5.Text = "Style:";
            // 
            // label6
            // 
            this.label6.Anchor = AnchorStyles.None;
            this.label6.Location = new Point(294, 18);
            this.label6.Name = "label6";
            this.label6.Size = new Size(37, 18);
            this.label6.TabIndex = 3;
            this.label6.Text = "Min Y:";
            // 
            // label7
            // 
            this.label7.Anchor = AnchorStyles.None;
            this.label7.Location = new Point(403, 18);
            this.label7.Name = "label7";
            this.label7.Size = new Size(39, 18);
            this.label7.TabIndex = 3;
            this.label7.Text = "Max Y:";
            // 
            // maxYNumericUpDown
            // 
            this.maxYNumericUpDown.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.maxYNumericUpDown.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.maxYNumericUpDown.Increment = new decimal(new int[] { 10, 0, 0, 0 });
            this.maxYNumericUpDown.Location = new Point(448, 17);
            this.maxYNumericUpDown.Maximum = new decimal(new int[] { 0, 0, 0, 0 });
            this.maxYNumericUpDown.Minimum = new decimal(new int[] { 80, 0, 0, -2147483648 });
            this.maxYNumericUpDown.Name = "maxYNumericUpDown";
            this.maxYNumericUpDown.Size = new Size(60, 21);
            this.maxYNumericUpDown.TabIndex = 4;
            this.maxYNumericUpDown.TextAlignment = HorizontalAlignment.Right;
            this.maxYNumericUpDown.ThousandsSeparator = true;
            this.maxYNumericUpDown.ValueChanged += new EventHandler(this.maxYNumericUpDown_ValueChanged);
            // 
            // minYNumericUpDown
            // 
            this.minYNumericUpDown.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.minYNumericUpDown.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.minYNumericUpDown.Increment = new decimal(new int[] { 10, 0, 0, 0 });
            this.minYNumericUpDown.Location = new Point(337, 17);
            this.minYNumericUpDown.Maximum = new decimal(new int[] { 10, 0, 0, -2147483648 });
            this.minYNumericUpDown.Minimum = new decimal(new int[] { 90, 0, 0, -2147483648 });
            this.minYNumericUpDown.Name = "minYNumericUpDown";
            this.minYNumericUpDown.NullableValue = new decimal?(new decimal(new int[] { 90, 0, 0, -2147483648 }));
            this.minYNumericUpDown.Size = new Size(60, 21);
            this.minYNumericUpDown.TabIndex = 4;
            this.minYNumericUpDown.TextAlignment = HorizontalAlignment.Right;
            this.minYNumericUpDown.ThousandsSeparator = true;
            this.minYNumericUpDown.Value = new decimal(new int[] { 90, 0, 0, -2147483648 });
            this.minYNumericUpDown.ValueChanged += new EventHandler(this.minYNumericUpDown_ValueChanged);
            // 
            // label3
            // 
            this.label3.Anchor = AnchorStyles.None;
            this.label3.Location = new Point(258, 18);
            this.label3.Name = "label3";
            this.label3.Size = new Size(30, 18);
            this.label3.TabIndex = 5;
            this.label3.Text = "MHz";
            // 
            // screenshotButton
            // 
            this.screenshotButton.Anchor = AnchorStyles.None;
            this.screenshotButton.Image = Properties.Resources.camera;
            this.screenshotButton.Location = new Point(947, 13);
            this.screenshotButton.Name = "screenshotButton";
            this.screenshotButton.Size = new Size(30, 29);
            this.screenshotButton.TabIndex = 0;
            this.screenshotButton.Click += new EventHandler(this.screenshotButton_Click);
            // 
            // splitContainer
            // 
            this.splitContainer.Dock = DockStyle.Fill;
            this.splitContainer.Location = new Point(0, 55);
            this.splitContainer.Margin = new Padding(0);
            this.splitContainer.Name = "splitContainer";
            this.splitContainer.Orientation = Orientation.Horizontal;
            this.splitContainer.Panel1.Controls.Add(this.spectrumAnalyzer);
            this.splitContainer.Panel2.Controls.Add(this.waterfall);
            this.splitContainer.Size = new Size(982, 715);
            this.splitContainer.SplitterDistance = 459;
            this.splitContainer.TabIndex = 38;
            // 
            // spectrumAnalyzer
            // 
            this.spectrumAnalyzer.Attack = 0.8F;
            this.spectrumAnalyzer.BandType = BandType.Center;
            this.spectrumAnalyzer.CenterFrequency = 100000000L;
            this.spectrumAnalyzer.Contrast = 0;
            this.spectrumAnalyzer.Decay = 0.5F;
            this.spectrumAnalyzer.DisplayOffset = 0;
            this.spectrumAnalyzer.DisplayRange = 90;
            this.spectrumAnalyzer.Dock = DockStyle.Fill;
            this.spectrumAnalyzer.EnableFilter = false;
            this.spectrumAnalyzer.EnableFilterMove = false;
            this.spectrumAnalyzer.EnableFrequencyMarker = false;
            this.spectrumAnalyzer.EnableHotTracking = true;
            this.spectrumAnalyzer.EnableSideFilterResize = false;
            this.spectrumAnalyzer.EnableSNR = false;
            this.spectrumAnalyzer.FilterBandwidth = 0;
            this.spectrumAnalyzer.FilterOffset = 0;
            this.spectrumAnalyzer.Frequency = 0L;
            this.spectrumAnalyzer.Location = new Point(0, 0);
            this.spectrumAnalyzer.MarkPeaks = false;
            this.spectrumAnalyzer.Name = "spectrumAnalyzer";
            this.spectrumAnalyzer.Size = new Size(982, 459);
            this.spectrumAnalyzer.SpectrumStyle = SpectrumStyle.StaticGradient;
            this.spectrumAnalyzer.SpectrumWidth = 100000000;
            this.spectrumAnalyzer.StatusText = null;
            this.spectrumAnalyzer.StepSize = 1000000;
            this.spectrumAnalyzer.TabIndex = 35;
            this.spectrumAnalyzer.UseSimpleHotTracking = false;
            this.spectrumAnalyzer.UseSmoothing = true;
            this.spectrumAnalyzer.UseSnap = false;
            this.spectrumAnalyzer.UseStepSizeForDisplay = false;
            this.spectrumAnalyzer.Zoom = 0;
            this.spectrumAnalyzer.CenterFrequencyChanged += new ManualFrequencyChangeEventHandler(this.spectrumAnalyzer_CenterFrequencyChanged);
            // 
            // waterfall
            // 
            this.waterfall.Attack = 0F;
            this.waterfall.BandType = BandType.Center;
            this.waterfall.CenterFrequency = 0L;
            this.waterfall.Contrast = 0;
            this.waterfall.Decay = 0F;
            this.waterfall.DisplayOffset = 0;
            this.waterfall.DisplayRange = 90;
            this.waterfall.Dock = DockStyle.Fill;
            this.waterfall.EnableFilter = false;
            this.waterfall.EnableFilterMove = false;
            this.waterfall.EnableFrequencyMarker = false;
            this.waterfall.EnableHotTracking = true;
            this.waterfall.EnableSideFilterResize = false;
            this.waterfall.FilterBandwidth = 0;
            this.waterfall.FilterOffset = 0;
            this.waterfall.Frequency = 0L;
            this.waterfall.Location = new Point(0, 0);
            this.waterfall.Name = "waterfall";
            this.waterfall.Size = new Size(982, 252);
            this.waterfall.SpectrumWidth = 0;
            this.waterfall.StepSize = 0;
            this.waterfall.TabIndex = 37;
            this.waterfall.TimestampInterval = 100;
            this.waterfall.UseSmoothing = false;
            this.waterfall.UseSnap = false;
            this.waterfall.UseTimestamps = true;
            this.waterfall.Zoom = 0;
            this.waterfall.CenterFrequencyChanged += new ManualFrequencyChangeEventHandler(this.spectrumAnalyzer_CenterFrequencyChanged);
            // 
            // MainForm
            // 
            this.ClientSize = new Size(982, 770);
            this.Controls.Add(this.splitContainer);
            this.Controls.Add(this.settingsTableLayoutPanel);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new Size(990, 800);
            this.Name = "MainForm";
            this.RootElement.ApplyShapeToControl = true;
            this.Text = "Spectrum Spy";
            this.ThemeName = "Fluent";
            this.FormClosing += new FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new EventHandler(this.MainForm_Load);
            this.Resize += new EventHandler(this.MainForm_Resize);
            this.Move += new EventHandler(this.MainForm_Move);
            this.settingsTableLayoutPanel.ResumeLayout(false);
            this.settingsTableLayoutPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.displayStyleComboBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.label4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.playStopButton)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.label1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spanComboBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.centerNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.label2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.rfGainTrackBar)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.label5)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.label6)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.label7)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.maxYNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.minYNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.label3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.screenshotButton)).EndInit();
            this.splitContainer.Panel1.ResumeLayout(false);
            this.splitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer)).EndInit();
            this.splitContainer.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
            this.ResumeLayout(false);
        }

        public unsafe MainForm()
        {
            // One context per processor caps how many FFT jobs can be in flight at once.
            _renderingContexts = new RenderingContext[Environment.ProcessorCount];
            for (int i = 0; i < _renderingContexts.Length; i++)
            {
                _renderingContexts[i] = new RenderingContext();
            }
            _power = (float*)_powerBuffer;
            InitializeComponent();
            ThemeResolutionService.ApplicationThemeName = "Fluent";
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Span is applied before the center, because the span handler sets the center editor's
            // Minimum and Maximum; each assignment below fires its ValueChanged handler, which
            // configures the views.
            spanComboBox.SelectedIndex = Utils.GetIntSetting("core.span", 1);
            centerNumericUpDown.Value = Utils.GetIntSetting("core.centerFrequency", 98);
            displayStyleComboBox.SelectedIndex = Utils.GetIntSetting("core.style", 1);
            minYNumericUpDown.Value = Utils.GetIntSetting("core.minY", MinY);
            maxYNumericUpDown.Value = Utils.GetIntSetting("core.maxY", MaxY);
            rfGainTrackBar.Value = Utils.GetIntSetting("core.rfGain", 5);

            // The default is the form's current bounds, so with no saved setting the window keeps
            // its designer size and position.
            int[] windowState = Utils.GetIntArraySetting("core.windowState", new int[]
            {
                this.Top,
                this.Left,
                this.Height,
                this.Width,
                (int)this.WindowState
            });
            this.Top = windowState[0];
            this.Left = windowState[1];
            this.Height = windowState[2];
            this.Width = windowState[3];
            // WindowState is applied last, after the normal bounds are restored.
            this.WindowState = (FormWindowState)windowState[4];
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The device is stopped before the settings are saved, so no more sample callbacks run
            // while the form closes.
            Stop();
            Utils.SaveSetting("core.centerFrequency", centerNumericUpDown.Value);
            Utils.SaveSetting("core.span", spanComboBox.SelectedIndex);
            Utils.SaveSetting("core.minY", minYNumericUpDown.Value);
            Utils.SaveSetting("core.maxY", maxYNumericUpDown.Value);
            Utils.SaveSetting("core.rfGain", rfGainTrackBar.Value);
            Utils.SaveSetting("core.style", displayStyleComboBox.SelectedIndex);
            Utils.SaveSetting("core.windowState", Utils.IntArrayToString(_windowState));
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
            SaveWindowState();
        }

        private void MainForm_Move(object sender, EventArgs e)
        {
            SaveWindowState();
        }

        private void SaveWindowState()
        {
            // Bounds are only recorded in the Normal state, so maximizing or minimizing does not
            // overwrite the bounds to restore; the state itself is always recorded.
            if (WindowState == FormWindowState.Normal)
            {
                _windowState[0] = Top;
                _windowState[1] = Left;
                _windowState[2] = Height;
                _windowState[3] = Width;
            }
            _windowState[4] = (int)WindowState;
        }

        /// <summary>
        /// A null _device means stopped. If Start throws, the error is shown and Stop releases
        /// whatever was opened.
        /// </summary>
        private void playStopButton_Click(object sender, EventArgs e)
        {
            if (_device == null)
            {
                try
                {
                    Start();
                }
                catch (Exception ex)
                {
                    RadMessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, RadMessageIcon.Error);
                    Stop();
                }
                playStopButton.Image = Properties.Resources.sdr_stop;
            }
            else
            {
                Stop();
                playStopButton.Image = Properties.Resources.sdr_start;
            }
        }

        private void maxYNumericUpDown_ValueChanged(object sender, EventArgs e)
        {
            // Integer division truncates toward zero, so -45 becomes -40; the scale stays on 10 dB
            // steps.
            maxYNumericUpDown.Value = (int)maxYNumericUpDown.Value / 10 * 10;
            // Keeps min at least 10 dB below max; the min handler does the same in reverse.
            minYNumericUpDown.Maximum = maxYNumericUpDown.Value - 10;
            UpdateYScale();
        }

        private void minYNumericUpDown_ValueChanged(object sender, EventArgs e)
        {
            minYNumericUpDown.Value = (int)minYNumericUpDown.Value / 10 * 10;
            maxYNumericUpDown.Minimum = minYNumericUpDown.Value + 10;
            UpdateYScale();
        }

        private void UpdateYScale()
        {
            // Offset is the top of the scale and range is its height; for example, max 0 and min
            // -90 give offset 0 and range 90.
            spectrumAnalyzer.DisplayOffset = (int)maxYNumericUpDown.Value;
            spectrumAnalyzer.DisplayRange = spectrumAnalyzer.DisplayOffset -
                (int)minYNumericUpDown.Value;
            waterfall.DisplayOffset = spectrumAnalyzer.DisplayOffset;
            waterfall.DisplayRange = spectrumAnalyzer.DisplayRange;
        }

        private void Start()
        {
            // The handler is attached before Start so the first buffers are not missed. ResetVFO
            // moves the tuner to the lower span edge before streaming begins.
            _device = new AirspyDevice(true);
            _device.RealSamplesAvailable += device_RealSamplesAvailable;
            _device.GainMode = AirspyGainMode.Linearity;
            _device.LinearityGain = (byte)rfGainTrackBar.Value;
            _device.UsePacking = Utils.GetBooleanSetting("core.usePacking");
            _device.BiasTeeEnabled = Utils.GetBooleanSetting("core.useBiasTee");
            _bufferCount = 0;
            ResetVFO();
            _device.Start();
        }

        /// <summary>
        /// Does nothing when already stopped, so it can be called from both the error path and
        /// FormClosing.
        /// </summary>
        private void Stop()
        {
            if (_device != null)
            {
                _device.Stop();
                _device.RealSamplesAvailable -= device_RealSamplesAvailable;
                _device.Dispose();
                _device = null;
            }
        }

        private void spectrumAnalyzer_CenterFrequencyChanged(object sender, FrequencyEventArgs e)
        {
            // Hz are truncated to whole MHz, so 98.7 MHz becomes 98. A value outside the editor's
            // limits is clamped and the change is cancelled; otherwise the editor is updated, and
            // its handler recenters the views.
            long centerFrequencyInMhz = e.Frequency / OneMegaHertz;
            if (centerFrequencyInMhz > centerNumericUpDown.Maximum)
            {
                centerFrequencyInMhz = (long)centerNumericUpDown.Maximum;
                e.Cancel = true;
            }
            else if (centerFrequencyInMhz < centerNumericUpDown.Minimum)
            {
                centerFrequencyInMhz = (long)centerNumericUpDown.Minimum;
                e.Cancel = true;
            }
            e.Frequency = centerFrequencyInMhz * OneMegaHertz;
            if (!e.Cancel)
            {
                centerNumericUpDown.Value = centerFrequencyInMhz;
            }
        }

        /// <summary>
        /// Moves the tuner to the lower edge of the visible span only when it lies outside [center
        /// - span/2, center + span/2]. For example, center 98 MHz and span 20 MHz give 88 to 108
        /// MHz.
        /// </summary>
        private void ResetVFO()
        {
            if (_device != null)
            {
                long currentLowerFrequency = spectrumAnalyzer.CenterFrequency - spectrumAnalyzer.SpectrumWidth / 2;
                long currentHigherFrequency = spectrumAnalyzer.CenterFrequency + spectrumAnalyzer.SpectrumWidth / 2;
                if (_device.Frequency < currentLowerFrequency || _device.Frequency > currentHigherFrequency)
                {
                    _device.Frequency = (uint)currentLowerFrequency;
                }
            }
        }

        private void spanComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The center limits keep the whole span inside the tuner range. A 20 MHz span gives 35
            // to 1890 MHz; "Full" (1875 MHz) gives 962 for both limits, leaving only one center.
            _buffersToSkip = BuffersToSkip[spanComboBox.SelectedIndex];
            spectrumAnalyzer.SpectrumWidth = (int)AvailableSpans[spanComboBox.SelectedIndex];
            waterfall.SpectrumWidth = spectrumAnalyzer.SpectrumWidth;

            centerNumericUpDown.Minimum = (MinTunerFrequency + spectrumAnalyzer.SpectrumWidth / 2) / OneMegaHertz;
            centerNumericUpDown.Maximum = (MaxTunerFrequency - spectrumAnalyzer.SpectrumWidth / 2) / OneMegaHertz;

            ResetVFO();
        }

        private void centerNumericUpDown_ValueChanged(object sender, EventArgs e)
        {
            // The editor holds MHz and the views hold Hz.
            spectrumAnalyzer.CenterFrequency = (long)centerNumericUpDown.Value * OneMegaHertz;
            waterfall.CenterFrequency = spectrumAnalyzer.CenterFrequency;
            ResetVFO();
        }

        private void rfGainTrackBar_ValueChanged(object sender, EventArgs e)
        {
            if (_device != null)
            {
                _device.LinearityGain = (byte)rfGainTrackBar.Value;
            }
        }

        private void displayStyleComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            spectrumAnalyzer.SpectrumStyle = AvailableStyles[displayStyleComboBox.SelectedIndex];
        }

        private void screenshotButton_Click(object sender, EventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();

            saveFileDialog.Filter = "PNG files|*.png";
            // The name is stamped with the local date and time.
            saveFileDialog.FileName = "spectrumspy-" + DateTime.Now.ToString("yyyy_MM_dd__HH_mm_ss") + ".png";

            using (var bmp = new Bitmap(splitContainer.Width, splitContainer.Height))
            {
                // The screen is captured before the dialog opens, so the dialog is not in the
                // image; if the user cancels, the capture is discarded.
                using (var graphics = Graphics.FromImage(bmp)) graphics.CopyFromScreen(splitContainer.PointToScreen(Point.Empty), Point.Empty, splitContainer.Size);
                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    bmp.Save(saveFileDialog.FileName, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
        }

        private unsafe void device_RealSamplesAvailable(object sender, RealSamplesEventArgs e)
        {
            // With _buffersToSkip at 2, calls 1 and 2 return and call 3 resets the counter and is
            // processed.
            _bufferCount++;
            if (_bufferCount <= _buffersToSkip)
            {
                return;
            }
            _bufferCount = 0;

            // When every context is still busy, the buffer is dropped instead of queued.
            var context = Array.Find(_renderingContexts, item => !item.Busy);
            if (context == null)
            {
                return;
            }

            // Uses only the last FFTSize samples of the buffer, which requires e.Length to be at
            // least FFTSize. Each real sample is multiplied by the Hamming window and stored as a
            // complex value.
            float* src = e.Buffer + e.Length - FFTSize;
            var dst = context.PartialIQ;

            for (int i = 0; i < FFTSize; i++)
            {
                dst[i] = src[i] * _window[i];
            }

            // Busy is set after the copy and cleared at the end of the worker job in ProcessFFT.
            context.Busy = true;

            ProcessFFT(context);
        }

        /// <summary>
        /// Overwrites the 10 bins from position-5 to position+4 with the bin at position-10,
        /// flattening a narrow spike.
        /// </summary>
        private static unsafe void Notch(float* buffer, int position)
        {
            for (int q = position - 5; q < position + 5; q++)
            {
                buffer[q] = buffer[position - 10];
            }
        }

        /// <summary>
        /// The slice being processed is described by the tuning from before this call, so minTuning
        /// and maxTuning are computed before the device is retuned. For example, with a 20 MHz
        /// sample rate, usableBandwidth is 20e6*0.5*0.8 = 8 MHz.
        /// </summary>
        private unsafe void ProcessFFT(RenderingContext context)
        {
            bool renderWaterfallLine = false;

            double usableBandwidth = _device.SampleRate * 0.5 * _usableBandwidthRatio;

            double minTuning = _device.Frequency - usableBandwidth * 0.5;
            double maxTuning = _device.Frequency + usableBandwidth * 0.5;

            uint spurAlignment = _device.SampleRate / 4;

            long lowerFrequency = spectrumAnalyzer.CenterFrequency - spectrumAnalyzer.SpectrumWidth / 2;
            long upperFrequency = spectrumAnalyzer.CenterFrequency + spectrumAnalyzer.SpectrumWidth / 2;

            // Steps the tuner by one usable bandwidth per slice. For span 88 to 108 MHz with 8 MHz
            // slices the tuner goes 88, 96, 104; at 104, maxTuning reaches 108, so it wraps to 92
            // and a waterfall line is requested.
            if (maxTuning >= upperFrequency)
            {
                _device.Frequency = (uint)(lowerFrequency + usableBandwidth * 0.5);
                renderWaterfallLine = true;
            }
            else
            {
                _device.Frequency = (uint)(_device.Frequency + usableBandwidth);
            }

            Action<object> action = obj =>
            {
                Fourier.ForwardTransform(context.PartialIQ, FFTSize, false);
                // Only the upper SpectrumSize bins of the FFT output are converted to power, with
                // FFTOffset applied.
                Fourier.SpectrumPower(context.PartialIQ + SpectrumSize, context.PartialPower, SpectrumSize, FFTOffset);

                // Trims the slice edges: with ratio 0.8, start skips 8192*0.2 = 1638 bins (about
                // 10 percent of 16384) and keeps 13107 bins.
                float* start = context.PartialPower + (int)(HorizontalResolution * (1.0 - _usableBandwidthRatio));
                int length = (int)(SpectrumSize * _usableBandwidthRatio);

                // Flattens the bin at the slice center.
                Notch(start, length / 2);

                // Each multiple of SampleRate/4 inside the slice is found by rounding t to the
                // nearest multiple. With a 20 MHz rate and slice 96 to 104 MHz, t = 101 MHz rounds
                // to 100 MHz, which maps to bin (100-96)/8*13107 = 6553.
                for (uint t = (uint)minTuning; t < maxTuning; t += spurAlignment)
                {
                    uint p = ((t + spurAlignment / 2) / spurAlignment) * spurAlignment;
                    if (p >= minTuning && p <= maxTuning)
                    {
                        int sp = (int)((p - minTuning) / usableBandwidth * length);
                        Notch(start, sp);
                    }
                }

                // Converts the slice to display points. Span 20 MHz, slice 84 to 92 MHz, lower
                // edge 88: width ceil(3276.8) = 3277 and start ceil(-1638.4) = -1638.
                int displayWidth = (int)Math.Ceiling(usableBandwidth / spectrumAnalyzer.SpectrumWidth * HorizontalResolution);
                int displayStart = (int)Math.Ceiling((minTuning - lowerFrequency) / spectrumAnalyzer.SpectrumWidth * HorizontalResolution);
                // The slice starts below the span, so only the bins above lowerFrequency are kept.
                // In the example above, newPos = 4/8*13107 = 6553 bins, and the width shrinks to
                // 1639 at column 0.
                if (displayStart < 0)
                {
                    int newPos = (int)((maxTuning - lowerFrequency) / usableBandwidth * length);
                    start += length - newPos;
                    length = newPos;
                    displayWidth += displayStart;
                    displayStart = 0;
                }
                else if (displayStart + displayWidth >= HorizontalResolution)
                {
                    double newLength = upperFrequency - minTuning;
                    length = (int)(newLength / usableBandwidth * length);
                    displayWidth = HorizontalResolution - displayStart;
                }

                // Maps length power bins onto displayWidth points of the shared row, at this
                // slice's horizontal position.
                Fourier.SmoothMaxCopy(start, _power + displayStart, length, displayWidth, 1.0f, 0.0f);

                spectrumAnalyzer.Render(_power, HorizontalResolution);

                // The waterfall is drawn on the UI thread through BeginInvoke, once per completed
                // sweep.
                if (renderWaterfallLine)
                {
                    BeginInvoke(new Action(() =>
                    {
                        waterfall.Render(_power, HorizontalResolution);
                    }));
                }

                // Frees the context for the sample callback only after the shared row has been
                // rendered.
                context.Busy = false;
            };

            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(action), null);
        }
    }
}
