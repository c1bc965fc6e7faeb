/*
 * Shows a topmost notice listing the functions that differ between the previous power scheme and
 * the power saver scheme, then fades it out and disposes it. The constructor stores the previous
 * scheme GUID. Load localizes the font and texts and asks DataManager for both lists for the
 * current power status; when there is no difference, it disposes the form instead of showing it. A
 * shown notice takes focus and the top z-order through user32, waits two seconds on timerStart,
 * then timerOpacity lowers its opacity until it disposes itself. Mouse movement over the client
 * area, any control or the title bar stops both timers and restores full opacity, and leaving
 * restarts the wait.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Sony.Utilities.VPM.SPMDam;
using Sony.Utilities.VPM.SPMCommon;
using Sony.Utilities.Presentation.ResourceManager;

namespace Sony.Utilities.VPM.SPMgr
{
    public class ChangePSSForm : Form
    {
        /// <summary>
        /// These non-client mouse messages cover the title bar and frame; WndProc handles them,
        /// while the control events cover the client area.
        /// </summary>
        private const int WM_NCMOUSEMOVE = 0x00A0;
        private const int WM_NCMOUSELEAVE = 0x02A2;
        private const int WM_NCLBUTTONDOWN = 0x00A1;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button notifiyButton;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label nameDevLst;
        private System.Windows.Forms.Timer timerOpacity;
        private System.Windows.Forms.Timer timerStart;
        private System.Windows.Forms.Label labelDevLst;
        private DataManager m_DataManager;
        /// <summary>
        /// Passed by ref to GetDiffFuncList with the power-saver GUID, so whatever that call writes
        /// stays in this field and does not reach the constructor's caller.
        /// </summary>
        private Guid m_LastGuid = Guid.Empty;
        /// <summary>
        /// Set by a non-client click so the following non-client mouse-leave does not restart the
        /// fade.
        /// </summary>
        private bool bNclbuttondown;
        /// <summary>
        /// Scheme the previous settings are compared against; the same value appears in PSSManager.
        /// </summary>
        private static Guid GUID_POWERSAVER = new Guid("a1841308-3541-4fab-bc81-f71556f20b4a");

        /// <summary>
        /// HWND_TOP puts the window at the top of the z-order, and SWP_SHOWWINDOW makes it visible
        /// when SetWindowPos runs.
        /// </summary>
        private const int HWND_TOP = 0;
        private const int SWP_SHOWWINDOW = 0x0040;
       
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern int SetWindowPos(int hWnd, // 窗口句柄
          int hWndInsertAfter, // 指定在窗口 Z 轴顺序设置的窗口
          int x, // 窗口左边位置
          int y, // 窗口顶部位置
          int cx, // 窗口宽度
          int cy, // 窗口高度
          int wFlags // 窗口定位标志
        );

        [DllImport ("user32.dll", EntryPoint = "SetFocus")]
        private static extern IntPtr SetFocus (IntPtr hWnd);

        [DllImport ("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow ();

        /// <summary>
        /// A zero pid asks for no process id, so only the returned thread id is used.
        /// </summary>
        [DllImport ("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId (IntPtr hWnd, int pid);

        [DllImport ("user32.dll", EntryPoint = "AttachThreadInput")]
        private static extern uint AttachThreadInput (uint idAttach, uint idAttachTo, bool fAttach);

        /// <summary>
        /// Any exception from disposal is swallowed. The timers, Load and the button all call
        /// base.Dispose, so disposal can run from several paths.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && (components != null))
                {
                    components.Dispose();
                }

                base.Dispose(disposing);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Scales a 96-DPI layout value to the screen DPI with MulDiv, which rounds; at 144 DPI,
        /// 100 becomes 150.
        /// </summary>
        private int ScaleX(int x)
        {
            using (Graphics graphics = this.CreateGraphics())
            {
                return PSSManager.MulDiv(x, (int)graphics.DpiX, 96);
            }
        }

        /// <summary>
        /// Same rounding as ScaleX, but uses the vertical DPI. Each call creates and releases its
        /// own Graphics.
        /// </summary>
        private int ScaleY(int y)
        {
            using (Graphics graphics = this.CreateGraphics())
            {
                return PSSManager.MulDiv(y, (int)graphics.DpiY, 96);
            }
        }

        /// <summary>
        /// After the designer resources are applied, the client size and every control's bounds are
        /// scaled from 96 DPI. At 120 DPI, for example, a 200-pixel width becomes 250.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ChangePSSForm));
            this.notifiyButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.nameDevLst = new System.Windows.Forms.Label();
            this.timerOpacity = new System.Windows.Forms.Timer(this.components);
            this.timerStart = new System.Windows.Forms.Timer(this.components);
            this.labelDevLst = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // notifiyButton
            // 
            this.notifiyButton.AccessibleDescription = null;
            this.notifiyButton.AccessibleName = null;
            resources.ApplyResources(this.notifiyButton, "notifiyButton");
            this.notifiyButton.BackgroundImage = null;
            this.notifiyButton.Name = "notifiyButton";
            this.notifiyButton.UseVisualStyleBackColor = true;
            this.notifiyButton.MouseLeave += new System.EventHandler(this.ChangePSSForm_MouseLeave);
            this.notifiyButton.Click += new System.EventHandler(this.notifiyButton_Click);
            this.notifiyButton.MouseMove += new System.Windows.Forms.MouseEventHandler(this.ChangePSSForm_MouseMove);
            // 
            // label1
            // 
            this.label1.AccessibleDescription = null;
            this.label1.AccessibleName = null;
            resources.ApplyResources(this.label1, "label1");
            this.label1.Font = null;
            this.label1.Name = "label1";
            this.label1.MouseLeave += new System.EventHandler(this.ChangePSSForm_MouseLeave);
            this.label1.MouseMove += new System.Windows.Forms.MouseEventHandler(this.ChangePSSForm_MouseMove);
            // 
            // nameDevLst
            // 
            this.nameDevLst.AccessibleDescription = null;
            this.nameDevLst.AccessibleName = null;
            resources.ApplyResources(this.nameDevLst, "nameDevLst");
            this.nameDevLst.AutoEllipsis = true;
            this.nameDevLst.Font = null;
            this.nameDevLst.Name = "nameDevLst";
            this.nameDevLst.MouseLeave += new System.EventHandler(this.ChangePSSForm_MouseLeave);
            this.nameDevLst.MouseMove += new System.Windows.Forms.MouseEventHandler(this.ChangePSSForm_MouseMove);
            // 
            // timerOpacity
            // 
            this.timerOpacity.Interval = 75;
            this.timerOpacity.Tick += new System.EventHandler(this.timerOpacity_Tick);
            // 
            // timerStart
            // 
            this.timerStart.Interval = 2000;
            this.timerStart.Tick += new System.EventHandler(this.timerStart_Tick);
            // 
            // labelDevLst
            // 
            this.labelDevLst.AccessibleDescription = null;
            this.labelDevLst.AccessibleName = null;
            resources.ApplyResources(this.labelDevLst, "labelDevLst");
            this.labelDevLst.Font = null;
            this.labelDevLst.Name = "labelDevLst";
            this.labelDevLst.MouseLeave += new System.EventHandler(this.ChangePSSForm_MouseLeave);
            this.labelDevLst.MouseMove += new System.Windows.Forms.MouseEventHandler(this.ChangePSSForm_MouseMove);
            // 
            // ChangePSSForm
            // 
            this.AcceptButton = this.notifiyButton;
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.BackgroundImage = null;
            this.Controls.Add(this.labelDevLst);
            this.Controls.Add(this.nameDevLst);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.notifiyButton);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = null;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ChangePSSForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.TopMost = true;

            int width = ScaleX(this.ClientRectangle.Width);
            int height = ScaleY(this.ClientRectangle.Height);
            this.ClientSize = new Size(width, height);
            this.label1.Left = ScaleX(this.label1.Left);
            this.label1.Top = ScaleY(this.label1.Top);
            this.label1.Width = ScaleX(this.label1.Width);
            this.label1.Height = ScaleY(this.label1.Height);
            this.labelDevLst.Left = ScaleX(this.labelDevLst.Left);
            this.labelDevLst.Top = ScaleY(this.labelDevLst.Top);
            this.labelDevLst.Width = ScaleX(this.labelDevLst.Width);
            this.labelDevLst.Height = ScaleY(this.labelDevLst.Height);
            this.nameDevLst.Left = ScaleX(this.nameDevLst.Left);
            this.nameDevLst.Top = ScaleY(this.nameDevLst.Top);
            this.nameDevLst.Width = ScaleX(this.nameDevLst.Width);
            this.nameDevLst.Height = ScaleY(this.nameDevLst.Height);
            this.notifiyButton.Left = ScaleX(this.notifiyButton.Left);
            this.notifiyButton.Top = ScaleY(this.notifiyButton.Top);
            this.notifiyButton.Width = ScaleX(this.notifiyButton.Width);
            this.notifiyButton.Height = ScaleY(this.notifiyButton.Height);
            

            this.Paint += new System.Windows.Forms.PaintEventHandler(this.ChangePSSForm_Paint);
            this.MouseLeave += new System.EventHandler(this.ChangePSSForm_MouseLeave);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.ChangePSSForm_MouseMove);
            this.Load += new System.EventHandler(this.ChangePSSForm_Load);
            this.ResumeLayout(false);

        }
        /// <summary>
        /// InitializeComponent runs first so that the scaled layout exists before the caller's
        /// scheme GUID and a DataManager are stored.
        /// </summary>
        public ChangePSSForm(ref Guid lastGuid)
        {
            this.InitializeComponent();
            this.m_LastGuid = lastGuid;
            this.m_DataManager = new DataManager();
        }


        private void ChangePSSForm_Load(object sender, EventArgs e)
        {
            try
            {
                float fontSize;
                // Falls back to 8 points when the localized size cannot be parsed.
                if (!float.TryParse(ResourceLoader.GetString(StringTable.IDS_FONT_SIZE), out fontSize))
                {
                    fontSize = 8;
                }
                // One font, built from the localized family and size, is given to the form and all
                // four controls so that they render alike.
                Font font = new Font(ResourceLoader.GetString(StringTable.IDS_FONT_FAMILY), fontSize);
                this.Font = font;
                this.label1.Font = font;
                this.notifiyButton.Font = font;
                this.nameDevLst.Font = font;
                this.labelDevLst.Font = font;

                this.Text = ResourceLoader.GetString(StringTable.IDS_PROMOPTDLG_PSS_TITLE);
                label1.Text = ResourceLoader.GetString(StringTable.IDS_PROMOPTDLG_PSS_LABEL);
                notifiyButton.Text = ResourceLoader.GetString(StringTable.IDS_PROMOPTDLG_PSS_BUTTON);
                this.nameDevLst.Text = "";
                this.labelDevLst.Text = "";
                // The status is read at load time, and the same value selects which functions
                // GetDiffFuncList compares.
                uint ps = PowerAPIs.GetPowerStatus();
                if (0 != ps)
                {
                    string curList, lastList;
                    curList = lastList = string.Empty;

                    // The notice is shown only when the previous scheme and power saver differ for
                    // the current power status; otherwise, or when status is 0, the form disposes
                    // itself and the constructor's caller skips ShowDialog.
                    if (this.m_DataManager.GetDiffFuncList(ref m_LastGuid, ref GUID_POWERSAVER, ps, out curList, out lastList))
                    {
                        this.nameDevLst.Text = lastList;
                        this.labelDevLst.Text = curList;
                        // The 2-second start timer delays the fade so the notice can be read.
                        this.timerStart.Enabled = true;
                    }
                    else
                    {
                        try
                        {
                            base.Dispose();
                        }
                        catch
                        { }
                        return;
                    }

                }
                else
                {
                    try
                    {
                        base.Dispose();
                    }
                    catch
                    { }
                    return;
                }

                // This is reached only when the notice has something to show. The foreground
                // window's thread is compared with this form's thread.
                IntPtr frontHandle = GetForegroundWindow ();
                IntPtr curHandle = this.Handle;
                uint frontId = GetWindowThreadProcessId (frontHandle, 0);
                uint curId = GetWindowThreadProcessId (curHandle, 0);

                // A window on another thread cannot normally take focus, so input is briefly
                // attached to the foreground thread while SetFocus runs.
                if (frontId != curId)
                {
                    AttachThreadInput (frontId, curId, true);
                    SetFocus (curHandle);
                    AttachThreadInput (frontId, curId, false);
                }

                // Passing the form's own position and size changes only its z-order and
                // visibility.
                SetWindowPos(this.Handle.ToInt32(), HWND_TOP, this.Left, this.Top, this.Width, this.Height, SWP_SHOWWINDOW);
            }
            catch
            {
            }
        }

        private void timerOpacity_Tick(object sender, EventArgs e)
        {
            // Steps of 0.015 every 75 ms take about 67 ticks, roughly 5 seconds, to fade from
            // fully opaque.
            this.Opacity -= 0.015;
            // The timer is stopped before disposal so that no further tick runs against the
            // disposed form.
            if (this.Opacity <= 0)
            {
                this.timerOpacity.Enabled = false;
                try
                {
                    base.Dispose();
                }
                catch
                {

                }
            }
        }
        /// <summary>
        /// This is a one-shot wait: after the fade begins, the start timer turns itself off.
        /// </summary>
        private void timerStart_Tick(object sender, EventArgs e)
        {
            // Restarting the opacity timer resets its interval when the fade begins.
            if (this.timerOpacity.Enabled)
            {
                this.timerOpacity.Enabled = false;
            }
            this.timerOpacity.Enabled = true;
            this.timerStart.Enabled = false;
        }

        /// <summary>
        /// Mouse activity over the title bar stops the fade and restores full opacity, as the
        /// client-area handlers do.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message msg)
        {
            switch (msg.Msg)
            {
                case WM_NCMOUSEMOVE:
                    this.timerStart.Enabled = false;
                    this.timerOpacity.Enabled = false;
                    this.Opacity = 1;
                    break;

                // A title-bar click pauses the fade like a move does, and also marks that the next
                // leave must not restart it.
                case WM_NCLBUTTONDOWN:
                    this.timerStart.Enabled = false;
                    this.timerOpacity.Enabled = false;
                    this.Opacity = 1;
                    this.bNclbuttondown = true;
                    break;

                // Leaving after a click on the frame does not restart the fade; the flag is then
                // cleared.
                case WM_NCMOUSELEAVE:
                    if (!this.bNclbuttondown)
                    {
                        this.timerStart.Enabled = true;
                    }
                    this.bNclbuttondown = false;

                    break;
            }
            // Every message, including the handled ones, still reaches the base handler, so
            // dragging and closing by the frame keep working.
            base.WndProc(ref msg);

        }

        /// <summary>
        /// Shared by the form and all four controls. Moving from one control onto another fires
        /// MouseMove there, which stops the wait again.
        /// </summary>
        private void ChangePSSForm_MouseLeave(object sender, EventArgs e)
        {
            this.timerStart.Enabled = true;
        }

        /// <summary>
        /// Any hover pauses the fade and makes the form fully opaque; leaving restarts the
        /// two-second wait.
        /// </summary>
        private void ChangePSSForm_MouseMove(object sender, MouseEventArgs e)
        {
            this.timerStart.Enabled = false;
            this.timerOpacity.Enabled = false;
            this.Opacity = 1;
        }

        /// <summary>
        /// The button is also the AcceptButton, so pressing Enter starts the same launch.
        /// </summary>
        private void notifiyButton_Click(object sender, EventArgs e)
        {
            try
            {
                // The device wizard opens and the notice closes; if the launch throws, the notice
                // stays open.
                System.Diagnostics.Process.Start(CommonPath.SPMPath + "\\SPMDeviceWizard.exe", "/Start");
                base.Dispose();
            }
            catch
            {

            }

        }

        private void ChangePSSForm_Paint(object sender, PaintEventArgs e)
        {
            // The icon's left edge is a fixed 12 pixels, while its top follows label1's DPI-scaled
            // position.
            e.Graphics.DrawIcon(SystemIcons.Warning, 12, this.label1.Top);
        }

    }
}
