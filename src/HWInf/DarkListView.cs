using System.Drawing;
using System.Windows.Forms;

namespace HWInf
{
    /// <summary>
    /// The table: a details view in the dark palette. Each item's Tag is its InfoRow; a Header
    /// row is drawn as a group heading across the row, an Alarm row in the warning colour.
    /// </summary>
    internal sealed class DarkListView : ListView
    {
        public DarkListView()
        {
            View = View.Details;
            FullRowSelect = true;
            HideSelection = false;
            OwnerDraw = true;
            BorderStyle = BorderStyle.None;
            BackColor = Palette.Dark;
            ForeColor = Palette.Ink;
            DoubleBuffered = true;
        }

        protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
        {
            using (SolidBrush ground = new SolidBrush(Palette.Grid))
                e.Graphics.FillRectangle(ground, e.Bounds);
            Rectangle text = new Rectangle(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 6, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, e.Header.Text, Font, text, Palette.Muted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
        {
            InfoRow row = e.Item.Tag as InfoRow;
            bool header = row != null && row.Kind == RowKind.Header;
            if (header && e.ColumnIndex > 0) return;

            // The first cell's bounds may span the whole row: a heading takes all of it, a value its column.
            Rectangle cell = header ? e.Item.Bounds
                : new Rectangle(e.Bounds.X, e.Bounds.Y, Columns[e.ColumnIndex].Width, e.Bounds.Height);
            using (SolidBrush ground = new SolidBrush(e.Item.Selected && !header ? Palette.Series : Palette.Dark))
                e.Graphics.FillRectangle(ground, cell);

            Color ink = header ? Palette.Ink2 : row != null && row.Kind == RowKind.Alarm ? Palette.Critical : Palette.Ink;
            if (e.Item.Selected && !header) ink = Palette.Ink;
            Font font = header ? new Font(Font, FontStyle.Bold) : Font;
            Rectangle text = new Rectangle(cell.X + 6, cell.Y, cell.Width - 6, cell.Height);
            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, font, text, ink,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (header) font.Dispose();
        }
    }
}
