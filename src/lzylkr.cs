/*
 * Locks the workstation when the mouse rests in a screen corner, and shows a small preview window
 * over a chosen corner. Main lets only one instance run, through a named semaphore, and then runs
 * Form1. CMHook is all static: SetRes must come before SetParams, which turns the size of each
 * corner into threshold points; Init wires a one-second timer, and Start installs a low-level
 * mouse hook whose callback starts the countdown when a move lands inside a corner square and
 * cancels it when one lands outside. Hover draws the corner square over a screen capture, and its
 * Move hides the Shell_TrayWnd window behind a TaskBar overlay when the two would overlap; Reset
 * undoes that.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;

class Module
{
    [STAThread]
    internal static int Main(string[] args)
    {
        // The semaphore is named, so every process opening "LazyLocker" shares its single slot;
        // the first instance takes it and later ones find it empty.
        Semaphore pool = new Semaphore(1, 1, "LazyLocker");
        
        // Waits at most one millisecond; a second instance fails here, shows the message and exits
        // with 0 without running a form.
        if (!pool.WaitOne(1))
        {
            MessageBox.Show("Program is already running.", "Lazy Locker 2.0", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        
        // Only an exact first argument "silent" picks the constructor that takes true; any other
        // argument falls through to the default constructor.
        if (args.Length > 0 && args[0] == "silent")
        {
            Application.Run(new Test.Form1(true));
        }
        else
        {
            Application.Run(new Test.Form1());
        }
        
        // Application.Run blocks until the main form closes, so the slot is given back only when
        // the program ends.
        pool.Release();
        
        return 0;
    }
}

namespace Test
{
    /// <summary>
    /// Borderless window with no taskbar button that covers a given rectangle and paints a picture
    /// of whatever was on screen there when it loaded.
    /// </summary>
    public class TaskBar : System.Windows.Forms.Form
    {
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// If InitializeComponent throws, constructed stays false and the finally block disposes
        /// the half-built form before the exception propagates.
        /// </summary>
        public TaskBar(System.Drawing.Rectangle rPosition)
        {
            //
            // Required for Windows Form Designer support
            //
            bool constructed = false;
            
            try
            {
                InitializeComponent();
                
                // The rectangle is only stored here; TaskBar_Load applies it and takes the
                // capture.
                m_rPosition = rPosition;
                
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    base.Dispose(true);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    if (components != null)
                    {
                        components.Dispose();
                    }
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            //
            // TaskBar
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TaskBar";
            this.ShowInTaskbar = false;
            this.Text = "TaskBar";
            this.Load += new System.EventHandler(this.TaskBar_Load);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.TaskBar_Paint);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Load runs before the form is first shown, so the capture still holds what lies under the
        /// rectangle and not this window; for a 1920 by 40 rectangle at (0, 1040), a 1920 by 40
        /// bitmap is filled from those screen pixels.
        /// </summary>
        private void TaskBar_Load(System.Object sender, System.EventArgs e)
        {
            this.Width = m_rPosition.Width;
            this.Height = m_rPosition.Height;
            
            this.Location = new System.Drawing.Point(m_rPosition.X, m_rPosition.Y);
            
            m_ScreenClip = new System.Drawing.Bitmap(this.Width, this.Height);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(m_ScreenClip))
                g.CopyFromScreen(m_rPosition.X, m_rPosition.Y, 0, 0, this.Size);
        }

        private void TaskBar_VisibleChanged(System.Object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Repaints only the stored capture, so the window looks like the screen area it covers.
        /// </summary>
        private void TaskBar_Paint(System.Object sender, System.Windows.Forms.PaintEventArgs e)
        {
            e.Graphics.DrawImage(m_ScreenClip, 0, 0);
        }
        private System.Drawing.Rectangle m_rPosition;
        private System.Drawing.Bitmap m_ScreenClip;
    }

    /// <summary>
    /// Preview window placed in one screen corner. It paints a captured copy of the screen under
    /// it, then the active corner square with a grid on top.
    /// </summary>
    public class Hover : System.Windows.Forms.Form
    {
        [DllImport("Gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);
        
        [DllImport("USER32.DLL", CharSet = CharSet.Auto)]
        private static extern IntPtr FindWindow(string strWindow, IntPtr ptr);

        [DllImport("user32.dll")]
        private static extern int ShowWindow(IntPtr hWnd, int nCmd);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(Point p);

        [DllImport("USER32.DLL")]
        private static extern IntPtr FindWindowEx(IntPtr pParent, IntPtr pChild, string strClass, string strWindow);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, [MarshalAs(UnmanagedType.LPStruct)] RECT lpRect);
        
        [StructLayout(LayoutKind.Sequential)]
        private class POINT
        {
            public int x;
            public int y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private class RECT
        {
            public int Left; // x position of upper-left corner
            public int Top; // y position of upper-left corner
            public int Right; // x position of lower-right corner
            public int Bottom; // y position of lower-right corner
        }

        /// <summary>
        /// Which corner, and how many pixels wide, the square is; both are set by DrawHotSpot and
        /// read by Hover_Paint.
        /// </summary>
        private CHotSpot m_ActiveBox;
        private int m_nActivePoint;

        private System.Drawing.Bitmap m_ScreenClip;

        /// <summary>
        /// Screen width and height in pixels, filled in Hover_Load and updated in WndProc; Move
        /// uses them as the right and bottom edges. They are separate from CMHook's fields of the
        /// same names.
        /// </summary>
        private int m_nHorz;
        private int m_nVert;

        private System.ComponentModel.Container components = null;

        public Hover()
        {
            //
            // Required for Windows Form Designer support
            //
            bool constructed = false;
            
            try
            {
                InitializeComponent();
                
                // Zero handles and a null overlay mean nothing is hidden, so Reset does nothing
                // and Move does not call it.
                m_hTaskBar = System.IntPtr.Zero;
                m_hStartBtn = System.IntPtr.Zero;
                
                m_wndTaskBar = null;
                
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    base.Dispose(true);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    if (components != null)
                    {
                        components.Dispose();
                    }
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            //
            // Hover
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(110, 110);
            this.ControlBox = false;
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Hover";
            this.Opacity = 0.95D;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Hover";
            this.Load += new System.EventHandler(this.Hover_Load);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.Hover_Paint);
            this.VisibleChanged += new System.EventHandler(this.Hover_VisibleChanged);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Records the corner and square size, then Invalidate queues a repaint that Hover_Paint
        /// draws from these two fields.
        /// </summary>
        public void DrawHotSpot(int nPt, CHotSpot hs)
        {
            m_nActivePoint = nPt;
            m_ActiveBox = hs;
            
            Invalidate();
        }

        /// <summary>
        /// Order matters: the window is hidden and any earlier taskbar change is undone before the
        /// capture, so the screen copy holds neither this window nor the overlay.
        /// </summary>
        public void Move(CHotSpot hs)
        {
            System.Drawing.Point pt = new System.Drawing.Point();

            Hide();

            if (m_hTaskBar != System.IntPtr.Zero)
            {
                Reset();
            }

            // Right corners start at the screen width minus the window width, for example 1920 -
            // 110 = 1810; bottom corners use the height the same way. A corner matching none of
            // the four leaves the point at (0, 0).
            if (hs == CHotSpot.TR)
            {
                pt.X = m_nHorz - this.Width;
                pt.Y = 0;
            }
            else if (hs == CHotSpot.TL)
            {
                pt.X = 0;
                pt.Y = 0;
            }
            else if (hs == CHotSpot.BL)
            {
                pt.X = 0;
                pt.Y = m_nVert - this.Height;
            }
            else if (hs == CHotSpot.BR)
            {
                pt.X = m_nHorz - this.Width;
                pt.Y = m_nVert - this.Height;
            }

            Location = pt;

            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(m_ScreenClip))
                g.CopyFromScreen(pt.X, pt.Y, 0, 0, this.Size);

            // The handle is found again on each call; the else branches below zero it when it is
            // invisible or does not overlap, so Reset later leaves it alone.
            m_hTaskBar = FindWindow("Shell_TrayWnd", IntPtr.Zero);

            if (m_hTaskBar != System.IntPtr.Zero && IsWindowVisible(m_hTaskBar))
            {
                RECT lpRect = new RECT();
                GetWindowRect(m_hTaskBar, lpRect);

                int nLeft = this.Location.X;
                int nRight = Width + Location.X;
                int nTop = Location.Y;
                int nBottom = Height + Location.Y;
                int nBarLeft = lpRect.Left;
                int nBarRight = lpRect.Right;
                int nBarTop = lpRect.Top;
                int nBarBottom = lpRect.Bottom;

                bool bOverlap = false;

                // Counts an overlap when either vertical edge of this window lies within the bar's
                // horizontal span and either horizontal edge lies within its vertical span. For a
                // window at (0, 970) to (110, 1080) and a bar at (0, 1040) to (1920, 1080), left 0
                // and bottom 1080 both fall inside.
                if ((nLeft >= nBarLeft && nLeft <= nBarRight) || (nRight >= nBarLeft && nRight <= nBarRight))
                {
                    if ((nTop >= nBarTop && nTop <= nBarBottom) || (nBottom >= nBarTop && nBottom <= nBarBottom))
                    {
                        bOverlap = true;
                    }
                }

                // Tests the reverse way round, which catches a bar whose edges lie inside this
                // window even though none of this window's edges lie inside the bar.
                if (!bOverlap && ((nBarLeft >= nLeft && nBarLeft <= nRight) || (nBarRight >= nLeft && nBarRight <= nRight)))
                {
                    if ((nBarTop >= nTop && nBarTop <= nBottom) || (nBarBottom >= nTop && nBarBottom <= nBottom))
                    {
                        bOverlap = true;
                    }
                }

                if (bOverlap)
                {
                    // The overlay is shown with a capture of the bar's rectangle before the real
                    // bar is hidden, so the same area still looks unchanged on screen.
                    m_wndTaskBar = new TaskBar(new System.Drawing.Rectangle(nBarLeft, nBarTop, nBarRight - nBarLeft, nBarBottom - nBarTop));
                    m_wndTaskBar.Show();
                    m_wndTaskBar.BringToFront();

                    // Hide start button
                    m_hStartBtn = FindWindowEx(m_hTaskBar, IntPtr.Zero, "Button", "Start");

                    // When no such button is a child of the tray window, it is searched for among
                    // the children of the desktop window instead.
                    if (m_hStartBtn == System.IntPtr.Zero)
                    {
                        IntPtr hDesktop = GetDesktopWindow();
                        m_hStartBtn = FindWindowEx(hDesktop, IntPtr.Zero, "Button", "Start");

                        if (m_hStartBtn != System.IntPtr.Zero)
                        {
                            if (IsWindowVisible(m_hStartBtn))
                            {
                                ShowWindow(m_hStartBtn, SW_HIDE);
                            }
                            else
                            {
                                // An invisible button is forgotten, so Reset will not show a
                                // window that was hidden before this call.
                                m_hStartBtn = System.IntPtr.Zero;
                            }
                        }
                    }

                    // A button found as a child of the tray window is kept in m_hStartBtn without
                    // its own hide call, so Reset still shows it again.
                    ShowWindow(m_hTaskBar, SW_HIDE);
                }
                else
                {
                    m_hTaskBar = System.IntPtr.Zero;
                }
            }
            else
            {
                m_hTaskBar = System.IntPtr.Zero;
            }
            
            Show();

            BringToFront();
        }

        /// <summary>
        /// Undoes Move: shows the tray window and button again, zeroes their handles so a second
        /// call does nothing, closes and disposes the overlay, and hides this window.
        /// </summary>
        public void Reset()
        {
            if (m_hTaskBar != System.IntPtr.Zero)
            {
                ShowWindow(m_hTaskBar, SW_SHOW);
                m_hTaskBar = System.IntPtr.Zero;
            }

            if (m_hStartBtn != System.IntPtr.Zero)
            {
                ShowWindow(m_hStartBtn, SW_SHOW);
                m_hStartBtn = System.IntPtr.Zero;
            }

            if (m_wndTaskBar != null)
            {
                m_wndTaskBar.Close();
                m_wndTaskBar.Dispose();
                m_wndTaskBar = null;
            }

            Hide();
        }

        /// <summary>
        /// On message 0x7E the new width and height are read from the low and high 16 bits of
        /// LParam; 0x04380780 gives 0x0780 = 1920 and 0x0438 = 1080.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (m.Msg == 0x7E)
            {
                m_nHorz = m.LParam.ToInt32() & 0xFFFF;
                m_nVert = (m.LParam.ToInt32() >> 16);
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// GetDeviceCaps with indexes 8 and 10 fills m_nHorz and m_nVert. The device context is
        /// released before the Graphics is disposed, the order the Graphics API expects.
        /// </summary>
        private void Hover_Load(System.Object sender, System.EventArgs e)
        {
            System.Drawing.Graphics screen = CreateGraphics();
            IntPtr screenDC = screen.GetHdc();
            m_nHorz = GetDeviceCaps(screenDC, 8);
            m_nVert = GetDeviceCaps(screenDC, 10);
            screen.ReleaseHdc(screenDC);
            screen.Dispose();

            // The bitmap matches the window size, 110 by 110 from InitializeComponent, and Move
            // fills it before each showing.
            m_ScreenClip = new System.Drawing.Bitmap(this.Width, this.Height);
        }

        private void Hover_Paint(System.Object sender, System.Windows.Forms.PaintEventArgs e)
        {
            System.Drawing.Graphics g = e.Graphics;
            const int grid = 10;
            
            Pen W = new Pen(Color.Salmon);
            SolidBrush H = new SolidBrush(Color.DarkSalmon);

            g.DrawImage(m_ScreenClip, 0, 0);

            // The square spans m_nActivePoint pixels and the grid step is a tenth of that in whole
            // pixels; for 55 the step is 5 and the inner lines fall at 5, 10, up to 50, while the
            // square's own edge line sits at 55. Below 10 the step is 0 and only the capture is
            // drawn.
            int size = m_nActivePoint;
            int spacing = size / grid;

            if (spacing > 0)
            {
                // m_ActiveBox holds a single value, so at most one of the four branches runs, even
                // though the two pairs of branches form separate if chains.
                if (m_ActiveBox == CHotSpot.TR)
                {
                    // In the right-hand corners the square starts at the client width minus its
                    // size, so its right edge touches the window's right edge.
                    g.FillRectangle(H, ClientSize.Width - m_nActivePoint, 0, size, size);

                    g.DrawLine(W, ClientSize.Width - m_nActivePoint, 0, ClientSize.Width - m_nActivePoint, m_nActivePoint);
                    // Each loop draws exactly ten lines, offset by one to ten steps from the
                    // square's start.
                    for (int cy = spacing, n2 = grid; n2 > 0; cy = spacing + cy, n2--)
                        g.DrawLine(W, ClientSize.Width - m_nActivePoint + cy, 0, ClientSize.Width - m_nActivePoint + cy, m_nActivePoint);

                    g.DrawLine(W, ClientSize.Width - m_nActivePoint, m_nActivePoint, ClientSize.Width, m_nActivePoint);
                    for (int cy = spacing, n = grid; n > 0; cy = spacing + cy, n--)
                        g.DrawLine(W, ClientSize.Width - m_nActivePoint, cy, ClientSize.Width, cy);
                }
                else if (m_ActiveBox == CHotSpot.TL)
                {
                    g.FillRectangle(H, 0, 0, size, size);

                    g.DrawLine(W, m_nActivePoint, 0, m_nActivePoint, m_nActivePoint);
                    for (int cx = spacing, n2 = grid; n2 > 0; cx = spacing + cx, n2--)
                        g.DrawLine(W, cx, 0, cx, m_nActivePoint);

                    g.DrawLine(W, 0, m_nActivePoint, m_nActivePoint, m_nActivePoint);
                    for (int cx = spacing, n = grid; n > 0; cx = spacing + cx, n--)
                        g.DrawLine(W, 0, cx, m_nActivePoint, cx);
                }

                if (m_ActiveBox == CHotSpot.BL)
                {
                    // In the bottom corners the square starts at the client height minus its size,
                    // and the horizontal grid lines are offset from that line by one to ten steps.
                    g.FillRectangle(H, 0, ClientSize.Height - m_nActivePoint, size, size);

                    g.DrawLine(W, 0, ClientSize.Height - m_nActivePoint, m_nActivePoint, ClientSize.Height - m_nActivePoint);
                    for (int cx = spacing, n2 = grid; n2 > 0; cx = spacing + cx, n2--)
                        g.DrawLine(W, cx, ClientSize.Height - m_nActivePoint, cx, ClientSize.Height);

                    g.DrawLine(W, m_nActivePoint, ClientSize.Height, m_nActivePoint, ClientSize.Height - m_nActivePoint);
                    for (int cx = spacing, n = grid; n > 0; cx = spacing + cx, n--)
                        g.DrawLine(W, 0, ClientSize.Height + cx - m_nActivePoint, m_nActivePoint, ClientSize.Height + cx - m_nActivePoint);
                }
                else if (m_ActiveBox == CHotSpot.BR)
                {
                    g.FillRectangle(H, ClientSize.Width - m_nActivePoint, ClientSize.Height - m_nActivePoint, size, size);

                    g.DrawLine(W, ClientSize.Width - m_nActivePoint, ClientSize.Height - m_nActivePoint, ClientSize.Width, ClientSize.Height - m_nActivePoint);
                    for (int cx = spacing, n2 = grid; n2 > 0; cx = spacing + cx, n2--)
                        g.DrawLine(W, ClientSize.Width + cx - m_nActivePoint, ClientSize.Height - m_nActivePoint, ClientSize.Width + cx - m_nActivePoint, ClientSize.Height);

                    g.DrawLine(W, ClientSize.Width - m_nActivePoint, ClientSize.Height, ClientSize.Width - m_nActivePoint, ClientSize.Height - m_nActivePoint);
                    for (int cx = spacing, n = grid; n > 0; cx = spacing + cx, n--)
                        g.DrawLine(W, ClientSize.Width - m_nActivePoint, ClientSize.Height + cx - m_nActivePoint, ClientSize.Width, ClientSize.Height + cx - m_nActivePoint);
                }
            }

            // The pen and brush are created on each paint and disposed here after drawing.
            W.Dispose();
            H.Dispose();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
        }

        private void Hover_VisibleChanged(System.Object sender, System.EventArgs e)
        {
        }

        private const int SW_HIDE = 0;
        private const int SW_SHOW = 1;

        private IntPtr m_hTaskBar;
        private IntPtr m_hStartBtn;

        private TaskBar m_wndTaskBar;
    }

    /// <summary>
    /// Static low-level mouse hook with a countdown that locks the workstation. All its state is
    /// shared through static fields, so it serves one hook at a time.
    /// </summary>
    class CMHook
    {
        public const int WH_MOUSE_LL = 14;

        public enum MouseMessages : int
        {
            WM_LBUTTONDOWN = 0x0201,
            WM_LBUTTONUP = 0x0202,
            WM_MOUSEMOVE = 0x0200,
            WM_MOUSEWHEEL = 0x020A,
            WM_RBUTTONDOWN = 0x0204,
            WM_RBUTTONUP = 0x0205,
        }

        [StructLayout(LayoutKind.Sequential)]
        public class POINT
        {
            public int x;
            public int y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class RECT
        {
            public int left; // x position of upper-left corner
            public int top; // y position of upper-left corner
            public int right; // x position of lower-right corner
            public int bottom; // y position of lower-right corner
        }

        [StructLayout(LayoutKind.Sequential)]
        public class MSLLHOOKSTRUCT
        {
            /// <summary>
            /// Read from the structure Windows passes to the hook; HitTest gets this point in
            /// screen pixels.
            /// </summary>
            public readonly POINT pt = new POINT();
            public uint mouseData;
            public uint flags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        public delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll")]
        public static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll")]
        public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("Gdi32.dll")]
        public static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        [DllImport("user32.dll")]
        public static extern bool LockWorkStation();

        static public event EventHandler MouseAction;
        /// <summary>
        /// Each point is the inner corner of one corner square; SetParams computes them and HitTest
        /// compares against them.
        /// </summary>
        protected static Point m_ULPoint = new Point();
        protected static Point m_URPoint = new Point();
        protected static Point m_LLPoint = new Point();
        protected static Point m_LRPoint = new Point();

        /// <summary>
        /// m_bIsSet is true while the timer runs, and m_nTCount counts its ticks since the last
        /// start; every stop path clears both together.
        /// </summary>
        protected static bool m_bIsPaused = false;
        protected static bool m_bIsSet = false;
        protected static int m_nTCount = 0;
        /// <summary>
        /// Hover time in timer ticks; with the one-second interval from Init this is seconds, and 0
        /// makes HookCallback lock right away.
        /// </summary>
        protected static int m_nHoverTime = 0;
        protected static System.Windows.Forms.Timer m_Timer = new System.Windows.Forms.Timer();

        protected static int m_nHorz = 0;
        protected static int m_nVert = 0;

        protected static bool m_bRunning = false;

        /// <summary>
        /// Keeping the delegate in a static field keeps it reachable for as long as the native hook
        /// may call it.
        /// </summary>
        public static LowLevelMouseProc _proc = HookCallback;
        public static IntPtr _hookID = IntPtr.Zero;

        /// <summary>
        /// Must run before the timer can lock anything, because only this adds the Tick handler and
        /// sets the 1000 ms interval.
        /// </summary>
        public static void Init()
        {
            m_Timer.Interval = 1000;
            m_Timer.Tick += OnTick;
        }

        /// <summary>
        /// m_bRunning makes a second Start do nothing, so only one hook is installed until Stop
        /// removes it.
        /// </summary>
        public static void Start()
        {
            if (!m_bRunning)
            {
                _hookID = SetHook(_proc);

                m_bRunning = true;
            }
        }

        /// <summary>
        /// Stops and clears the countdown before locking, so the next entry into a corner starts
        /// again from zero.
        /// </summary>
        public static void Lock()
        {
            m_Timer.Stop();
            m_bIsSet = false;
            m_nTCount = 0;

            LockWorkStation();
        }

        /// <summary>
        /// With m_nHoverTime 3, ticks one and two only count, and the third tick, about three
        /// seconds in, calls Lock.
        /// </summary>
        public static void OnTick(object sender, EventArgs e)
        {
            m_nTCount++;
            if (m_nTCount >= m_nHoverTime)
                Lock();
        }

        /// <summary>
        /// Pause cancels a running countdown; while paused, HookCallback ignores moves but still
        /// passes them on to the next hook.
        /// </summary>
        public static void Pause()
        {
            if (m_bIsSet)
            {
                m_Timer.Stop();
                m_bIsSet = false;
                m_nTCount = 0;
            }

            m_bIsPaused = true;
        }

        public static void Resume()
        {
            m_bIsPaused = false;
        }

        /// <summary>
        /// Uses the resolution from SetRes, so SetRes must run first. With width 1920 and nUR 5,
        /// the point is (1915, 5), and HitTest counts x above 1915 with y below 5 as inside.
        /// </summary>
        public static void SetParams(int nUL, int nUR, int nLL, int nLR, int nHt)
        {
            m_URPoint.X = m_nHorz - nUR;
            m_URPoint.Y = nUR;

            m_ULPoint.X = nUL;
            m_ULPoint.Y = nUL;

            m_LLPoint.X = nLL;
            m_LLPoint.Y = m_nVert - nLL;

            m_LRPoint.X = m_nHorz - nLR;
            m_LRPoint.Y = m_nVert - nLR;

            m_nHoverTime = nHt;
        }

        public static void SetRes(int nHorz, int nVert)
        {
            m_nHorz = nHorz;
            m_nVert = nVert;
        }

        /// <summary>
        /// Removes the hook and cancels any countdown; without a prior Start it does nothing.
        /// </summary>
        public static void Stop()
        {
            if (m_bRunning)
            {
                UnhookWindowsHookEx(_hookID);

                if (m_bIsSet)
                {
                    m_Timer.Stop();
                    m_bIsSet = false;
                    m_nTCount = 0;
                }

                m_bRunning = false;
            }
        }

        public static IntPtr SetHook(LowLevelMouseProc proc)
        {
            // The handle of this process's main module is passed as the module holding the
            // callback; a thread id of 0 hooks mouse input for the whole desktop.
            IntPtr hModule = GetModuleHandle(System.Diagnostics.Process.GetCurrentProcess().MainModule.ModuleName);
            return SetWindowsHookEx(WH_MOUSE_LL, proc, hModule, 0);
        }

        /// <summary>
        /// Comparisons are strict, so a point lying exactly on a threshold line is outside; any
        /// value other than the four corners returns false.
        /// </summary>
        public static bool HitTest(POINT pt, CHotSpot hs)
        {
            if (hs == CHotSpot.TL) return (pt.x < m_ULPoint.X && pt.y < m_ULPoint.Y);
            else if (hs == CHotSpot.TR) return (pt.x > m_URPoint.X && pt.y < m_URPoint.Y);
            else if (hs == CHotSpot.BL) return (pt.x < m_LLPoint.X && pt.y > m_LLPoint.Y);
            else if (hs == CHotSpot.BR) return (pt.x > m_LRPoint.X && pt.y > m_LRPoint.Y);

            return false;
        }

        public static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // Only mouse moves are examined, and only when nCode is non-negative and the hook is
            // not paused; clicks and wheel events pass straight through.
            if (!m_bIsPaused && nCode >= 0 && wParam.ToInt32() == (int)MouseMessages.WM_MOUSEMOVE)
            {
                MSLLHOOKSTRUCT hookStruct = (MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(MSLLHOOKSTRUCT));

                // A move outside all four squares cancels any countdown, so the pointer must stay
                // in a corner for the whole hover time.
                if (!HitTest(hookStruct.pt, CHotSpot.TL) && !HitTest(hookStruct.pt, CHotSpot.TR) && !HitTest(hookStruct.pt, CHotSpot.BL) && !HitTest(hookStruct.pt, CHotSpot.BR))
                {
                    if (m_bIsSet)
                    {
                        m_Timer.Stop();
                        m_bIsSet = false;
                        m_nTCount = 0;
                    }
                }
                else
                {
                    if (m_nHoverTime == 0)
                        Lock();
                    else
                    {
                        // A move inside a square while the timer already runs leaves it running,
                        // so moving within one corner does not restart the count.
                        if (!m_bIsSet)
                        {
                            m_Timer.Start();
                            m_bIsSet = true;
                        }
                    }
                }
            }

            // Every event, handled or not, is passed on to the next hook, so other hooks and the
            // rest of the system still receive the mouse input.
            return CallNextHookEx(IntPtr.Zero, nCode, wParam, lParam);
        }
    }
}
