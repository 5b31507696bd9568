/*
 * Starts the program as a screen saver, with the first argument choosing a settings dialog, a
 * normal window, a preview embedded in another window, or full-screen rain on every monitor.
 * RainSettings keeps two integers under one current-user registry key. The dialog writes them, and
 * each Rain reads them in its constructor, so a change applies only to windows created after it.
 * An unrecognised mode exits without showing anything.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class Program
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern IntPtr SetParent(IntPtr child, IntPtr parent);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr window, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr window, int index, int value);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr window, out Rect rect);

    [STAThread]
    private static void Main(string[] args)
    {
        SetProcessDPIAware();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // No arguments means "/s". Otherwise anything after a colon is dropped, and the rest is
        // lower-cased with dashes turned into slashes, so "-P:1234" becomes "/p".
        string mode = args.Length == 0 ? "/s" : args[0].Split(':')[0].ToLowerInvariant().Replace('-', '/');
        if (mode == "/c")
        {
            using (Form dialog = RainSettings.CreateDialog()) dialog.ShowDialog();
        }
        else if (mode == "/window")
        {
            Application.Run(new Rain(false));
        }
        else if (mode == "/p")
        {
            // The parent handle is the text after the colon if there is one, otherwise the second
            // argument; a missing or non-numeric handle ends the program quietly.
            string text = args[0].Split(':').Length > 1 ? args[0].Split(':')[1] : (args.Length > 1 ? args[1] : "");
            long parentHandle;
            if (!long.TryParse(text, out parentHandle)) return;
            IntPtr parent = new IntPtr(parentHandle);
            Rect parentRectangle;
            // GetClientRect reports a zero origin, so Right and Bottom are the parent's client
            // width and height.
            if (!IsWindow(parent) || !GetClientRect(parent, out parentRectangle)) return;

            using (Rain preview = new Rain(false, true))
            using (Timer ownerWatch = new Timer { Interval = 250 })
            {
                preview.FormBorderStyle = FormBorderStyle.None;
                preview.ShowInTaskbar = false;
                IntPtr previewHandle = preview.Handle;
                // Index -16 selects the window style; the mask clears the top (popup) bit and sets
                // the child bit so the form can sit inside the parent.
                SetWindowLong(previewHandle, -16, (GetWindowLong(previewHandle, -16) & 0x7FFFFFFF) | 0x40000000);
                SetParent(previewHandle, parent);
                preview.SetBounds(0, 0, parentRectangle.Right, parentRectangle.Bottom);
                // Polls the parent every 250 ms, closing the preview once the parent is gone,
                // which ends Application.Run, and following any resize.
                ownerWatch.Tick += delegate
                {
                    Rect rectangle;
                    if (!IsWindow(parent) || !GetClientRect(parent, out rectangle)) { preview.Close(); return; }
                    if (preview.Width != rectangle.Right || preview.Height != rectangle.Bottom)
                        preview.SetBounds(0, 0, rectangle.Right, rectangle.Bottom);
                };
                ownerWatch.Start();
                Application.Run(preview);
            }
        }
        else if (mode != "/s")
        {
            return;
        }
        else
        {
            Cursor.Hide();
            try
            {
                // One borderless window is opened for each monitor, each covering that screen's
                // bounds.
                foreach (Screen screen in Screen.AllScreens)
                {
                    Rain window = new Rain(true);
                    window.Bounds = screen.Bounds;
                    window.Show();
                }
                // Runs with no main form, so the loop ends only when an input handler in Rain
                // calls Application.Exit; the finally then restores the cursor.
                Application.Run();
            }
            finally { Cursor.Show(); }
        }
    }

    /// <summary>
    /// Four ints in RECT order, filled in by GetClientRect.
    /// </summary>
    private struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}

internal static class RainSettings
{
    private const string KeyPath = @"Software\Digital Rain";

    /// <summary>
    /// Only an integer registry value is used, and it is clamped to the range: a stored 300 for a
    /// 25 to 250 range gives 250. A missing key or value, or one of another type, returns the
    /// fallback.
    /// </summary>
    public static int Read(string name, int fallback, int minimum, int maximum)
    {
        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath))
        {
            object value = key == null ? null : key.GetValue(name);
            return value is int ? Math.Max(minimum, Math.Min(maximum, (int)value)) : fallback;
        }
    }

    public static Form CreateDialog()
    {
        var dialog = new Form
        {
            Text = "Digital Rain Settings",
            ClientSize = new System.Drawing.Size(335, 134),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            MaximizeBox = false,
            MinimizeBox = false,
            AutoScaleMode = AutoScaleMode.Font,
        };
        // The up-down ranges match the clamps used by Read, so a stored value always fits the
        // control.
        var speed = new NumericUpDown
        {
            Minimum = 25, Maximum = 250, Increment = 5, Value = Read("Speed", 100, 25, 250),
            Location = new System.Drawing.Point(222, 19), Width = 90, AccessibleName = "Fall speed, percent",
        };
        var size = new NumericUpDown
        {
            Minimum = 10, Maximum = 48, Value = Read("CharacterSize", 16, 10, 48),
            Location = new System.Drawing.Point(222, 54), Width = 90, AccessibleName = "Character size, pixels",
        };
        var save = new Button { Text = "Save", Location = new System.Drawing.Point(155, 94), Width = 75 };
        var cancel = new Button { Text = "Cancel", Location = new System.Drawing.Point(237, 94), Width = 75, DialogResult = DialogResult.Cancel };
        // Writes both values as integers, creating the key if needed; setting DialogResult then
        // closes the modal dialog.
        save.Click += delegate
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue("Speed", (int)speed.Value);
                key.SetValue("CharacterSize", (int)size.Value);
            }
            dialog.DialogResult = DialogResult.OK;
        };
        dialog.Controls.AddRange(new Control[] {
            new Label { Text = "Fall speed (%)", AutoSize = true, Location = new System.Drawing.Point(18, 22) }, speed,
            new Label { Text = "Character size (px)", AutoSize = true, Location = new System.Drawing.Point(18, 57) }, size,
            save, cancel,
        });
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;
        return dialog;
    }
}
