/*
 * Runs a hidden form that turns power, session, registry and window-message events into PSSManager
 * calls. The constructor subscribes to system power and session events and builds the registry
 * monitors. Load checks the session, initializes PSSManager, registers a window message and starts
 * the monitors, and closes the form at once if a check fails. After that, the SystemEvents
 * handlers, the registry change handlers and WndProc each turn their input into a
 * RefreshActiveScheme call. That call carries an event code and, for notify events, a sub-code.
 * FormClosed removes the subscriptions, stops the monitors and calls PSSManager.Final.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

using Sony.Utilities.VPM.CommonMsgDef;

using Sony.Utilities.Presentation.ResourceManager;
using Sony.Utilities.Controlling.RegistryMonitor;
using Sony.Utilities.VPM.SPMDrv;

using Microsoft.Win32;
using System.Diagnostics;
using Sony.Utilities.VPM.SPMDam;
using Sony.Utilities.SSL;

namespace Sony.Utilities.VPM.SPMgr
{
    /// <summary>
    /// The user never sees this form: InitializeComponent starts it minimized with no taskbar entry
    /// and Load hides it. Its window handle receives the messages handled in WndProc.
    /// </summary>
    public class MainForm : Form
    {
        [DllImport("kernel32.dll")]
        private static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);

        [DllImport("kernel32.dll")]
        private static extern bool SetProcessWorkingSetSize(IntPtr hProcess, IntPtr dwMinimumWorkingSetSize, IntPtr dwMaximumWorkingSetSize);

        private IContainer components = null;

        public MainForm()
        {
            InitializeComponent();

            // These subscriptions are made before Load runs, so FormClosed must remove them even
            // when Load closes the form early. SystemEvents holds static references to its
            // handlers.
            SystemEvents.PowerModeChanged += this.SystemEvents_PowerModeChanged;
            SystemEvents.SessionSwitch += this.SystemEvents_SessionSwitch;
            
            // This monitor is always created, but its handler is attached and it is started only
            // in Load, after PSSManager initialization succeeds.
            m_RegMonPowerSchemes = new RegistryMonitor(Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes"));
            m_MainIcon = ResourceLoader.GetIcon("MainNotify");
            RegistryKey baseRegKey = null;
            using (baseRegKey = Registry.LocalMachine.OpenSubKey(REGEDIT_POWERSTATE_PATH))
            {
                // The settings key may be absent. Then m_RegMonPowerState stays null, and every
                // later use checks for that.
                if (baseRegKey != null)
                {
                    m_RegMonPowerState = new RegistryMonitor(baseRegKey);
                }
            }
            
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            SuspendLayout();
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(284, 264);
            ControlBox = false;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "MainForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            Text = "Sony Power Management";
            WindowState = FormWindowState.Minimized;
            FormClosed += new FormClosedEventHandler(MainForm_FormClosed);
            Load += new EventHandler(MainForm_Load);
            ResumeLayout(false);
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Hiding first keeps the window from showing, whatever the session check below
            // decides.
            this.Hide();

            Process currentProc = Process.GetCurrentProcess();
            uint sessionId = 0;
            // Session 0 has no interactive desktop, so the helper closes itself there before
            // touching PSSManager. The session is asked of Windows, as Process.SessionId does
            // where it is implemented.
            ProcessIdToSessionId((uint)currentProc.Id, out sessionId);
            if (0 == sessionId)
            {
                Close();
                return;
            }
            // Intial must succeed before anything else uses PSSManager. On failure the form closes
            // and the monitors below are never started, so their handlers, which call PSSManager,
            // cannot run.
            if (PSSManager.Intial(this))
            {
                // RegisterWindowMessage returns the same ID to every process that registers this
                // string, so another process can reach this window with it. WndProc compares each
                // incoming message against the stored ID.
                m_uiBIOSMESSAGE = CommonMsg.RegisterWindowMessage("SonyAsyncEvent");
                // Startup sends event 0 with sub-code 0, the same pair the power schemes monitor
                // sends on every change.
                PSSManager.RefreshActiveScheme(0, 0);
            }
            else
            {
                Close();
                return;
            }
            m_RegMonPowerSchemes.RegChanged += this.RegMonPowerSchemes_RegChanged;
            m_RegMonPowerSchemes.Start();

            if (m_RegMonPowerState != null)
            {
                m_RegMonPowerState.RegChanged += this.RegMonPowerState_RegChanged;
                m_RegMonPowerState.Start();
                // Seeds the last-seen power state, so the first change event compares against the
                // value present at startup. If the read fails, the field keeps 0xFFFF.
                GetPowerStateValue(REGEDIT_POWERSTATE_VALUE, ref m_PowerStateVaule);
            }
            Application.Idle += this.Application_Idle;
        }

        void Application_Idle(object sender, EventArgs e)
        {
            Process currentProc = Process.GetCurrentProcess();
            // 5242880 is 5 × 1024 × 1024 bytes. SetProcessWorkingSetSize with -1 and -1 lets
            // Windows trim pages. It repeats on every idle tick while the set stays above 5 MiB.
            if (currentProc.WorkingSet64 > MAX_MEMORYSIZE)
            {
                SetProcessWorkingSetSize(currentProc.Handle, (IntPtr)(-1), (IntPtr)(-1));
            }
        }
        /// <summary>
        /// Any change under the power schemes key refreshes with event 0, then may show the
        /// disabled-devices reminder.
        /// </summary>
        private void RegMonPowerSchemes_RegChanged(object sender, EventArgs e)
        {
            PSSManager.RefreshActiveScheme(0, 0);
            // The machine ID is fetched on the first change and cached. While it still equals the
            // enum default (the singleton was null or the call left it unchanged), it is fetched
            // again on the next change.
            if (m_MachineID == default(SonyMachineIDEnum))
            {
                BravafenUtilsSingleton inst = BravafenUtilsSingleton.Instance;
                if (inst != null)
                {
                    inst.SuGetMachineID(ref m_MachineID);
                }
            }
            // Only a machine whose ID equals DISABLED_DEVICES_REMIND_MACHINE_ID gets the reminder,
            // and it gets it on every scheme change.
            if ((int)m_MachineID == DISABLED_DEVICES_REMIND_MACHINE_ID)
            {
                PSSManager.DisabledDevicesRemind();
            }
        }

        private void RegMonPowerState_RegChanged(object sender, EventArgs e)
        {
            if (m_RegMonPowerState != null)
            {
                uint powerStateValue = REGEDIT_VALUE_NONE;
                uint ejectValue = REGEDIT_VALUE_NONE;

                // The option icon is refreshed only when the read succeeds and the value differs
                // from the last one seen. For example, with 0xFFFF stored and 1 read, the icon is
                // refreshed and 1 is stored; a later event that reads 1 again does nothing.
                if (GetPowerStateValue(REGEDIT_POWERSTATE_VALUE, ref powerStateValue) && powerStateValue != m_PowerStateVaule)
                {
                    m_PowerStateVaule = powerStateValue;
                    PSSManager.RefreshOptIconState();
                }

                // Any readable eject value other than 0xFFFF sends the eject notification. This
                // code only reads the value, so every further change event under the key sends it
                // again while the value stays set.
                if (GetPowerStateValue(REGEDIT_EJECT_VALUE, ref ejectValue) && ejectValue != REGEDIT_VALUE_NONE)
                {
                    PSSManager.RefreshActiveScheme(PBT_EVENT_POWEREVENTNOTIFY, NOTIFY_CDEJECT);
                }
            }
        }
        
        /// <summary>
        /// Returns true only if the key opens, the value exists and it converts to uint. A missing
        /// key or value returns false and leaves the argument unchanged. An exception sets the
        /// argument to 0xFFFF. Example: a REG_DWORD of 0xFFFFFFFF comes back as int -1,
        /// Convert.ToUInt32 throws OverflowException, and the caller gets false and 0xFFFF.
        /// </summary>
        bool GetPowerStateValue(string regValue, ref uint powerStateUpdate)
        {
            RegistryKey baseRegKey = null;
            bool isOK = false;
            try
            {
                baseRegKey = Registry.LocalMachine.OpenSubKey(REGEDIT_POWERSTATE_PATH);
                if (baseRegKey != null)
                {
                    Object obj = baseRegKey.GetValue(regValue);
                    if (obj != null)
                    {
                        powerStateUpdate = Convert.ToUInt32(obj);
                        isOK = true;
                    }
                }
            }
            catch
            {
                powerStateUpdate = REGEDIT_VALUE_NONE;
                isOK = false;
            }
            finally
            {
                // Each call opens and closes its own key handle, so no key state is shared between
                // handlers.
                if (baseRegKey != null)
                {
                    baseRegKey.Close();
                }
            }
            return isOK;
        }

        /// <summary>
        /// Runs after every close, including the early closes in Load and the WM_SPM_USER + 200
        /// request.
        /// </summary>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            SystemEvents.PowerModeChanged -= this.SystemEvents_PowerModeChanged;
            SystemEvents.SessionSwitch -= this.SystemEvents_SessionSwitch;
            m_RegMonPowerSchemes.Stop();
            m_RegMonPowerSchemes.Dispose();
            if (m_RegMonPowerState!=null)
            {
                m_RegMonPowerState.Stop();
                m_RegMonPowerState.Dispose();
            }
            PSSManager.Final();

            if (m_MainNotifyIcon != null)
            {
                m_MainNotifyIcon.Dispose();
                m_MainNotifyIcon = null;
            }
            Application.Idle -= this.Application_Idle;

            BravafenUtilsSingleton.ReleaseInstance();
        }

        /// <summary>
        /// Each handled message returns without calling base.WndProc. Only messages outside the
        /// cases below reach default processing.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // Returning 0 without passing the request on refuses the input language change for
            // this window.
            if (WM_INPUTLANGCHANGEREQUEST == m.Msg)
            {
                m.Result = IntPtr.Zero;
                return;
            }
            // Every message with the registered ID stops here, whatever its wParam, but only
            // wParam 306 is acted on.
            if (m_uiBIOSMESSAGE == m.Msg)
            {
                if (SUVPM_PROCESSING_WM == m.WParam.ToInt32())
                {
                    BravafenUtilsSingleton pWrapper = BravafenUtilsSingleton.Instance;
                    if (pWrapper != null)
                    {
                        // lParam goes in as the call's in/out argument. After a successful call it
                        // holds a button ID, and only the WLAN button leads to a refresh.
                        uint paraIn = (uint)m.LParam.ToInt32();
                        bool suRet = pWrapper.SuCallPowerSaving(SuPSDevTypeEnum.SuPSGeneric, SuPSCallTypeEnum.SuPBTNTypeGet, ref paraIn);
                        if (suRet)
                        {
                            switch (paraIn)
                            {
                                case (uint)SuPSButtonIDEnum.SuWlanButton:
                                    PSSManager.RefreshActiveScheme(PBT_EVENT_WLANBUTTON, 0);
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
                return;
            }
            // Private messages are offsets from WM_SPM_USER (0x0400): +100 sends the BPP change
            // event, +200 closes the form, and +201 shows a balloon.
            switch (m.Msg)
            {
                case WM_SPM_USER + 100:
                    {
                        PSSManager.RefreshActiveScheme(PBT_EVENT_BPP_CHANGE, 0);
                        break;
                    }
                case WM_SPM_USER + 200:
                    {
                        Close();
                        break;
                    }
                case WM_SPM_USER + 201:
                    {
                        string TipTitle = ResourceLoader.GetString("IDS_BALLOON_BPP_TITLE");
                        string TipText = string.Empty;
                        // An lParam of 16 or 32 picks the balloon text; any other value leaves it
                        // as an empty string.
                        switch ((int)m.LParam)
                        {
                            case 16:
                                {
                                    TipText = ResourceLoader.GetString("IDS_BALLOON_BPP_CHANGETO16");
                                    break;
                                }
                            case 32:
                                {
                                    TipText = ResourceLoader.GetString("IDS_BALLOON_BPP_CHANGETO32");
                                    break;
                                }
                        }
                        ShowMainNotifyIcon(BALLOON_TIMEOUT,
                                            TipTitle,
                                            TipText,
                                            ToolTipIcon.Info);
                        break;
                    }
                case WM_DEVICECHANGE:
                    {
                        // Device notices are ignored unless PSSManager.OPTExisted is true.
                        if (PSSManager.OPTExisted)
                        {
                            int deviceType = 0;
                            short volumeFlags = 0;
                            // wParam 0x8000 is DBT_DEVICEARRIVAL and 0x8004 is
                            // DBT_DEVICEREMOVECOMPLETE. In both cases lParam points to a
                            // DEV_BROADCAST_HDR.
                            switch ((int)m.WParam)
                            {
                                case 0x8000:
                                    {
                                        try
                                        {
                                            // Offset 4 skips dbch_size to read dbch_devicetype.
                                            // For a volume, offset 16 skips size, type, reserved
                                            // and dbcv_unitmask to reach the 16-bit dbcv_flags,
                                            // whose DBTF_MEDIA bit marks a media change.
                                            // Exceptions from these reads are swallowed, and the
                                            // notice is dropped.
                                            deviceType = Marshal.ReadInt32(m.LParam, Marshal.SizeOf(typeof(int)));
                                            if (deviceType == DBT_DEVTYP_VOLUME)
                                            {
                                                volumeFlags = Marshal.ReadInt16(m.LParam, 4 * Marshal.SizeOf(typeof(int)));
                                                if ((volumeFlags & DBTF_MEDIA) > 0)
                                                {
                                                    PSSManager.RefreshActiveScheme(PBT_EVENT_POWEREVENTNOTIFY, NOTIFY_CDINSTALL);
                                                }
                                            }
                                        }
                                        catch
                                        { }
                                        break;

                                    }
                                case 0x8004:
                                    {
                                        try
                                        {
                                            // Same layout as the arrival case; a media removal
                                            // sends the CD remove sub-code.
                                            deviceType = Marshal.ReadInt32(m.LParam, Marshal.SizeOf(typeof(int)));
                                            if (deviceType == DBT_DEVTYP_VOLUME)
                                            {
                                                volumeFlags = Marshal.ReadInt16(m.LParam, 4 * Marshal.SizeOf(typeof(int)));
                                                if ((volumeFlags & DBTF_MEDIA) > 0)
                                                {
                                                    PSSManager.RefreshActiveScheme(PBT_EVENT_POWEREVENTNOTIFY, NOTIFY_CDREMOVE);
                                                }
                                            }
                                        }
                                        catch
                                        { }
                                        break;

                                    }
                                default:
                                    break;
                            }
                        }
                        break;
                    }
                default:
                    base.WndProc(ref m);
                    break;
            }
        }

        /// <summary>
        /// Sets PSSManager.SPMEnable from the connected and unlocked flags. A connect enables only
        /// if unlocked, a disconnect always disables, a lock enables exactly when connected, and an
        /// unlock always enables. Example: lock, then disconnect, leaves it false. Reconnecting
        /// while locked keeps it false until unlock sets it true and refreshes.
        /// </summary>
        void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.ConsoleConnect:
                    {
                        m_SessionConnected = true;
                        if (m_SessionUnlocked)
                        {
                            PSSManager.SPMEnable = true;
                            PSSManager.RefreshActiveScheme(PBT_EVENT_SESSIONCONNECT, 0);
                        }
                        else
                        {
                            PSSManager.SPMEnable = false;
                        }
                        break;
                    }
                case SessionSwitchReason.ConsoleDisconnect:
                    {
                        // The sleep notification goes out before SPMEnable is cleared.
                        PSSManager.RefreshActiveScheme(PBT_EVENT_POWEREVENTNOTIFY, NOTIFY_SLEEP);
                        m_SessionConnected = false;
                        PSSManager.SPMEnable = false;

                        break;
                    }
                case SessionSwitchReason.SessionLock:
                    {
                        m_SessionUnlocked = false;
                        if (m_SessionConnected)
                        {
                            PSSManager.SPMEnable = true;
                        }
                        else
                        {
                            PSSManager.SPMEnable = false;
                        }
                        break;
                    }
                case SessionSwitchReason.SessionUnlock:
                    {
                        m_SessionUnlocked = true;
                        PSSManager.SPMEnable = true;
                        PSSManager.RefreshActiveScheme(PBT_EVENT_SESSIONCONNECT, 0);
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Maps power mode changes to event codes; Suspend sends the same sleep notification as a
        /// console disconnect.
        /// </summary>
        void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.StatusChange:
                    {
                        PSSManager.RefreshActiveScheme(PBT_EVENT_POWERSTATUSCHANGE, 0);
                        break;
                    }
                case PowerModes.Resume:
                    {
                        PSSManager.RefreshActiveScheme(PBT_EVENT_RESUMESUSPEND, 0);
                        break;
                    }
                case PowerModes.Suspend:
                    {
                        PSSManager.RefreshActiveScheme(PBT_EVENT_POWEREVENTNOTIFY, NOTIFY_SLEEP);
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Each balloon gets a new NotifyIcon, and the previous one is disposed first, so at most
        /// one tray icon exists. A click on the icon or balloon, or the balloon closing, hides the
        /// icon. It is disposed on the next call or in FormClosed.
        /// </summary>
        private void ShowMainNotifyIcon(int timeOut,
                                        string tipTitle,
                                        string tipText,
                                        ToolTipIcon tipIcon)
        {
            if(m_MainNotifyIcon != null)
            {
                m_MainNotifyIcon.Dispose();
                m_MainNotifyIcon = null;
            }
            m_MainNotifyIcon = new NotifyIcon();
            m_MainNotifyIcon.Icon = m_MainIcon;
            m_MainNotifyIcon.BalloonTipClosed += new EventHandler(MainNotifyIcon_BalloonTipClosed);
            m_MainNotifyIcon.MouseClick += new MouseEventHandler(MainNotifyIcon_MouseClick);
            m_MainNotifyIcon.BalloonTipClicked += new EventHandler(MainNotifyIcon_BalloonTipClicked);
            m_MainNotifyIcon.Visible = true;
            m_MainNotifyIcon.ShowBalloonTip(timeOut, tipTitle, tipText, tipIcon);
        }

        private void MainNotifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            m_MainNotifyIcon.Visible = false;
        }

        private void MainNotifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            m_MainNotifyIcon.Visible = false;
        }

        private void MainNotifyIcon_BalloonTipClosed(object sender, EventArgs e)
        {
            m_MainNotifyIcon.Visible = false;
        }
        const int BALLOON_TIMEOUT = 7;
        const short DBTF_MEDIA = 0x0001;
        const int DBT_DEVTYP_VOLUME = 0x00000002;
        const long MAX_MEMORYSIZE = 5242880;

        const string REGEDIT_POWERSTATE_VALUE = "UpdatePowerState";
        const string REGEDIT_EJECT_VALUE = "EjectCDProcessing";
        const string REGEDIT_POWERSTATE_PATH = "SOFTWARE\\Sony Corporation\\PELVOVAN Power Management\\Settings";
        /// <summary>
        /// Marks a value as not read. GetPowerStateValue sets it on an exception, and the eject
        /// check treats it as no request.
        /// </summary>
        const uint REGEDIT_VALUE_NONE = 0xFFFF;
        const uint WM_INPUTLANGCHANGEREQUEST = 0x0050;

        const int WM_SPM_USER = 0x0400;
        const int WM_DEVICECHANGE = 0x0219;
        const int SUVPM_PROCESSING_WM = 306;
        const int DISABLED_DEVICES_REMIND_MACHINE_ID = 19763;

        internal const uint PBT_EVENT_POWERSTATUSCHANGE = 1;
        const uint PBT_EVENT_BPP_CHANGE = 4;
        const uint PBT_EVENT_SESSIONCONNECT = 8;
        const uint PBT_EVENT_RESUMESUSPEND = 16;
        internal const uint PBT_EVENT_POWEREVENTNOTIFY = 32;
        const uint PBT_EVENT_WLANBUTTON = 128;

        const int NOTIFY_CDINSTALL = 4;
        const int NOTIFY_CDREMOVE = 5;
        const int NOTIFY_CDEJECT = 6;
        const int NOTIFY_SLEEP = 7;

        /// <summary>
        /// Both flags start true, so the form assumes a connected, unlocked console until a session
        /// switch event says otherwise.
        /// </summary>
        bool m_SessionConnected = true;
        bool m_SessionUnlocked = true;
        /// <summary>
        /// Last power state value seen, compared on each settings key change.
        /// </summary>
        uint m_PowerStateVaule = REGEDIT_VALUE_NONE;
        private RegistryMonitor m_RegMonPowerSchemes;
        private Icon m_MainIcon;
        private NotifyIcon m_MainNotifyIcon;
        private RegistryMonitor m_RegMonPowerState;
        private uint m_uiBIOSMESSAGE;
        /// <summary>
        /// Holds the enum default until RegMonPowerSchemes_RegChanged fills it.
        /// </summary>
        private SonyMachineIDEnum m_MachineID;
    }
}
