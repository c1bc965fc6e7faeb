/*
 * Keeps power-saving behaviour in step with the system power state and the active power scheme.
 * Intial connects the shared device commander and a DataManager, and creates a tray icon when the
 * optical or WLAN hardware status query reports 1; Final undoes that setup. Power events and
 * manual tray requests both end in RefreshActiveScheme, which loads the commands stored for the
 * active scheme and passes the matching ones to the commander. The commander's CommandEnd results
 * then update the tray icon or post a message to the main form. DisabledDevicesRemind shows a
 * ChangePSSForm on a background thread when the active scheme becomes GUID_POWERSAVER. All state
 * is static, and the handlers do nothing until Intial has succeeded and SPMEnable is true.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime;
using System.Threading;
using Sony.Utilities.VPM.SPMCommon;
using Sony.Utilities.VPM.SPMDam;
using Sony.Utilities.VPM.SPMDrv;
using Sony.Utilities.VPM.CommonMsgDef;

namespace Sony.Utilities.VPM.SPMgr
{
    /// <summary>
    /// PSSManager(Power Saving Setting Manager)
    /// </summary>
    class PSSManager
    {
        #region Fields

        /// <summary>
        /// Main form whose Handle is used to register for network notifications, to receive posted
        /// messages and to own the optical dialog.
        /// </summary>
        private static MainForm m_ParentForm = null;
        private static OptInformForm m_OptInformForm = null;

        /// <summary>
        /// Power status last stored by RefreshActiveScheme on a power-status-change event; a later
        /// change event with the same status is ignored.
        /// </summary>
        private static uint m_PowerStatus = 0;

        private static DeviceCommander m_Commander = null;
        private static OptTrayIcon m_OptTrayIcon = null;

        private static DataManager m_DamModle = null;

        private static Guid GUID_POWERSAVER = new Guid("a1841308-3541-4fab-bc81-f71556f20b4a");
        /// <summary>
        /// Active scheme read in Intial and after each DisabledDevicesRemind; it is handed to
        /// ChangePSSForm as the scheme that was active before the switch.
        /// </summary>
        private static Guid m_LastGuid = Guid.Empty;
        /// <summary>
        /// Created and shown on m_PSSFormThread, so other threads have to close it through Invoke.
        /// </summary>
        private static ChangePSSForm m_ChangePSSForm = null;
        private static Thread m_PSSFormThread = null;

        /// <summary>
        /// Checked by both event handlers and by RefreshActiveScheme; Intial sets it to true once
        /// setup succeeds.
        /// </summary>
        private static bool m_SPMEnable = false;
        /// <summary>
        /// True when the optical or WLAN status query returned 1 during Intial; only then is the
        /// tray icon created.
        /// </summary>
        private static bool m_HasOpt = false;
        /// <summary>
        /// Set only at the end of a fully successful Intial and cleared by Final.
        /// </summary>
        private static bool m_Intialed = false;

        private static object m_LockObj = new object();

        #endregion

        #region Properties
        public static bool SPMEnable
        {
            get { return m_SPMEnable; }
            set{m_SPMEnable = value;}
        }

        public static bool OPTExisted { get { return m_HasOpt; } }
        #endregion
        #region Support

        /// <summary>
        /// True when LAN is supported and the main form registered for network configuration change
        /// notifications; Final unregisters only in that case.
        /// </summary>
        private static bool m_bIsSupportLAN = false;
        [DllImport("kernel32.dll",EntryPoint="MulDiv")]
        public static extern int MulDiv(int x, int y, int z);

        #endregion

        #region Methods

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="parentForm"></param>
        public static bool Intial(MainForm parentForm)
        {
            // The initialized flag is returned, so a repeated call returns true without setting
            // anything up again. If the commander, the data manager or the wrapper is null, the
            // flag stays false and a later call tries again.
            if (!m_Intialed)
            {
                lock (m_LockObj)
                {
                    m_ParentForm = parentForm;
                    m_Commander = DeviceCommander.Instance;
                    if (null != m_Commander)
                    {
                        m_DamModle = new DataManager();
                        if (null != m_DamModle)
                        {
                            m_Commander.CommandEnd += new EventHandler(Commander_CommandEnd);
                            BravafenUtilsSingleton pWrapper = BravafenUtilsSingleton.Instance;

                            if (null != pWrapper)
                            {
                                // Network notifications are registered only when IsSupportLAN
                                // reports support and the SNCX events can be enabled.
                                if (IsSupportLAN())
                                {
                                    if (pWrapper.SuEnableSNCXEvents())
                                        m_bIsSupportLAN = pWrapper.SuRegWnd(parentForm.Handle, SSL.SuRegWndTypeEnum.SU_NET_CONFIG_CHANGE_NOTIFICATION);
                                }

                                uint value = 0;

                                // Both status queries write into the same value. The WLAN query
                                // runs only when the optical query fails or returns something
                                // other than 1, so either device reporting 1 creates the tray
                                // icon.
                                if ((pWrapper.SuCallPowerSaving(SSL.SuPSDevTypeEnum.SU_OPTICAL_DEVICE, SSL.SuPSCallTypeEnum.SU_PS_HW_STATUS_GET, ref value) && 1 == value) ||
                                     (pWrapper.SuCallPowerSaving(SSL.SuPSDevTypeEnum.SU_WLAN_DEVICE, SSL.SuPSCallTypeEnum.SU_PS_HW_STATUS_GET, ref value) && 1 == value))
                                {
                                    m_HasOpt = true;
                                    m_OptTrayIcon = new OptTrayIcon();
                                    if (null != m_OptTrayIcon)
                                    {
                                        m_OptTrayIcon.ManualPowerChange += new EventHandler(OptTrayIcon_ManualPowerChange);
                                    }
                                }

                                // These are baselines: the power status for RefreshActiveScheme's
                                // change check, and the active scheme that DisabledDevicesRemind
                                // treats as the previous one.
                                m_PowerStatus = PowerAPIs.GetPowerStatus();
                                PowerAPIs.PowerGetActiveScheme(IntPtr.Zero, ref m_LastGuid);
                                SPMEnable = true;
                                m_Intialed = true;
                            }
                        }
                    }
                }
            }

            return m_Intialed;
        }
        public static void Final()
        {
            // The window is unregistered before the locked teardown; afterwards the handlers and
            // RefreshActiveScheme return early because m_Intialed is false.
            if (m_Intialed)
            {
                BravafenUtilsSingleton pWrapper = BravafenUtilsSingleton.Instance;
                if (null != pWrapper && m_bIsSupportLAN)
                    pWrapper.SuUnRegWnd(m_ParentForm.Handle);

                lock (m_LockObj)
                {
                    DeviceCommander.ReleaseInstance();
                    m_Commander = null;
                    if (m_OptTrayIcon != null)
                    {
                        m_OptTrayIcon.Dispose();
                    }

                    m_Intialed = false;
                }
            }
        }

        /// <summary>
        /// 手动电源模式切换事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void OptTrayIcon_ManualPowerChange(object sender, EventArgs e)
        {
            if (!m_Intialed || !SPMEnable)
                return;

            OptPowerChangeEventArgs de = e as OptPowerChangeEventArgs;
            if (null != de)
            {
                // CmdFlag 2 is the only case that may ask the user first; any other flag refreshes
                // the scheme at once and passes that flag on.
                if (de.CmdFlag == 2)
                {
                    string value = string.Empty;
                    // A stored ShowOpticalDlg of "0" skips the dialog. A failed read or any other
                    // value shows the dialog.
                    if (m_DamModle.GetCommonSetting("ShowOpticalDlg", ref value) && value.Equals("0"))
                    {
                        RefreshActiveScheme(MainForm.PBT_EVENT_POWEREVENTNOTIFY, de.CmdFlag);
                        return;
                    }
                    else
                    {
                        // An earlier dialog that was not yet disposed is released before a new one
                        // is created.
                        if (null != m_OptInformForm && !m_OptInformForm.IsDisposed)
                        {
                            m_OptInformForm.Dispose();
                        }

                        m_OptInformForm = new OptInformForm();
                        // Only OK goes on to refresh the scheme; any other result leaves it
                        // untouched. If NextPrompt was cleared, "0" is stored so later requests
                        // skip the dialog.
                        if (DialogResult.OK == m_OptInformForm.ShowDialog(m_ParentForm))
                        {
                            if (!m_OptInformForm.NextPrompt)
                            {
                                m_DamModle.SetCommonSetting("ShowOpticalDlg", "0");
                            }
                            RefreshActiveScheme(MainForm.PBT_EVENT_POWEREVENTNOTIFY, de.CmdFlag);
                        }

                    }
                }
                else
                {
                    RefreshActiveScheme(MainForm.PBT_EVENT_POWEREVENTNOTIFY, de.CmdFlag);
                }
            }
        }

        /// <summary>
        /// 命令执行后返回
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void Commander_CommandEnd(object sender, EventArgs e)
        {
            if (!m_Intialed || !SPMEnable)
                return;
            CommandEndArgs ce = e as CommandEndArgs;
            if (null != ce)
            {
                CommandResult cr = ce.LastCmdResult;
                // The three optical results become the tray icon's state. The two popup results
                // post the same message to the main form and differ only in the last argument.
                // Other results are ignored.
                switch (cr)
                {
                    case CommandResult.SRESULT_OPT_ON:
                    case CommandResult.SRESULT_OPT_OFF:
                    case CommandResult.SRESULT_OPT_BUSY:
                        if (null != m_OptTrayIcon)
                        {
                            m_OptTrayIcon.IconState = cr;
                        }
                        break;
                    case CommandResult.SRESULT_POPUP_WARNING:
                        CommonMsg.PostMessage(m_ParentForm.Handle, 0x04C9, 0u, 32u);
                        break;
                    case CommandResult.SRESULT_POPUP_INFORM:
                        CommonMsg.PostMessage(m_ParentForm.Handle, 0x04C9, 0u, 16u);
                        break;
                }

            }
        }

        /// <summary>
        /// 刷新托盘图标光存状态
        /// </summary>
        public static void RefreshOptIconState()
        {
            // SRESULT_GENERAL remains when the wrapper is missing or the change query fails.
            // Otherwise a returned 1 maps to OPT_ON and any other value to OPT_OFF.
            CommandResult iconState = CommandResult.SRESULT_GENERAL;
            BravafenUtilsSingleton pWrapper = BravafenUtilsSingleton.Instance;
            if (null != pWrapper)
            {
                uint value = 1;
                if (pWrapper.SuCallPowerSaving(SSL.SuPSDevTypeEnum.SU_OPTICAL_DEVICE, SSL.SuPSCallTypeEnum.SU_PS_HW_STATUS_CHANGE_GET, ref value))
                {
                    if (1 == value)
                    {
                        iconState = CommandResult.SRESULT_OPT_ON;
                    }
                    else
                    {
                        iconState = CommandResult.SRESULT_OPT_OFF;
                    }
                }
            }
            m_OptTrayIcon.IconState = iconState;
        }
        /// <summary>
        /// 刷新电源方案
        /// </summary>
        /// <param name="cmdEvent"></param>
        /// <param name="cmdFlag"></param>
        public static void RefreshActiveScheme(uint cmdEvent, int cmdFlag)
        {
            bool exec = false;
            uint ps = PowerAPIs.GetPowerStatus();
            // A zero power status always stops the refresh. For a power-status-change event the
            // status must also differ from the stored one. Example: with 1 stored, an event
            // bringing 2 stores 2 and goes on, and a second event bringing 2 returns here.
            if (ps == 0 || (cmdEvent == MainForm.PBT_EVENT_POWERSTATUSCHANGE && ps == m_PowerStatus))
            {
                return;
            }

            // The status is stored before the initialized and enabled check, so the baseline stays
            // current even while the feature is off.
            if (cmdEvent == MainForm.PBT_EVENT_POWERSTATUSCHANGE)
            {
                m_PowerStatus = ps;
            }

            if (!m_Intialed || !SPMEnable)
                return;

            Guid guidActiveScheme = Guid.Empty;
            if (PowerAPIs.PowerGetActiveScheme(IntPtr.Zero, ref guidActiveScheme) == 0)
            {
                exec = true;
            }
            if (exec)
            {
 
                // A command runs when cmdEvent is 0, which matches every event, or shares a bit
                // with command.Event, and when the power status shares a bit with command.State.
                // Example: cmdEvent 0x4 and Event 0x6 give 0x4, a match; with ps 0x2 and State 0x1
                // the AND is 0, so the command is skipped.
                List<CommandInfo> cmdList = new List<CommandInfo>();
                m_DamModle.GetCommandInfo(ref guidActiveScheme, cmdList);
                foreach (CommandInfo command in cmdList)
                {
                    if (cmdEvent == 0 || ((cmdEvent & command.Event) > 0))
                    {
                        if ((ps & command.State) > 0)
                        {
                            // A positive cmdFlag overwrites the command's Flag before execution; 0
                            // or a negative value keeps the stored flag.
                            if (cmdFlag > 0)
                                command.Flag = cmdFlag;
                            m_Commander.ExecCommand(command);
                        }
                    }
                }

            }
        }

        #endregion

        #region 网络监测

        /// <summary>
        /// Reports support only when the wrapper exists, the support query succeeds and it returns
        /// exactly 1.
        /// </summary>
        static bool IsSupportLAN()
        {
            uint netSupported = 0;
            bool ret = false;
            BravafenUtilsSingleton pWrapper = BravafenUtilsSingleton.Instance;
            if (null != pWrapper && pWrapper.SuCallPowerSaving(
                SSL.SuPSDevTypeEnum.SU_NETWORK_LAN_DEVICE,
                SSL.SuPSCallTypeEnum.SU_PS_SUPPORT_GET,
                ref netSupported))
            {
                ret = (netSupported == 0x1);
            }
            return ret;
        }
        #endregion
        #region  "Device changed tip window"

        /// <summary>
        /// Lets ClosePSSFormFunc be marshalled onto the notice's own thread through Invoke.
        /// </summary>
        private delegate void PSSChangeHandler();
        private static void ClosePSSFormFunc()
        {
            m_ChangePSSForm.Dispose();
        }
        /// <summary>
        /// Runs on m_PSSFormThread and builds the form from the boxed Guid. ShowDialog blocks this
        /// thread until the form closes, and the form is then disposed. Exceptions are swallowed,
        /// so the thread ends without reporting them.
        /// </summary>
        private static void ShowPSSFormFunc(object obj)
        {
            try
            {
                Guid curGuid = (Guid)obj;
                m_ChangePSSForm = new ChangePSSForm(ref curGuid);

                if (!m_ChangePSSForm.IsDisposed)
                {
                    m_ChangePSSForm.ShowDialog();
                    m_ChangePSSForm.Dispose();
                }

            }
            catch
            {

            }
        }
        /// <summary>
        /// Does nothing when the active scheme cannot be read. Entering GUID_POWERSAVER closes any
        /// open notice, using Invoke when called from another thread, and then starts a fresh
        /// notice thread. In both branches m_LastGuid then takes the current scheme, so the next
        /// call compares against it.
        /// </summary>
        public static void DisabledDevicesRemind()
        {
            try
            {
                Guid guidActiveScheme = Guid.Empty;
                if (PowerAPIs.PowerGetActiveScheme(IntPtr.Zero, ref guidActiveScheme) == 0)
                {
                    if (guidActiveScheme.Equals(GUID_POWERSAVER))
                    {
                        if (null != m_ChangePSSForm && !m_ChangePSSForm.IsDisposed)
                        {
                            if (m_ChangePSSForm.InvokeRequired)
                            {
                                m_ChangePSSForm.Invoke(new PSSChangeHandler(ClosePSSFormFunc));
                            }
                            else
                            {
                                m_ChangePSSForm.Dispose();
                            }
                        }

                        // IsBackground keeps an open notice from holding the process alive. The
                        // thread receives the previous scheme, not the new one.
                        m_PSSFormThread = new Thread(new ParameterizedThreadStart(ShowPSSFormFunc));
                        m_PSSFormThread.IsBackground = true;
                        m_PSSFormThread.Start(m_LastGuid);

                    }
                    else
                    {
                        // Leaving power saver closes any notice still showing, on the notice's own
                        // thread through Invoke.
                        if (null != m_ChangePSSForm && !m_ChangePSSForm.IsDisposed)
                        {
                            m_ChangePSSForm.Invoke(new PSSChangeHandler(ClosePSSFormFunc));
                        }
                    }

                    m_LastGuid = guidActiveScheme;
                }
            }
            catch
            {

            }
        }
        #endregion
    }

    /// <summary>
    /// Resource key names for fonts, balloons, tray tips and prompt dialogs; each constant's value
    /// is its own name.
    /// </summary>
    class StringTable
    {
        public const string IDS_FONT_FAMILY = "IDS_FONT_FAMILY";
        public const string IDS_FONT_SIZE = "IDS_FONT_SIZE";

        public const string IDS_BALLOON_OPT_POWEROFF = "IDS_BALLOON_OPT_POWEROFF";
        public const string IDS_BALLOON_OPT_POWERON = "IDS_BALLOON_OPT_POWERON";
        
        public const string IDS_BALLOON_OPT_INUSE = "IDS_BALLOON_OPT_INUSE";
        public const string IDS_BALLOON_OPT_TITLE = "IDS_BALLOON_OPT_TITLE";

        public const string IDS_TRAYICON_OPT_TIPON = "IDS_TRAYICON_OPT_TIPON";
        public const string IDS_TRAYICON_OPT_TIPOFF = "IDS_TRAYICON_OPT_TIPOFF";
        public const string IDS_TRAYICON_OPT_ITEM_POWER_ON = "IDS_TRAYICON_OPT_ITEM_POWER_ON";
        public const string IDS_TRAYICON_OPT_ITEM_POWER_OFF = "IDS_TRAYICON_OPT_ITEM_POWER_OFF";
        public const string IDS_TRAYICON_OPT_ITEM_POWER_SETTINGS = "IDS_TRAYICON_OPT_ITEM_POWER_SETTINGS";

        public const string IDS_PROMOPTDLG_OPT_TITLE = "IDS_PROMOPTDLG_OPT_TITLE";
        public const string IDS_PROMOPTDLG_OPT_LABEL = "IDS_PROMOPTDLG_OPT_LABEL";
        public const string IDS_PROMOPTDLG_OPT_CHECKBOX = "IDS_PROMOPTDLG_OPT_CHECKBOX";
        public const string IDS_PROMOPTDLG_OPT_OKBUTTON = "IDS_PROMOPTDLG_OPT_OKBUTTON";

        public const string IDS_PROMOPTDLG_PSS_TITLE = "IDS_PROMOPTDLG_PSS_TITLE";
        public const string IDS_PROMOPTDLG_PSS_LABEL = "IDS_PROMOPTDLG_PSS_LABEL";
        public const string IDS_PROMOPTDLG_PSS_BUTTON = "IDS_PROMOPTDLG_PSS_BUTTON";
        public const string IDS_BALLOON_BPP_TITLE = "IDS_BALLOON_BPP_TITLE";
        public const string IDS_BALLOON_BPP_CHANGETO16 = "IDS_BALLOON_BPP_CHANGETO16";
        public const string IDS_BALLOON_BPP_CHANGETO32 = "IDS_BALLOON_BPP_CHANGETO32";

    }
}
