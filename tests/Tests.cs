/*
 * Jobs run the whole program, either through Module.Main on a thread of its own or as a separate
 * mono process, and drive it with X tools, the registry and its private fields. Rules call
 * CMHook's static methods directly. Most Jobs tests write the five settings with Save before a
 * start, because the form reads them on construction. All tests share the registry key, the named
 * semaphore, the screen and CMHook's static state, so the assembly runs them one at a time.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Test;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The hook's state, which CMHook keeps in protected fields, and a mouse move as the hook reports it.
class HookState : CMHook
{
    public static bool Running { get { return m_bRunning; } }
    public static bool Counting { get { return m_bIsSet; } set { m_bIsSet = value; } }
    public static int Count { get { return m_nTCount; } set { m_nTCount = value; } }

    /// <summary>
    /// Builds a zeroed 32-byte block with x at offset 0 and y at offset 4, then calls HookCallback
    /// directly with code 0, so the hook's state can be checked as soon as it returns.
    /// </summary>
    public static void MoveTo(int x, int y)
    {
        IntPtr info = Marshal.AllocHGlobal(32);
        Marshal.Copy(new byte[32], 0, info, 32);
        Marshal.WriteInt32(info, 0, x);
        Marshal.WriteInt32(info, 4, y);
        HookCallback(0, (IntPtr)0x0200, info);
        Marshal.FreeHGlobal(info);
    }
}

public class Jobs
{
    static readonly Rectangle Screen = System.Windows.Forms.Screen.PrimaryScreen.Bounds;

    /// <summary>
    /// Writes the same value names the form reads, so the next start loads these as the boxes'
    /// values.
    /// </summary>
    static void Save(int topLeft, int topRight, int bottomLeft, int bottomRight, int hoverTime)
    {
        Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\LazyLocker");
        key.SetValue("TopLeft", topLeft);
        key.SetValue("TopRight", topRight);
        key.SetValue("BottomLeft", bottomLeft);
        key.SetValue("BottomRight", bottomRight);
        key.SetValue("HoverTime", hoverTime);
        key.Close();
    }

    /// <summary>
    /// Reads a private instance field declared on the object's runtime type, such as a Form1
    /// control or the message box's text.
    /// </summary>
    static T Field<T>(object o, string name)
    {
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    static string Run(string file, string args)
    {
        // Output is read to the end before WaitForExit, so a child that fills the pipe is not left
        // blocked.
        Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    static void Pump(int ms)
    {
        // Runs the calling thread's message loop in 20 ms steps; tests call it inside
        // whileRunning, on the program's thread, where a plain sleep would stall the form.
        for (DateTime end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(20))
            Application.DoEvents();
    }

    // A window named as the taskbar, along the bottom of the screen.
    static Process StartTaskBar()
    {
        // For a 1920x1080 screen the geometry is 1920x40+0+1040: full width, 40 pixels high, flush
        // with the bottom edge.
        return Process.Start("xlogo", "-bw 0 -name Shell_TrayWnd -geometry " + Screen.Width + "x40+0+" + (Screen.Height - 40));
    }

    static bool TaskBarMapped()
    {
        return Run("xwininfo", "-name Shell_TrayWnd").Contains("IsViewable");
    }

    // Runs the program as Module starts it, on a thread of its own, and hands its first window
    // to whileRunning on that thread.
    static int Main(string[] args, Action<Form> whileRunning)
    {
        int result = -1;
        // Windows Forms needs an STA thread, and as a background thread it cannot keep the test
        // host alive if a run never ends.
        Thread program = new Thread(() => result = Module.Main(args));
        program.SetApartmentState(ApartmentState.STA);
        program.IsBackground = true;
        program.Start();
        Form window = null;
        // Polls every 100 ms, for up to 60 s, until a window with the title has a handle that
        // Invoke can post to. If OpenForms changes mid-enumeration, the InvalidOperationException
        // simply retries.
        for (DateTime end = DateTime.Now.AddSeconds(60); window == null && DateTime.Now < end; Thread.Sleep(100))
        {
            try { window = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Lazy Locker 2.0" && f.IsHandleCreated); }
            catch (InvalidOperationException) { }
        }
        Exception failure = null;
        // An exception from whileRunning is held rather than thrown inside Invoke, so the thread
        // is joined and collected before the test fails.
        window.Invoke((MethodInvoker)delegate
        {
            try { whileRunning(window); } catch (Exception e) { failure = e; }
        });
        Assert.True(program.Join(60000));

        // Under Mono, what the ended run leaves to the finalizer can deadlock with the next run.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        if (failure != null)
            ExceptionDispatchInfo.Capture(failure).Throw();
        return result;
    }

    // The same for a start that opens Form1; the tray's Exit then ends it.
    static int Start(string[] args, Action<Form1> whileRunning)
    {
        return Main(args, window =>
        {
            // Exit is clicked in a finally, so a failed check still ends the run and Main's join
            // succeeds.
            try { whileRunning((Form1)window); } finally { Field<MenuItem>(window, "m_miExit").PerformClick(); }
        });
    }

    [Fact]
    public void StartNormallyShowsTheWindowAndWatchesTheSavedCorners()
    {
        Save(20, 0, 0, 0, 3);
        Assert.Equal(0, Start(new string[0], form =>
        {
            Assert.True(form.Visible);
            Assert.Equal("20", form.Controls["TopLeft"].Text);
            Assert.True(Field<NotifyIcon>(form, "m_NotifyIcon").Visible);
            Assert.True(HookState.Running);
            Assert.True(CMHook.HitTest(new CMHook.POINT { x = 15, y = 15 }, CHotSpot.TL));
        }));
    }

    [Fact]
    public void StartQuietlyShowsOnlyTheTrayIcon()
    {
        Save(20, 0, 0, 0, 3);
        Assert.Equal(0, Start(new[] { "silent" }, form =>
        {
            Assert.False(form.Visible);
            Assert.True(Field<NotifyIcon>(form, "m_NotifyIcon").Visible);
            Assert.True(HookState.Running);
            Assert.True(CMHook.HitTest(new CMHook.POINT { x = 15, y = 15 }, CHotSpot.TL));
        }));
    }

    [Fact]
    public void SecondStartSaysSoAndEnds()
    {
        // The test takes the semaphore's single count first, so the run finds it taken. Main then
        // finds the message box, whose caption matches the title, and closes it after reading its
        // text.
        Semaphore running = new Semaphore(1, 1, "LazyLocker");
        Assert.True(running.WaitOne(1000));
        string shown = null;
        Assert.Equal(0, Main(new string[0], box =>
        {
            shown = box.Text + ": " + Field<string>(box, "msgbox_text");
            box.Close();
        }));
        running.Release();
        Assert.Equal("Lazy Locker 2.0: Program is already running.", shown);
    }

    [Fact]
    public void RestingInAnEnabledCornerLocks()
    {
        Save(10, 0, 10, 10, 1);
        // A separate process lets its stdout be read; each LockWorkStation line counts as one
        // lock.
        Process program = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Form1).Assembly.Location + "\" silent") { UseShellExecute = false, RedirectStandardOutput = true });
        int locks = 0;
        program.OutputDataReceived += (s, e) => { if (e.Data == "LockWorkStation") Interlocked.Increment(ref locks); };
        program.BeginOutputReadLine();
        try
        {
            // The program is ready once the hook sees a move into the corner: until then, try again.
            for (int i = 0; i < 10 && locks == 0; i++)
            {
                // Each try first moves to (300, 300) to leave every zone, then rests in the
                // 10-pixel top-left zone for 2.5 s, past the 1 s hover time.
                Run("xdotool", "mousemove 300 300 sleep 0.2 mousemove 2 2 sleep 2.5");
            }
            Assert.Equal(1, locks);

            // The top-right corner has size 0.
            Run("xdotool", "mousemove 300 300 sleep 0.2 mousemove " + (Screen.Width - 1) + " 0 sleep 2.5 mousemove 300 300");
            Assert.Equal(1, locks);
        }
        finally
        {
            program.Kill();
        }
    }

    [Fact]
    public void ChangedBoxesTakeEffectAndAreKept()
    {
        Save(0, 0, 0, 0, 3);
        Start(new string[0], form =>
        {
            ((NumericUpDown)form.Controls["TopRight"]).Value = 30;
            // With TR at 30 on width W, the zone starts at W - 30, so (W - 25, 25) lies inside it.
            Assert.True(CMHook.HitTest(new CMHook.POINT { x = Screen.Width - 25, y = 25 }, CHotSpot.TR));
            ((NumericUpDown)form.Controls["HoverTime"]).Value = 0;
        });
        Start(new string[0], form =>
        {
            Assert.Equal("30", form.Controls["TopRight"].Text);
            Assert.Equal("0", form.Controls["HoverTime"].Text);
        });
    }

    [Fact]
    public void PreviewStandsInForTheTaskbarUntilReset()
    {
        Save(0, 0, 50, 0, 3);
        Process bar = StartTaskBar();
        try
        {
            Start(new string[0], form =>
            {
                Pump(1000);
                form.Controls["BottomLeft"].Focus();
                Pump(500);
                Hover hover = Field<Hover>(form, "m_Hover");
                Assert.True(hover.Visible);
                Assert.Equal(new Point(0, Screen.Height - hover.Height), hover.Location);
                Assert.False(TaskBarMapped());
                Assert.True(Field<TaskBar>(hover, "m_wndTaskBar").Visible);

                // The zone is painted over the snapshot in the preview's bottom-left corner.
                Rectangle client = hover.RectangleToScreen(hover.ClientRectangle);
                Bitmap shot = new Bitmap(client.Width, client.Height);
                Graphics.FromImage(shot).CopyFromScreen(client.Location, Point.Empty, client.Size);
                // Pixel (7, height - 3) is inside the 50-pixel zone; (57, height - 57) is 7 pixels
                // beyond it on both axes.
                Assert.Equal(Color.DarkSalmon.ToArgb(), shot.GetPixel(7, client.Height - 3).ToArgb());
                Assert.NotEqual(Color.DarkSalmon.ToArgb(), shot.GetPixel(57, client.Height - 57).ToArgb());

                form.Hide();
                Assert.False(hover.Visible);
                Assert.True(TaskBarMapped());
            });
        }
        finally
        {
            bar.Kill();
        }
    }

    [Fact]
    public void PauseCancelsTheCountUntilResumed()
    {
        Save(10, 0, 0, 0, 3);
        Start(new string[0], form =>
        {
            MenuItem pause = Field<MenuItem>(form, "m_miPause");
            HookState.MoveTo(2, 2);
            Assert.True(HookState.Counting);

            pause.PerformClick();
            Assert.True(pause.Checked);
            Assert.False(HookState.Counting);
            HookState.MoveTo(3, 3);
            Assert.False(HookState.Counting);

            pause.PerformClick();
            Assert.False(pause.Checked);
            HookState.MoveTo(2, 2);
            Assert.True(HookState.Counting);
        });
    }

    [Fact]
    public void ResolutionChangeMovesZonesAndPreview()
    {
        Save(0, 10, 0, 0, 3);
        try
        {
            Start(new string[0], form =>
            {
                // Shrinking the frame buffer raises a display change, and the pump lets
                // WM_DISPLAYCHANGE reach WndProc. Afterwards (795, 5) lies in the 10-pixel
                // top-right zone, which starts at 790.
                Run("xrandr", "--fb 800x600");
                Pump(500);
                Assert.True(CMHook.HitTest(new CMHook.POINT { x = 795, y = 5 }, CHotSpot.TR));
                form.Controls["TopRight"].Focus();
                Hover hover = Field<Hover>(form, "m_Hover");
                Assert.Equal(new Point(800 - hover.Width, 0), hover.Location);
            });
        }
        finally
        {
            Run("xrandr", "--fb " + Screen.Width + "x" + Screen.Height);
        }
    }

    [Fact]
    public void TrayOpensTheWindowAndClosingHidesIt()
    {
        Start(new[] { "silent" }, form =>
        {
            Field<MenuItem>(form, "m_miSettings").PerformClick();
            Assert.True(form.Visible);
            // Close counts as a user close, so FormClosing cancels it and hides the form; the form
            // is not disposed and the hook keeps running.
            form.Close();
            Assert.False(form.Visible);
            Assert.False(form.IsDisposed);
            Assert.True(HookState.Running);
        });
    }

    [Fact]
    public void ExitResetsThePreviewStopsTheHookAndReleasesTheSlot()
    {
        Save(0, 0, 50, 0, 3);
        NotifyIcon icon = null;
        Process bar = StartTaskBar();
        try
        {
            Assert.Equal(0, Start(new string[0], form =>
            {
                Pump(1000);
                icon = Field<NotifyIcon>(form, "m_NotifyIcon");
                form.Controls["BottomLeft"].Focus();
                Assert.False(TaskBarMapped());
            }));
            // These checks run after Exit has finished: the taskbar is back, the hook stopped, the
            // icon hidden and the semaphore free to take at once.
            Assert.True(TaskBarMapped());
            Assert.False(HookState.Running);
            Assert.False(icon.Visible);
            Semaphore slot = new Semaphore(1, 1, "LazyLocker");
            Assert.True(slot.WaitOne(1));
            slot.Release();
        }
        finally
        {
            bar.Kill();
        }
    }
}

public class Rules
{
    static bool Hit(int x, int y, CHotSpot hs)
    {
        return CMHook.HitTest(new CMHook.POINT { x = x, y = y }, hs);
    }

    [Fact]
    public void EachCornerUsesItsOwnSizeAndSizeZeroIsNeverHit()
    {
        // At 1000x800 the TR zone starts at x 980 and the BL zone at y 770. (985, 15) and (25,
        // 775) are inside; (975, 5) is left of TR's zone and (35, 795) right of BL's. Size 0
        // misses even the last pixel.
        CMHook.SetRes(1000, 800);
        CMHook.SetParams(10, 20, 30, 0, 3);
        Assert.True(Hit(5, 5, CHotSpot.TL));
        Assert.False(Hit(15, 5, CHotSpot.TL));
        Assert.True(Hit(985, 15, CHotSpot.TR));
        Assert.False(Hit(975, 5, CHotSpot.TR));
        Assert.True(Hit(25, 775, CHotSpot.BL));
        Assert.False(Hit(35, 795, CHotSpot.BL));
        Assert.False(Hit(999, 799, CHotSpot.BR));
    }

    [Fact]
    public void HookCountsOnlyInAZoneAndLeavingCancels()
    {
        CMHook.SetRes(1000, 800);
        CMHook.SetParams(10, 0, 0, 0, 3);
        // The centre starts no count, but entering the zone does. A move inside the zone keeps the
        // count at 2, and leaving clears both.
        HookState.MoveTo(500, 400);
        Assert.False(HookState.Counting);
        HookState.MoveTo(2, 2);
        Assert.True(HookState.Counting);
        HookState.Count = 2;
        HookState.MoveTo(3, 3);
        Assert.Equal(2, HookState.Count);
        HookState.MoveTo(500, 400);
        Assert.False(HookState.Counting);
        Assert.Equal(0, HookState.Count);
    }

    [Fact]
    public void HoverTimeZeroLocksAtOnceAndTheCountLocksAtTheHoverTime()
    {
        CMHook.SetRes(1000, 800);
        CMHook.SetParams(10, 0, 0, 0, 0);
        // With hover time 0, a move into the zone clears a preset count at once, which the test
        // treats as a lock.
        HookState.Counting = true;
        HookState.Count = 5;
        HookState.MoveTo(2, 2);
        Assert.False(HookState.Counting);
        Assert.Equal(0, HookState.Count);

        CMHook.SetParams(10, 0, 0, 0, 2);
        HookState.MoveTo(2, 2);
        // With hover time 2, the first tick still counts and the second, reaching 2, clears the
        // count.
        CMHook.OnTick(null, EventArgs.Empty);
        Assert.True(HookState.Counting);
        CMHook.OnTick(null, EventArgs.Empty);
        Assert.False(HookState.Counting);
        Assert.Equal(0, HookState.Count);
    }
}
