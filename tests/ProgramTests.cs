/*
 * Runs DigitalRain.exe as a separate process for each test and checks it from outside: xdotool and
 * xwininfo report its windows and send fake input, and screen captures decide whether rain is
 * drawn. Run starts the program, hands it to a check and kills it afterwards if it is still
 * running, so a failed assertion leaves no process behind. WaitUntil polls a condition every 200
 * ms and fails after two minutes; Window and the preview test rely on it because the program's
 * window appears some time after the process starts.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The other jobs, run as users do: the built exe with its argument, on the X display the tests run under.
public sealed class ProgramTests
{
    /// <summary>
    /// Looked up in the test assembly's own directory.
    /// </summary>
    private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DigitalRain.exe");

    private static void Run(string arguments, Action<Process> check)
    {
        // The finally kills only a process that is still running, then waits so the process has
        // ended before it is disposed.
        using (Process program = Process.Start(Exe, arguments))
            try { check(program); }
            finally { if (!program.HasExited) program.Kill(); program.WaitForExit(); }
    }

    private static void EndsAtOnce(Process program)
    {
        // Gives the program a minute to exit by itself and requires exit code 0, so ending with a
        // nonzero code also fails.
        Assert.True(program.WaitForExit(60000));
        Assert.Equal(0, program.ExitCode);
    }

    private static string Tool(string name, string arguments)
    {
        // Output is read to its end before waiting, so the tool cannot block on a full pipe.
        var start = new ProcessStartInfo(name, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process tool = Process.Start(start))
        {
            string output = tool.StandardOutput.ReadToEnd();
            tool.WaitForExit();
            return output;
        }
    }

    private static void WaitUntil(Func<bool> condition)
    {
        // The condition is tried first, so one that is already true returns without sleeping.
        for (Stopwatch clock = Stopwatch.StartNew(); !condition(); Thread.Sleep(200))
            Assert.True(clock.Elapsed < TimeSpan.FromMinutes(2), "timed out");
    }

    // The bounds of the program's window titled "Digital Rain", once it is shown.
    private static Rectangle Window()
    {
        string window = "";
        // The anchored pattern matches the title exactly, and the search is repeated while it
        // prints nothing.
        WaitUntil(() => (window = Tool("xdotool", "search --onlyvisible --name \"^Digital Rain$\"").Trim()) != "");
        // With --shell, xdotool prints lines such as X=0, WIDTH=900 and HEIGHT=540; lines without
        // '=' are dropped, and each remaining line splits into a name and an integer.
        var values = Tool("xdotool", "getwindowgeometry --shell " + window).Split('\n').Where(line => line.Contains('='))
            .ToDictionary(line => line.Split('=')[0], line => int.Parse(line.Split('=')[1]));
        return new Rectangle(values["X"], values["Y"], values["WIDTH"], values["HEIGHT"]);
    }

    // Green glyphs on a ground that is mostly black.
    private static bool ShowsRain(Rectangle area)
    {
        using (var shot = new Bitmap(area.Width, area.Height))
        {
            using (Graphics graphics = Graphics.FromImage(shot)) graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);
            int green = 0, black = 0;
            for (int x = 0; x < area.Width; x++)
                for (int y = 0; y < area.Height; y++)
                {
                    Color pixel = shot.GetPixel(x, y);
                    // A pixel counts as green when G exceeds 100 and beats R by more than 60, e.g.
                    // (0,180,0); it counts as black when its channels add up to under 30, e.g.
                    // (10,10,5).
                    if (pixel.G > 100 && pixel.G > pixel.R + 60) green++;
                    else if (pixel.R + pixel.G + pixel.B < 30) black++;
                }
            // For the 152 by 112 host area, more than 8512 of its 17024 pixels must be black.
            return green > 20 && black > area.Width * area.Height / 2;
        }
    }

    [Fact]
    public void ScreenSaverCoversTheScreenAndEndsOnAKeyOrALongMouseMove()
    {
        foreach (string end in new[] { "key x", "mousemove_relative 20 0" })
            Run("/s", saver =>
            {
                // The saver's window must match the primary screen's bounds exactly.
                Assert.Equal(Screen.PrimaryScreen.Bounds, Window());
                // A move of 4 by 3 pixels must not end the saver within three seconds, while the
                // 20-pixel move in the loop's second pass must.
                Tool("xdotool", "mousemove_relative 4 3");
                Assert.False(saver.WaitForExit(3000));
                Tool("xdotool", end);
                EndsAtOnce(saver);
            });
    }

    [Fact]
    public void WindowShowsTheRain()
    {
        Run("/window", program =>
        {
            Rectangle window = Window();
            // The pixel check is retried until rain appears, since a check made right after the
            // window opens could find it still blank.
            Assert.Equal(new Size(900, 540), window.Size);
            WaitUntil(() => ShowsRain(window));
        });
    }

    [Fact]
    public void UnknownArgumentEndsAtOnce()
    {
        Run("/x", EndsAtOnce);
    }

    private static Form Host()
    {
        // The 152 by 112 client area is the target the preview draws into.
        var host = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(300, 300), ClientSize = new Size(152, 112) };
        host.Show();
        return host;
    }

    [Fact]
    public void PreviewDrawsInsideTheHostWindowAndEndsOnABadHandle()
    {
        foreach (string call in new[] { "/p {0}", "/p:{0}" })
            using (Form host = Host())
                Run(string.Format(call, host.Handle), preview =>
                {
                    // xwininfo must list exactly one child window of the host, and the host's
                    // client area, converted to screen coordinates, must show rain.
                    WaitUntil(() => Tool("xwininfo", "-children -id " + host.Handle).Contains(" 1 child") && ShowsRain(host.RectangleToScreen(host.ClientRectangle)));
                    Assert.False(preview.HasExited);
                });
        string gone;
        // Disposing the form destroys its window, so the handle no longer names one; DoEvents then
        // processes pending messages before the handle is used.
        using (Form host = Host()) gone = host.Handle.ToString();
        Application.DoEvents();
        // Both a handle that is not a number and the handle of a closed window must make the
        // program exit with code 0.
        Run("/p none", EndsAtOnce);
        Run("/p " + gone, EndsAtOnce);
    }
}
