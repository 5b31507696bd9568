/*
 * Tests the settings dialog and RainSettings' registry reads against the real key Software\Digital
 * Rain under HKEY_CURRENT_USER. xUnit creates a new instance for each test, so the fields record
 * whether the key exists and its two values before every test body, and Dispose deletes the key
 * and writes those values back. Parallel test runs are turned off for the assembly so that no two
 * tests use the key at the same time.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The settings job, /c, through RainSettings; each test puts the user's own settings back as it found them.
public sealed class SettingsTests : IDisposable
{
    private const string KeyPath = @"Software\Digital Rain";
    private readonly bool existed = Registry.CurrentUser.OpenSubKey(KeyPath) != null;
    private readonly object speed = Value("Speed"), size = Value("CharacterSize");

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
        // Write skips null, so a value that was absent before the test stays absent.
        if (existed) { Write("Speed", speed); Write("CharacterSize", size); }
    }

    private static object Value(string name)
    {
        // Returns null both for a missing key and for a missing value.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath)) return key == null ? null : key.GetValue(name);
    }

    private static void Write(string name, object value)
    {
        // Creates the key even when the value is null.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath)) if (value != null) key.SetValue(name, value);
    }

    private static DialogResult Show(Action<Form, NumericUpDown, NumericUpDown> act)
    {
        using (Form dialog = RainSettings.CreateDialog())
        {
            var fields = dialog.Controls.OfType<NumericUpDown>().ToArray();
            // The fields are found by their accessible names, and act runs only once the dialog is
            // shown, so the buttons are clicked inside ShowDialog's modal loop.
            dialog.Shown += delegate { act(dialog, fields.Single(f => f.AccessibleName == "Fall speed, percent"), fields.Single(f => f.AccessibleName == "Character size, pixels")); };
            return dialog.ShowDialog();
        }
    }

    [Fact]
    public void SaveWritesWhatReadGivesBack()
    {
        Assert.Equal(DialogResult.OK, Show((dialog, speed, size) => { speed.Value = 150; size.Value = 30; dialog.AcceptButton.PerformClick(); }));
        Assert.Equal(150, RainSettings.Read("Speed", 100, 25, 250));
        Assert.Equal(30, RainSettings.Read("CharacterSize", 16, 10, 48));
    }

    [Fact]
    public void CancelWritesNothing()
    {
        // The key is removed first, so any value found afterwards could only have come from the
        // dialog.
        Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
        Assert.Equal(DialogResult.Cancel, Show((dialog, speed, size) => { speed.Value = 150; size.Value = 30; dialog.CancelButton.PerformClick(); }));
        Assert.Null(Value("Speed"));
        Assert.Null(Value("CharacterSize"));
    }

    [Fact]
    public void ReadClampsAValueToItsRangeAndGivesTheFallbackForAMissingOrNonIntegerValue()
    {
        Write("Speed", 1000);
        Write("CharacterSize", 2);
        // 1000 is cut to the maximum of 250, and 2 is raised to the minimum of 10.
        Assert.Equal(250, RainSettings.Read("Speed", 100, 25, 250));
        Assert.Equal(10, RainSettings.Read("CharacterSize", 16, 10, 48));
        Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
        Assert.Equal(100, RainSettings.Read("Speed", 100, 25, 250));
        // A string value is not an integer, so Read returns the fallback of 100.
        Write("Speed", "fast");
        Assert.Equal(100, RainSettings.Read("Speed", 100, 25, 250));
    }
}
