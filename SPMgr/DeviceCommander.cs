using System;
using System.Runtime.InteropServices;
using Sony.Utilities.SSL;
using Sony.Utilities.VPM.SPMCommon;
using Sony.Utilities.VPM.SPMgr;

namespace Sony.Utilities.VPM.SPMDrv
{
    class CommandEndArgs : EventArgs
    {
        public CommandResult LastCmdResult { get; set; }
    }

    /// <summary>
    /// Applies commands to their devices through the driver.
    /// </summary>
    class DeviceCommander
    {
        private const int FLAG_POWER_OFF = 2;
        private const int FLAG_POWER_ON = 3;

        private static DeviceCommander m_Instance = null;

        /// <summary>
        /// Raised after each ExecCommand with the command's result.
        /// </summary>
        public event EventHandler CommandEnd;

        public static DeviceCommander Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    m_Instance = new DeviceCommander();
                }
                return m_Instance;
            }
        }

        public static void ReleaseInstance()
        {
            m_Instance = null;
        }

        public void ExecCommand(CommandInfo command)
        {
            CommandEndArgs args = new CommandEndArgs();
            args.LastCmdResult = Apply(command);
            EventHandler handler = CommandEnd;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// Undoes what the command did: powers its device on again (or off), without CommandEnd.
        /// </summary>
        public static void Terminate(CommandInfo command, bool bPowerOn)
        {
            command.Flag = bPowerOn ? FLAG_POWER_ON : FLAG_POWER_OFF;
            Apply(command);
        }

        /// <summary>
        /// Flag 2 turns the device off and 3 on; any other flag applies the command's value. The
        /// optical drive ends in an OPT result (BUSY when it is in use and stays on), a colour depth
        /// that changes in a popup result (WARNING for 32 bits, INFORM for 16), every other command
        /// and every other failure in SRESULT_GENERAL, which leaves the tray icon alone.
        /// </summary>
        private static CommandResult Apply(CommandInfo command)
        {
            BravafenUtilsSingleton pWrapper = BravafenUtilsSingleton.Instance;
            if (null == pWrapper)
            {
                return CommandResult.SRESULT_GENERAL;
            }
            uint value = command.Flag == FLAG_POWER_OFF ? 0 : command.Flag == FLAG_POWER_ON ? 1 : command.Value;
            if (Enum.IsDefined(typeof(SuCallVideoTypeEnum), command.Device))
            {
                return ApplyVideo(pWrapper, (SuCallVideoTypeEnum)Enum.Parse(typeof(SuCallVideoTypeEnum), command.Device), value);
            }
            SuPSDevTypeEnum device = (SuPSDevTypeEnum)Enum.Parse(typeof(SuPSDevTypeEnum), command.Device);
            bool bRet = pWrapper.SuCallPowerSaving(device, SuPSCallTypeEnum.SU_PS_HW_STATUS_CHANGE_SET, ref value);
            if (device != SuPSDevTypeEnum.SU_OPTICAL_DEVICE)
            {
                return CommandResult.SRESULT_GENERAL;
            }
            if (!bRet)
            {
                return CommandResult.SRESULT_OPT_BUSY;
            }
            return value == 1 ? CommandResult.SRESULT_OPT_ON : CommandResult.SRESULT_OPT_OFF;
        }

        private static CommandResult ApplyVideo(BravafenUtilsSingleton pWrapper, SuCallVideoTypeEnum callType, uint value)
        {
            uint size = sizeof(uint);
            IntPtr buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                bool bColorDepth = callType == SuCallVideoTypeEnum.SU_VIDEO_COLOR_DEPTH_SET;
                // Only a colour depth that changes is announced.
                if (bColorDepth)
                {
                    if (!pWrapper.SuCallVideo(SuCallVideoTypeEnum.SU_VIDEO_COLOR_DEPTH_GET, buffer, ref size) ||
                        (uint)Marshal.ReadInt32(buffer) == value)
                    {
                        return CommandResult.SRESULT_GENERAL;
                    }
                }
                Marshal.WriteInt32(buffer, (int)value);
                if (!pWrapper.SuCallVideo(callType, buffer, ref size) || !bColorDepth)
                {
                    return CommandResult.SRESULT_GENERAL;
                }
                return value == 32 ? CommandResult.SRESULT_POPUP_WARNING : CommandResult.SRESULT_POPUP_INFORM;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
