// Stand-in for Telerik UI for WinForms, which is not served here: each control that MainForm uses hands on to
// its Windows Forms counterpart, with only the members MainForm uses.
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Telerik.WinControls.UI.Data;

namespace Telerik.WinControls
{
    public static class ThemeResolutionService
    {
        /// <summary>
        /// This is only stored, so no theme takes effect; in Telerik, setting it applies the named
        /// theme to the application's controls.
        /// </summary>
        public static string ApplicationThemeName { get; set; }
    }

    public class RootRadElement
    {
        public bool ApplyShapeToControl { get; set; }
    }
}

namespace Telerik.WinControls.Themes
{
    public class FluentTheme
    {
    }
}

namespace Telerik.WinControls.UI.Data
{
    public class PositionChangedEventArgs : EventArgs
    {
        public PositionChangedEventArgs(int position)
        {
            Position = position;
        }

        public int Position { get; }
    }

    public delegate void PositionChangedEventHandler(object sender, PositionChangedEventArgs e);
}

namespace Telerik.WinControls.UI
{
    public class RadForm : Form, ISupportInitialize
    {
        public RootRadElement RootElement { get; } = new RootRadElement();

        public string ThemeName { get; set; }

        public void BeginInit() { }

        public void EndInit() { }
    }

    public class RadButton : Button, ISupportInitialize
    {
        public void BeginInit() { }

        public void EndInit() { }
    }

    public class RadLabel : Label, ISupportInitialize
    {
        public void BeginInit() { }

        public void EndInit() { }
    }

    public enum RadDropDownStyle
    {
        DropDown,
        DropDownList
    }

    public class RadListDataItem
    {
        public string Text { get; set; }

        public override string ToString()
        {
            return Text;
        }
    }

    public class RadDropDownList : ComboBox, ISupportInitialize
    {
        public new RadDropDownStyle DropDownStyle
        {
            get { return base.DropDownStyle == ComboBoxStyle.DropDownList ? RadDropDownStyle.DropDownList : RadDropDownStyle.DropDown; }
            set { base.DropDownStyle = value == RadDropDownStyle.DropDownList ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown; }
        }

        public new event PositionChangedEventHandler SelectedIndexChanged;

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            SelectedIndexChanged?.Invoke(this, new PositionChangedEventArgs(SelectedIndex));
        }

        public void BeginInit() { }

        public void EndInit() { }
    }

    public class RadSpinEditor : NumericUpDown
    {
        // Not handed on to TextAlign: Mono draws right-aligned text out of the box.
        public HorizontalAlignment TextAlignment { get; set; }

        public decimal? NullableValue
        {
            get { return Value; }
            // Null sets Minimum and the getter never gives null, unlike Telerik, where a null
            // value leaves the editor empty.
            set { Value = value ?? Minimum; }
        }
    }

    public class RadTrackBar : TrackBar
    {
        public new float Maximum
        {
            get { return base.Maximum; }
            set { base.Maximum = (int)value; }
        }

        public new float Value
        {
            get { return base.Value; }
            set { base.Value = (int)value; }
        }

        public int LargeTickFrequency
        {
            get { return TickFrequency; }
            set { TickFrequency = value; }
        }
    }

    public enum RadMessageIcon
    {
        Error = MessageBoxIcon.Error
    }

    public static class RadMessageBox
    {
        /// <summary>
        /// This shows the plain Windows Forms message box, not Telerik's themed dialog.
        /// </summary>
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, RadMessageIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, (MessageBoxIcon)icon);
        }
    }
}
