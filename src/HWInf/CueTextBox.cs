using System;
using System.Drawing;
using System.Windows.Forms;

namespace HWInf
{
    /// <summary>
    /// A text box that shows a muted hint while it is empty. The hint is a label laid over the
    /// box, so Text never holds it.
    /// </summary>
    internal sealed class CueTextBox : TextBox
    {
        private readonly Label _cue = new Label { AutoSize = true, Location = new Point(2, 1), Cursor = Cursors.IBeam };

        public CueTextBox()
        {
            BackColor = Palette.Dark;
            ForeColor = Palette.Ink;
            BorderStyle = BorderStyle.FixedSingle;
            _cue.ForeColor = Palette.Muted;
            _cue.BackColor = Palette.Dark;
            _cue.Click += (_, __) => Focus();
            Controls.Add(_cue);
        }

        public string Cue
        {
            get { return _cue.Text; }
            set { _cue.Text = value; }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            _cue.Visible = Text.Length == 0;
            base.OnTextChanged(e);
        }
    }
}
