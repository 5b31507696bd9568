// Stand-in for the host of the preview, Windows' Screen Saver Settings dialog: a window with a small box,
// the monitor picture, whose handle it passes to DigitalRain.exe beside it as "/p <handle>".
// Under Mono the preview outlives its parent window, so closing this window also ends the preview.
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class PreviewHost
{
    [STAThread]
    private static void Main()
    {
        var host = new Form { Text = "Screen Saver Settings", ClientSize = new System.Drawing.Size(232, 200) };
        var monitor = new Panel { Location = new System.Drawing.Point(40, 30), Size = new System.Drawing.Size(152, 112) };
        var ok = new Button { Text = "OK", Location = new System.Drawing.Point(78, 160) };
        // Here OK only closes; the real dialog also applies the chosen saver.
        ok.Click += delegate { host.Close(); };
        host.Controls.AddRange(new Control[] { monitor, ok });
        host.AcceptButton = ok;
        Process preview = null;
        host.Shown += delegate
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DigitalRain.exe");
            preview = Process.Start(exe, "/p " + monitor.Handle);
        };
        host.FormClosed += delegate { if (preview != null && !preview.HasExited) preview.Kill(); };
        Application.Run(host);
    }
}
