/*
 * Holds a list row's cell texts and colors and turns them into a WinForms ListViewItem, where the
 * first string becomes the item text and the rest its subitems.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RenderBoss {
    class ListRow {
        public List<string> items;
        public Color backcolor = Color.Transparent;
        public Color forecolor = Color.White;
        
        internal ListRow() {
            this.items = new List<string>();
        }
        /// <summary>
        /// Keeps the given list itself, so later changes to it show up in the row.
        /// </summary>
        internal ListRow(List<string> items) {
            this.items = items;
        }
        internal ListRow(string[] items) {
            this.items = new List<string>();
            this.items.AddRange(items);
        }
        /// <summary>
        /// Keeps the current foreground color.
        /// </summary>
        internal void setBackground(Color bg) {
            setColors(bg, this.forecolor);
        }

        internal void setColors(Color bg, Color fg) {
            this.backcolor = bg;
            this.forecolor = fg;
        }
        internal ListViewItem getListViewItem() {
            ListViewItem row = new ListViewItem(items.ToArray());
            row.BackColor = backcolor;
            row.ForeColor = forecolor;
            return row;
        }
    }
}
