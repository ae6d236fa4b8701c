using System.Drawing;
using System.Windows.Forms;

namespace BELNONEX
{
    /// <summary>
    /// "О программе": the name, the version and the developer badge.
    /// </summary>
    public sealed class AboutForm : Form
    {
        public AboutForm()
        {
            Text = "О программе"; Font = new Font("Segoe UI", 10f); ClientSize = new Size(460, 300); FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
            var name = ProductUI.Label("DjRUS", 22); name.SetBounds(28, 22, 400, 48);
            var version = ProductUI.Label("Портативный плеер, версия " + UpdateService.DisplayVersion, 10, Look.Muted); version.SetBounds(28, 76, 400, 26);
            var badge = new DeveloperBadge { Location = new Point(28, 130) };
            var close = ProductUI.Button("Закрыть", Close, true); close.SetBounds(300, 236, 132, 42);
            Look.Apply(this); Controls.AddRange(new Control[] { name, version, badge, close }); AcceptButton = close; CancelButton = close;
        }
    }
}
