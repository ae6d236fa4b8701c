using System;
using System.Drawing;
using System.Windows.Forms;

namespace BELNONEX
{
    /// <summary>
    /// Labels and buttons for the product's own dialogs, in the EditorDialog look.
    /// </summary>
    public static class ProductUI
    {
        public static Label Label(string text, float size) { return Label(text, size, Look.Ink); }
        public static Label Label(string text, float size, Color color) { return new Label { Text = text, Font = new Font("Segoe UI", size, size >= 16 ? FontStyle.Bold : FontStyle.Regular), ForeColor = color, BackColor = Color.Transparent }; }
        public static ActionButton Button(string text, Action click, bool primary)
        {
            var b = new ActionButton { Text = text, Tag = primary ? "primary" : null, Font = new Font("Segoe UI", 11f, primary ? FontStyle.Bold : FontStyle.Regular) };
            Look.Apply(b); b.Click += (s, e) => click(); return b;
        }
    }
}
