/*
 * Shows a tray icon whose image, tooltip, toggle caption and balloon follow a power state that
 * outside code sets through IconState, and raises ManualPowerChange when the user clicks the
 * toggle item. The constructor builds the menu and icon, then starts a one-second timer that
 * re-shows the icon while the shell's desktop window chain exists, because the icon can vanish on
 * returning to the desktop. The toggle click picks its command from the stored state, so the
 * caller must feed each outcome back through IconState for the next click to flip. Dispose
 * releases the menu, icon images and timer.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using Sony.Utilities.VPM.SPMCommon;
using Sony.Utilities.Presentation.ResourceManager;

namespace Sony.Utilities.VPM.SPMgr
{
    /// <summary>
    /// Carries the requested power command to ManualPowerChange subscribers, who receive it typed
    /// as EventArgs and must cast it back to read CmdFlag.
    /// </summary>
    class OptPowerChangeEventArgs : EventArgs
    {
        private int m_CmdFlag; //2:Power Off; 3:Power On

        public int CmdFlag
        {
            get { return m_CmdFlag; }
            set { m_CmdFlag = value; }
        }

    }

    sealed class OptTrayIcon
    {
        [DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr FindWindowEx(IntPtr ptrParent, IntPtr ptrChild,
            [MarshalAs(UnmanagedType.LPTStr)]string strClass, [MarshalAs(UnmanagedType.LPTStr)]string strTitle);

        [DllImport("User32.dll ", CharSet = CharSet.Auto)]
        public static extern IntPtr GetDesktopWindow();

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        private const int BALLOON_TIMEOUT = 7;

        /// <summary>
        /// Success shows the on icon and Cancelled the off icon; it starts as Success to match the
        /// on icon and power-off caption set in Initialize.
        /// </summary>
        private CommandResult m_OptState = CommandResult.Success;

        private ContextMenu m_OptCcontextMenu;

        private MenuItem m_PowerChangeMenuItem;

        private MenuItem m_SeperatorItem;

        private MenuItem m_PowerSettingsMenuItem;

        private NotifyIcon m_OptNotifyIcon;

        private Icon m_PowerOnIcon;

        private Icon m_PowerOffIcon;

        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and may touch the icon directly.
        /// </summary>
        Timer m_NotifyIconTimer = new Timer();

        /// <summary>
        /// Counts timer ticks for the re-show cycle; reset to 0 when the timer stops.
        /// </summary>
        private int m_NotifyIconCounter = 0;
        public OptTrayIcon()
        {
            m_NotifyIconTimer.Interval = 1000;
            m_NotifyIconTimer.Enabled = false;
            m_NotifyIconTimer.Tick += new EventHandler(NotifyIconTimer_Tick);
            // Initialize enables the timer as its last step, so the Tick handler is attached and
            // the interval set before it runs.
            Initialize();

        }

        /// <summary>
        /// Hides the icon before disposing it so its tray slot is cleared; the class has no
        /// IDisposable, so the owner must call this explicitly.
        /// </summary>
        public void Dispose()
        {
            if (m_OptNotifyIcon != null)
            {
                m_OptNotifyIcon.Visible = false;
            }
            m_OptCcontextMenu.Dispose();
            m_OptNotifyIcon.Dispose();

            m_PowerOnIcon.Dispose();
            m_PowerOffIcon.Dispose();
            m_NotifyIconTimer.Dispose();
        }


        private void Initialize()
        {
            m_PowerOnIcon = ResourceLoader.GetIcon("CDON");
            m_PowerOffIcon = ResourceLoader.GetIcon("CDOFF");

            m_OptCcontextMenu = new ContextMenu();

            m_PowerChangeMenuItem = new MenuItem();
            m_SeperatorItem = new MenuItem();
            m_PowerSettingsMenuItem = new MenuItem();

            m_OptNotifyIcon = new NotifyIcon();

            // OptCcontextMenuStrip
            m_OptCcontextMenu.MenuItems.AddRange(new MenuItem[]{
                m_PowerChangeMenuItem,
                m_SeperatorItem,
                m_PowerSettingsMenuItem
            });
            m_OptCcontextMenu.Name = "OptCcontextMenuStrip";

            // powerChange
            m_PowerChangeMenuItem.Index = 0;
            m_PowerChangeMenuItem.Text = ResourceLoader.GetString("IDS_TRAYICON_OPT_ITEM_POWER_OFF");
            m_PowerChangeMenuItem.Click += new EventHandler(PowerChangeMenuItem_Click);

            m_SeperatorItem.Index = 1;
            // A caption of "-" makes a Windows Forms menu item draw as a separator line.
            m_SeperatorItem.Text = "-";

            // powerSettings
            m_PowerSettingsMenuItem.Index = 2;
            m_PowerSettingsMenuItem.Text = ResourceLoader.GetString("IDS_TRAYICON_OPT_ITEM_POWER_SETTINGS");
            m_PowerSettingsMenuItem.Click += new EventHandler(PowerSettingsMenuItem_Click);

            // optNotifyIcon
            m_OptNotifyIcon.ContextMenu = m_OptCcontextMenu;
            m_OptNotifyIcon.Icon = m_PowerOnIcon;
            m_OptNotifyIcon.Text = ResourceLoader.GetString("IDS_TRAYICON_OPT_TIPON");
            //back to desktop,  notify icon disappear,need to do something to make it appear again.
            if (IsDeskTop())
            {
                // If the desktop chain is not found yet, the icon stays hidden until a later timer
                // tick shows it.
                m_OptNotifyIcon.Visible = true;
            }
            m_NotifyIconTimer.Enabled = true;
        }

        #region Events
        private event EventHandler m_ManualPowerChangeHandler;
        /// <summary>
        /// Event
        /// </summary>
        public event EventHandler ManualPowerChange
        {
            add { m_ManualPowerChangeHandler += value; }
            remove { m_ManualPowerChangeHandler -= value; }
        }
        #endregion

        #region Icon state

        public CommandResult IconState
        {
            get { return m_OptState; }
            set
            {
                CommandResult opt = value;
                // Assigning the current value does nothing, so no balloon repeats for an unchanged
                // state.
                if (opt != m_OptState)
                {
                    m_OptState = opt;
                    String title = ResourceLoader.GetString("IDS_BALLOON_OPT_TITLE");
                    String msg = string.Empty;
                    switch (opt)
                    {
                        case CommandResult.Success:
                            m_OptNotifyIcon.Icon = m_PowerOnIcon;
                            m_OptNotifyIcon.Text = ResourceLoader.GetString("IDS_TRAYICON_OPT_TIPON");
                            m_PowerChangeMenuItem.Text = ResourceLoader.GetString("IDS_TRAYICON_OPT_ITEM_POWER_OFF");
                            msg = ResourceLoader.GetString("IDS_BALLOON_OPT_POWERON");
                            break;
                        case CommandResult.Cancelled:
                            m_OptNotifyIcon.Icon = m_PowerOffIcon;
                            m_OptNotifyIcon.Text = ResourceLoader.GetString("IDS_TRAYICON_OPT_TIPOFF");
                            m_PowerChangeMenuItem.Text = ResourceLoader.GetString("IDS_TRAYICON_OPT_ITEM_POWER_ON");
                            msg = ResourceLoader.GetString("IDS_BALLOON_OPT_POWEROFF");
                            break;
                        case CommandResult.Fail:
                            m_OptNotifyIcon.Icon = m_PowerOnIcon;
                            m_OptNotifyIcon.Text = ResourceLoader.GetString("IDS_TRAYICON_OPT_TIPON");
                            m_PowerChangeMenuItem.Text = ResourceLoader.GetString("IDS_TRAYICON_OPT_ITEM_POWER_OFF");
                            msg = ResourceLoader.GetString("IDS_BALLOON_OPT_INUSE");
                            // Fail keeps the on look and shows the in-use message, but stores
                            // Success rather than Fail, so the next toggle click sends the
                            // power-off flag again.
                            m_OptState = CommandResult.Success;
                            break;
                    }
                    // msg stays empty for any CommandResult not handled above; then the new state
                    // is stored but the icon is unchanged and no balloon shows.
                    if (!string.IsNullOrEmpty(msg))
                    {
                        m_OptNotifyIcon.ShowBalloonTip(BALLOON_TIMEOUT, title, msg, ToolTipIcon.Info);
                    }

                }
            }
        }
        #endregion

        #region Event handlers

        private void PowerChangeMenuItem_Click(Object sender, EventArgs e)
        {
            OptPowerChangeEventArgs args = new OptPowerChangeEventArgs();
            // Any stored state other than Success, such as Cancelled, requests power on.
            if (m_OptState == CommandResult.Success)
            {
                // Power Off
                args.CmdFlag = 2;
            }
            else
            {
                // Power On
                args.CmdFlag = 3;
            }
            // Copying to a local means an unsubscribe between the null test and the call cannot
            // leave a null delegate to invoke.
            EventHandler handler = m_ManualPowerChangeHandler;
            if (handler != null)
            {
                handler(null, args);
            }
        }

        private void PowerSettingsMenuItem_Click(Object sender, EventArgs e)
        {
            // Opens the Control Panel power options applet through rundll32.
            Process.Start("RunDLL32.exe", "shell32.dll,Control_RunDLL powercfg.cpl,,0");
        }

        /// <summary>
        /// Ticks 1 and 2 do nothing. Each later tick that finds the desktop shows the icon and adds
        /// a second increment: tick 3 takes the count 3→4, tick 5 takes it 7→8, and tick 7 takes it
        /// 11→12, which stops the timer. Ticks without a desktop add only one and leave the timer
        /// running.
        /// </summary>
        private void NotifyIconTimer_Tick(Object sender, EventArgs e)
        {
            m_NotifyIconCounter++;
            if (m_NotifyIconCounter <= 2)
                return;
            if (IsDeskTop())
            {
                m_OptNotifyIcon.Visible = true;
                m_NotifyIconCounter++;
                if (m_NotifyIconCounter > 11)
                {
                    m_NotifyIconTimer.Enabled = false;
                    m_NotifyIconCounter = 0;
                }
            }
        }

        /// <summary>
        /// Walks desktop window → "Progman" titled "Program Manager" → "SHELLDLL_DefView" →
        /// "SysListView32". It returns true only when every step finds a child window, and each
        /// step is skipped once a previous lookup returns zero.
        /// </summary>
        private bool IsDeskTop()
        {
            bool ret = false;
            IntPtr hwndDesktop = GetDesktopWindow();
            if(IntPtr.Zero != hwndDesktop)
                hwndDesktop = FindWindowEx(hwndDesktop, IntPtr.Zero, "Progman", "Program Manager");
            if(IntPtr.Zero != hwndDesktop)
                hwndDesktop = FindWindowEx(hwndDesktop, IntPtr.Zero, "SHELLDLL_DefView", null);
            if(IntPtr.Zero != hwndDesktop)
                hwndDesktop = FindWindowEx(hwndDesktop, IntPtr.Zero, "SysListView32", null);
            if (IntPtr.Zero != hwndDesktop)
            {
                ret = true;
            }
            hwndDesktop = IntPtr.Zero;
            return ret;
        }
        #endregion
    }
}
