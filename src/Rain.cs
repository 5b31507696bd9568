using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Full-screen instances quit the whole application on a key press, click, wheel turn, or a mouse
/// move of more than 8 pixels on either axis. Windowed instances start at 900 by 540.
/// </summary>
internal sealed class Rain : Form
{
    /// <summary>
    /// Pool of characters the streams draw from at random.
    /// </summary>
    private const string Glyphs = "アイウエオカキクケコサシスセソタチツテトナニヌネノハヒフヘホマミムメモヤユヨラリルレロワヲン0123456789・※＋＝：";
    private readonly int cellSize;
    private readonly double speedMultiplier;
    private readonly Random random;
    private readonly Font font;
    private readonly Timer timer;
    /// <summary>
    /// Indices 0 to 16 form a dark-to-bright green ramp for tails, and index 17 is the near-white
    /// head colour.
    /// </summary>
    private readonly SolidBrush[] colors = new SolidBrush[18];
    private readonly bool fullScreen;
    private readonly Point startMouse;

    /// <summary>
    /// Head is the fractional row of the leading character, and Speed is the number of rows added
    /// per tick before the user multiplier.
    /// </summary>
    private sealed class Stream
    {
        public double Head;
        public double Speed;
        public int Length;
        public char[] Symbols;
    }

    private Stream[] streams = new Stream[0];

    public Rain(bool fullScreen, bool embeddedPreview = false)
    {
        // Each instance gets its own seed from a new GUID's hash instead of the default.
        random = new Random(Guid.NewGuid().GetHashCode());
        this.fullScreen = fullScreen;
        int requestedSize = RainSettings.Read("CharacterSize", 16, 10, 48);
        // A preview uses half the stored size, clamped to 6 to 10: a size of 16 gives an 8 px font
        // in a 10 px cell.
        if (embeddedPreview) requestedSize = Math.Max(6, Math.Min(10, (int)Math.Round(requestedSize * .5)));
        font = new Font("Yu Gothic", requestedSize, FontStyle.Regular, GraphicsUnit.Pixel);
        cellSize = requestedSize + (embeddedPreview ? 2 : 4);
        speedMultiplier = RainSettings.Read("Speed", 100, 25, 250) / 100.0;
        startMouse = Cursor.Position;
        Text = "Digital Rain";
        BackColor = Color.Black;
        DoubleBuffered = true;
        ShowInTaskbar = !fullScreen;
        for (int i = 0; i < colors.Length - 1; i++)
            colors[i] = new SolidBrush(Color.FromArgb(i * 2, 14 + i * 13, i * 5));
        colors[colors.Length - 1] = new SolidBrush(Color.FromArgb(215, 255, 226));
        timer = new Timer { Interval = 32 };
        timer.Tick += Animate;
        if (fullScreen)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            KeyPreview = true;
            KeyDown += delegate { Application.Exit(); };
            MouseDown += delegate { Application.Exit(); };
            MouseWheel += delegate { Application.Exit(); };
            MouseMove += delegate
            {
                Point now = Cursor.Position;
                if (Math.Abs(now.X - startMouse.X) > 8 || Math.Abs(now.Y - startMouse.Y) > 8) Application.Exit();
            };
        }
        else ClientSize = new Size(900, 540);
        timer.Start();
    }

    /// <summary>
    /// Length is 9 to 31 symbols and speed 0.17 to 0.82 rows per tick. On a fresh layout, scatter
    /// spreads heads over -rows to rows-1 so the screen starts already filled; a replacement starts
    /// 1 to 17 rows above the top.
    /// </summary>
    private Stream NewStream(int rows, bool scatter)
    {
        int length = random.Next(9, 32);
        char[] symbols = new char[length];
        for (int i = 0; i < length; i++) symbols[i] = Glyph();
        return new Stream { Head = scatter ? random.Next(-rows, rows) : -random.Next(1, 18), Speed = .17 + random.NextDouble() * .65, Length = length, Symbols = symbols };
    }

    private char Glyph() { return Glyphs[random.Next(Glyphs.Length)]; }

    private void Animate(object sender, EventArgs args)
    {
        // At least one column and row is used even when the client area is smaller than one cell.
        int columns = Math.Max(1, ClientSize.Width / cellSize), rows = Math.Max(1, ClientSize.Height / cellSize);
        // Rebuilds every stream when the column count changes, including the first tick, when the
        // array is empty.
        if (streams.Length != columns)
        {
            streams = new Stream[columns];
            for (int column = 0; column < columns; column++) streams[column] = NewStream(rows, true);
        }
        for (int column = 0; column < columns; column++)
        {
            Stream stream = streams[column];
            int oldHead = (int)Math.Floor(stream.Head);
            stream.Head += stream.Speed * speedMultiplier;
            int newHead = (int)Math.Floor(stream.Head);
            // The symbol for a row is chosen by row modulo Length, so entering a new row replaces
            // the symbol the head will show there. The double modulo keeps negative rows in range:
            // row -2 with Length 10 gives -2, then 8, then 8.
            if (newHead != oldHead) stream.Symbols[(((oldHead + 1) % stream.Length) + stream.Length) % stream.Length] = Glyph();
            if (random.Next(5) == 0) stream.Symbols[random.Next(stream.Length)] = Glyph();
            // A stream is replaced once its tail has moved below the last row.
            if (stream.Head - stream.Length > rows) streams[column] = NewStream(rows, false);
        }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        for (int column = 0; column < streams.Length; column++)
        {
            Stream stream = streams[column];
            int head = (int)Math.Floor(stream.Head);
            for (int segment = 0; segment < stream.Length; segment++)
            {
                int row = head - segment;
                if (row < 0 || row * cellSize >= ClientSize.Height) continue;
                // The head uses the bright brush; segment s uses 16 - 16*s/Length in integer
                // arithmetic, so with Length 10 segment 5 gets 8 and segment 9 gets 2.
                int intensity = segment == 0 ? 17 : 16 - 16 * segment / stream.Length;
                // Indexing by row instead of segment keeps each glyph fixed in its cell while the
                // stream slides past it.
                e.Graphics.DrawString(stream.Symbols[((row % stream.Length) + stream.Length) % stream.Length].ToString(), font, colors[intensity], column * cellSize + 3, row * cellSize);
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { timer.Dispose(); font.Dispose(); foreach (var brush in colors) if (brush != null) brush.Dispose(); }
        base.Dispose(disposing);
    }
}
