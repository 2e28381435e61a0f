/*
 * Paints a borderless list box in the dark palette by drawing every row itself: each row's ground
 * takes the selection colour when selected, and its text is drawn 12 pixels in. An InfoSection
 * item shows its Name, and any other item falls back to ToString.
 */
using System.Drawing;
using System.Windows.Forms;

namespace HWInf
{
    /// <summary>
    /// The category list: each InfoSection by its Name, in the dark palette.
    /// </summary>
    internal sealed class DarkCategoryList : ListBox
    {
        public DarkCategoryList()
        {
            // OwnerDrawFixed gives every row the same ItemHeight and sends all painting to
            // OnDrawItem.
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = 26;
            // Turning IntegralHeight off keeps the set height instead of shrinking the box to
            // whole rows.
            IntegralHeight = false;
            BorderStyle = BorderStyle.None;
            BackColor = Palette.Dark;
            ForeColor = Palette.Ink;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // An index of -1 can arrive when there is no item to draw, so nothing is painted.
            if (e.Index < 0) return;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush ground = new SolidBrush(selected ? Palette.Series : Palette.Dark))
                e.Graphics.FillRectangle(ground, e.Bounds);
            InfoSection section = Items[e.Index] as InfoSection;
            Rectangle text = new Rectangle(e.Bounds.X + 12, e.Bounds.Y, e.Bounds.Width - 12, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, section != null ? section.Name : Items[e.Index].ToString(), Font, text,
                Palette.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}
