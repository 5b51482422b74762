/*
 * Runs the settings window and tray icon for CMHook: five boxes hold each corner's zone size in
 * pixels and the hover time in seconds. The constructor fills the boxes from the registry, pushes
 * them to CMHook through ApplySettings and starts the hook. Each later change is pushed again,
 * written back to the same key and, for a corner box, drawn on the Hover preview. Focusing a
 * corner box moves the preview there, hiding the window resets it, and a display change sends the
 * new resolution and then the zones again.
 */
namespace Test
{
    public class Form1 : System.Windows.Forms.Form
    {
        private System.ComponentModel.Container components = null;

        public Form1() : this(false)
        {
        }

        public Form1(bool bSilent)
        {
            //
            // Required for Windows Form Designer support
            //
            bool constructed = false;

            // constructed becomes true only after the hook starts; any throw before that disposes
            // the half-built form through the base class's Dispose, which skips the override
            // below.
            try
            {
                InitializeComponent();

                m_bSilent = bSilent;

                // Hover's Load sets the screen size and the snapshot bitmap that Move fills, so it
                // is shown once before its first Move.
                m_Hover = new Hover();
                m_Hover.Show();
                m_Hover.Hide();

                CMHook.Init();
                CMHook.SetRes(System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width, System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height);

                // Each box is named as its value in the registry; the values set in
                // InitializeComponent are the defaults. The key stays open, as Mono drops a key
                // that another handle to it closes.
                m_Key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath);
                // m_Key and m_Hover must exist before this loop: a saved value that differs from
                // the default raises ValueChanged, which runs ApplySettings, the registry write
                // and the preview drawing. A stored value that is not an int, or one outside the
                // box's range, throws and ends the constructor through the finally.
                foreach (System.Windows.Forms.NumericUpDown nud in new System.Windows.Forms.NumericUpDown[] { m_nudTL, m_nudTR, m_nudBL, m_nudBR, m_nudHoverTime })
                {
                    nud.Value = (int)m_Key.GetValue(nud.Name, (int)nud.Value);
                }

                // This runs even when no saved value differed, so CMHook gets the five values
                // before Start.
                ApplySettings();
                CMHook.Start();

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
            // The key and components, which own the tray icon, are released only on explicit
            // disposal; base.Dispose sits in a finally so a throw there still disposes the form.
            if (disposing)
            {
                try
                {
                    if (components != null)
                    {
                        components.Dispose();
                    }

                    if (m_Key != null)
                    {
                        m_Key.Close();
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
            this.components = new System.ComponentModel.Container();
            this.m_lblHoverTime = new System.Windows.Forms.Label();
            this.m_lblTL = new System.Windows.Forms.Label();
            this.m_lblTR = new System.Windows.Forms.Label();
            this.m_lblBL = new System.Windows.Forms.Label();
            this.m_lblBR = new System.Windows.Forms.Label();
            this.m_nudHoverTime = new System.Windows.Forms.NumericUpDown();
            this.m_nudTL = new System.Windows.Forms.NumericUpDown();
            this.m_nudTR = new System.Windows.Forms.NumericUpDown();
            this.m_nudBL = new System.Windows.Forms.NumericUpDown();
            this.m_nudBR = new System.Windows.Forms.NumericUpDown();
            this.m_NotifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.m_TrayMenu = new System.Windows.Forms.ContextMenu();
            this.m_miSettings = new System.Windows.Forms.MenuItem();
            this.m_miPause = new System.Windows.Forms.MenuItem();
            this.m_miExit = new System.Windows.Forms.MenuItem();
            this.SuspendLayout();
            //
            // m_lblHoverTime
            //
            this.m_lblHoverTime.Location = new System.Drawing.Point(12, 14);
            this.m_lblHoverTime.Size = new System.Drawing.Size(160, 20);
            this.m_lblHoverTime.Text = "Hover time (seconds):";
            //
            // m_lblTL
            //
            this.m_lblTL.Location = new System.Drawing.Point(12, 44);
            this.m_lblTL.Size = new System.Drawing.Size(160, 20);
            this.m_lblTL.Text = "Top-left zone (pixels):";
            //
            // m_lblTR
            //
            this.m_lblTR.Location = new System.Drawing.Point(12, 74);
            this.m_lblTR.Size = new System.Drawing.Size(160, 20);
            this.m_lblTR.Text = "Top-right zone (pixels):";
            //
            // m_lblBL
            //
            this.m_lblBL.Location = new System.Drawing.Point(12, 104);
            this.m_lblBL.Size = new System.Drawing.Size(160, 20);
            this.m_lblBL.Text = "Bottom-left zone (pixels):";
            //
            // m_lblBR
            //
            this.m_lblBR.Location = new System.Drawing.Point(12, 134);
            this.m_lblBR.Size = new System.Drawing.Size(160, 20);
            this.m_lblBR.Text = "Bottom-right zone (pixels):";
            //
            // m_nudHoverTime
            //
            this.m_nudHoverTime.Location = new System.Drawing.Point(180, 12);
            this.m_nudHoverTime.Name = "HoverTime";
            this.m_nudHoverTime.Size = new System.Drawing.Size(60, 20);
            this.m_nudHoverTime.TabIndex = 0;
            this.m_nudHoverTime.Value = 3;
            this.m_nudHoverTime.ValueChanged += new System.EventHandler(this.Setting_ValueChanged);
            //
            // m_nudTL
            //
            this.m_nudTL.Location = new System.Drawing.Point(180, 42);
            this.m_nudTL.Name = "TopLeft";
            this.m_nudTL.Size = new System.Drawing.Size(60, 20);
            this.m_nudTL.TabIndex = 1;
            this.m_nudTL.Tag = Test.CHotSpot.TL;
            this.m_nudTL.Value = 10;
            this.m_nudTL.Enter += new System.EventHandler(this.Corner_Enter);
            this.m_nudTL.ValueChanged += new System.EventHandler(this.Setting_ValueChanged);
            //
            // m_nudTR
            //
            this.m_nudTR.Location = new System.Drawing.Point(180, 72);
            this.m_nudTR.Name = "TopRight";
            this.m_nudTR.Size = new System.Drawing.Size(60, 20);
            this.m_nudTR.TabIndex = 2;
            this.m_nudTR.Tag = Test.CHotSpot.TR;
            this.m_nudTR.Value = 10;
            this.m_nudTR.Enter += new System.EventHandler(this.Corner_Enter);
            this.m_nudTR.ValueChanged += new System.EventHandler(this.Setting_ValueChanged);
            //
            // m_nudBL
            //
            this.m_nudBL.Location = new System.Drawing.Point(180, 102);
            this.m_nudBL.Name = "BottomLeft";
            this.m_nudBL.Size = new System.Drawing.Size(60, 20);
            this.m_nudBL.TabIndex = 3;
            this.m_nudBL.Tag = Test.CHotSpot.BL;
            this.m_nudBL.Value = 10;
            this.m_nudBL.Enter += new System.EventHandler(this.Corner_Enter);
            this.m_nudBL.ValueChanged += new System.EventHandler(this.Setting_ValueChanged);
            //
            // m_nudBR
            //
            this.m_nudBR.Location = new System.Drawing.Point(180, 132);
            this.m_nudBR.Name = "BottomRight";
            this.m_nudBR.Size = new System.Drawing.Size(60, 20);
            this.m_nudBR.TabIndex = 4;
            this.m_nudBR.Tag = Test.CHotSpot.BR;
            this.m_nudBR.Value = 10;
            this.m_nudBR.Enter += new System.EventHandler(this.Corner_Enter);
            this.m_nudBR.ValueChanged += new System.EventHandler(this.Setting_ValueChanged);
            //
            // m_NotifyIcon
            //
            this.m_NotifyIcon.ContextMenu = this.m_TrayMenu;
            this.m_NotifyIcon.Icon = System.Drawing.SystemIcons.Application;
            this.m_NotifyIcon.Text = "Lazy Locker 2.0";
            this.m_NotifyIcon.Visible = true;
            this.m_NotifyIcon.DoubleClick += new System.EventHandler(this.Settings_Click);
            //
            // m_TrayMenu
            //
            this.m_TrayMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] { this.m_miSettings, this.m_miPause, this.m_miExit });
            this.m_miSettings.Text = "Settings";
            this.m_miSettings.Click += new System.EventHandler(this.Settings_Click);
            this.m_miPause.Text = "Pause";
            this.m_miPause.Click += new System.EventHandler(this.Pause_Click);
            this.m_miExit.Text = "Exit";
            this.m_miExit.Click += new System.EventHandler(this.Exit_Click);
            //
            // Form1
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(252, 166);
            this.Controls.AddRange(new System.Windows.Forms.Control[] { this.m_lblHoverTime, this.m_nudHoverTime, this.m_lblTL, this.m_nudTL, this.m_lblTR, this.m_nudTR, this.m_lblBL, this.m_nudBL, this.m_lblBR, this.m_nudBR });
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = System.Drawing.SystemIcons.Application;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "Lazy Locker 2.0";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.VisibleChanged += new System.EventHandler(this.Form1_VisibleChanged);
            this.ResumeLayout(false);
        }

        private void ApplySettings()
        {
            // All five values are sent each time, in the order TL, TR, BL, BR, hover time, so one
            // changed box re-sends the other four too.
            CMHook.SetParams((int)m_nudTL.Value, (int)m_nudTR.Value, (int)m_nudBL.Value, (int)m_nudBR.Value, (int)m_nudHoverTime.Value);
        }

        private void Setting_ValueChanged(System.Object sender, System.EventArgs e)
        {
            System.Windows.Forms.NumericUpDown nud = (System.Windows.Forms.NumericUpDown)sender;

            ApplySettings();

            // Each box is saved under its Name, the same value name the constructor reads back;
            // Flush writes it out at once.
            m_Key.SetValue(nud.Name, (int)nud.Value);
            m_Key.Flush();

            // Only corner boxes carry a CHotSpot Tag; the hover-time box has none and draws
            // nothing.
            if (nud.Tag != null)
            {
                m_Hover.DrawHotSpot((int)nud.Value, (CHotSpot)nud.Tag);
            }
        }

        private void Corner_Enter(System.Object sender, System.EventArgs e)
        {
            System.Windows.Forms.NumericUpDown nud = (System.Windows.Forms.NumericUpDown)sender;

            // Move runs first so the preview is at this box's corner when its current size is
            // drawn.
            m_Hover.Move((CHotSpot)nud.Tag);
            m_Hover.DrawHotSpot((int)nud.Value, (CHotSpot)nud.Tag);
        }

        private void Form1_VisibleChanged(System.Object sender, System.EventArgs e)
        {
            if (!Visible)
            {
                m_Hover.Reset();
            }
        }

        private void Form1_FormClosing(System.Object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            // The close box hides the window to the tray; only Exit ends the program.
            if (e.CloseReason == System.Windows.Forms.CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        }

        private void Settings_Click(System.Object sender, System.EventArgs e)
        {
            Show();
            Activate();
        }

        private void Pause_Click(System.Object sender, System.EventArgs e)
        {
            // Checked means paused: the item is toggled only after the hook call, so a checked
            // item resumes and an unchecked one pauses.
            if (m_miPause.Checked)
            {
                CMHook.Resume();
            }
            else
            {
                CMHook.Pause();
            }

            m_miPause.Checked = !m_miPause.Checked;
        }

        private void Exit_Click(System.Object sender, System.EventArgs e)
        {
            // Reset runs while the form can still show the preview, and the icon is hidden before
            // Application.Exit ends the message loop.
            m_Hover.Reset();
            CMHook.Stop();
            m_NotifyIcon.Visible = false;

            System.Windows.Forms.Application.Exit();
        }

        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(value);

            // The quiet start hides the window again as soon as the message loop has shown it, so
            // that it is loaded and has its handle, for the timer and WM_DISPLAYCHANGE.
            if (m_bSilent)
            {
                m_bSilent = false;
                base.SetVisibleCore(false);
            }
        }

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            // 0x7E is WM_DISPLAYCHANGE, with the new width in the low 16 bits of LParam and the
            // height in the high 16 bits. The zones are measured again from the new edges.
            if (m.Msg == 0x7E)
            {
                // For an 800x600 mode LParam is 0x02580320: 0x02580320 & 0xFFFF gives 800 and
                // 0x02580320 >> 16 gives 600.
                CMHook.SetRes(m.LParam.ToInt32() & 0xFFFF, (m.LParam.ToInt32() >> 16));
                ApplySettings();
            }

            base.WndProc(ref m);
        }

        private const string RegistryPath = "Software\\LazyLocker";

        private bool m_bSilent;
        private Microsoft.Win32.RegistryKey m_Key;
        private Hover m_Hover;

        private System.Windows.Forms.Label m_lblHoverTime;
        private System.Windows.Forms.Label m_lblTL;
        private System.Windows.Forms.Label m_lblTR;
        private System.Windows.Forms.Label m_lblBL;
        private System.Windows.Forms.Label m_lblBR;
        private System.Windows.Forms.NumericUpDown m_nudHoverTime;
        private System.Windows.Forms.NumericUpDown m_nudTL;
        private System.Windows.Forms.NumericUpDown m_nudTR;
        private System.Windows.Forms.NumericUpDown m_nudBL;
        private System.Windows.Forms.NumericUpDown m_nudBR;
        private System.Windows.Forms.NotifyIcon m_NotifyIcon;
        private System.Windows.Forms.ContextMenu m_TrayMenu;
        private System.Windows.Forms.MenuItem m_miSettings;
        private System.Windows.Forms.MenuItem m_miPause;
        private System.Windows.Forms.MenuItem m_miExit;
    }
}
