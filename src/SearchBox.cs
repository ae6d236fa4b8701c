using System.Drawing;
using System.Windows.Forms;

namespace BELNONEX
{
    /// <summary>
    /// The box whose text BuildGrid filters pads by.
    /// </summary>
    public sealed class SearchBox : TextBox
    {
        public SearchBox() { AccessibleName = "Поиск по названию"; Font = new Font("Segoe UI", 10f); BorderStyle = BorderStyle.FixedSingle; }
    }
}
