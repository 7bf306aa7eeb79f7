// Stand-in for the Windows certificate picker, compiled into TeldaLia. Under Mono,
// System.Security's X509Certificate2UI.SelectFromCollection throws NotImplementedException; this
// class, in the TeldaLia namespace, is found first by TokenSigning and TokenSigningSHA2. On
// Windows it hands on to the real picker; elsewhere it lists the collection's certificates in a
// small Windows Forms dialog, shown on the thread that owns hwndParent, and returns the chosen one
// (none on cancel).
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace TeldaLia
{
    internal static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag, IntPtr hwndParent)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return System.Security.Cryptography.X509Certificates.X509Certificate2UI.SelectFromCollection(certificates, title, message, selectionFlag, hwndParent);
            }
            Control owner = hwndParent == IntPtr.Zero ? null : Control.FromHandle(hwndParent);
            if (owner != null && owner.InvokeRequired)
            {
                return (X509Certificate2Collection)owner.Invoke(new Func<X509Certificate2Collection>(() => SelectFromCollection(certificates, title, message, selectionFlag, IntPtr.Zero)));
            }
            X509Certificate2Collection selection = new X509Certificate2Collection();
            using (Form dialog = new Form())
            {
                dialog.Text = title;
                dialog.Width = 520;
                dialog.Height = 300;
                dialog.TopMost = true;
                dialog.StartPosition = FormStartPosition.CenterScreen;
                Label label = new Label { Text = message, Dock = DockStyle.Top, Height = 24 };
                ListBox list = new ListBox { Dock = DockStyle.Fill };
                list.Items.AddRange(certificates.Cast<X509Certificate2>()
                    .Select(cert => cert.GetNameInfo(X509NameType.SimpleName, false) + " - " + cert.GetNameInfo(X509NameType.SimpleName, true) + " - " + cert.NotAfter.ToString("dd/MM/yyyy"))
                    .ToArray());
                Panel bar = new Panel { Dock = DockStyle.Bottom, Height = 40 };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(320, 8) };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(410, 8) };
                bar.Controls.Add(ok);
                bar.Controls.Add(cancel);
                dialog.Controls.Add(list);
                dialog.Controls.Add(label);
                dialog.Controls.Add(bar);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                if (list.Items.Count > 0)
                    list.SelectedIndex = 0;
                if (dialog.ShowDialog() == DialogResult.OK && list.SelectedIndex >= 0)
                {
                    selection.Add(certificates[list.SelectedIndex]);
                }
            }
            return selection;
        }
    }
}
