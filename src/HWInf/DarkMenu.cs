/*
 * Builds a dark context menu. Add appends an entry that runs the given action when clicked, and
 * AddSeparator appends a divider. The nested colour table gives the professional renderer the
 * palette's colours for the ground, the borders, the hover and the separators.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HWInf
{
    /// <summary>
    /// A context menu in the dark palette. The shortcut beside an entry is only shown: the form
    /// handles the key itself.
    /// </summary>
    internal sealed class DarkMenu : ContextMenuStrip
    {
        public DarkMenu()
        {
            BackColor = Palette.Dark;
            ForeColor = Palette.Ink;
            ShowImageMargin = false;
            // The renderer reads its colours from Colors, so the overrides below decide how the
            // menu is painted.
            Renderer = new ToolStripProfessionalRenderer(new Colors());
        }

        public ToolStripMenuItem Add(string text, string shortcut, Action onClick)
        {
            // ShortcutKeyDisplayString is text only and no ShortcutKeys are set, so the key does
            // nothing through the menu.
            ToolStripMenuItem item = new ToolStripMenuItem(text) { ShortcutKeyDisplayString = shortcut, ForeColor = Palette.Ink };
            // A null onClick is stored as is and throws only when the entry is clicked.
            item.Click += (_, __) => onClick();
            Items.Add(item);
            return item;
        }

        public void AddSeparator()
        {
            Items.Add(new ToolStripSeparator());
        }

        private sealed class Colors : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground { get { return Palette.Dark; } }
            public override Color MenuBorder { get { return Palette.Grid; } }
            public override Color MenuItemBorder { get { return Palette.Series; } }
            public override Color MenuItemSelected { get { return Palette.Series; } }
            public override Color SeparatorDark { get { return Palette.Grid; } }
            /// <summary>
            /// The light half of the separator matches the ground, so only the Grid line shows.
            /// </summary>
            public override Color SeparatorLight { get { return Palette.Dark; } }
        }
    }
}
