// Stand-in for the device driver library (Sony.Utilities.SSL), which cannot be had here. It keeps
// the simulated machine in one text file of key=value lines: $SPM_DRIVER_STATE, else
// SSLState.txt beside the programs. Without that file there is no driver. Every get call reads the
// file and every set call writes it, so a try can read and edit the machine's state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Sony.Utilities.SSL
{
    public enum SuPSDevTypeEnum
    {
        SuPSGeneric,
        SU_OPTICAL_DEVICE,
        SU_WLAN_DEVICE,
        SU_NETWORK_LAN_DEVICE,
        SU_ILINK_DEVICE,
        SU_MEMORYSTICK_DEVICE,
        SU_PCCARD_DEVICE,
        SU_MODEM_DEVICE,
    }

    /// <summary>
    /// A get call reads the key "device.call"; the set call writes the key of SU_PS_HW_STATUS_CHANGE_GET.
    /// </summary>
    public enum SuPSCallTypeEnum
    {
        SU_PS_HW_STATUS_GET,
        SU_PS_HW_STATUS_CHANGE_GET,
        SU_PS_HW_STATUS_CHANGE_SET,
        SU_PS_SUPPORT_GET,
        SuPBTNTypeGet,
    }

    public enum SuRegWndTypeEnum
    {
        SU_NET_CONFIG_CHANGE_NOTIFICATION = 1,
    }

    public enum SuPSButtonIDEnum
    {
        SuWlanButton = 1,
    }

    public enum SonyMachineIDEnum
    {
    }

    public enum SuInitializeEnum
    {
    }

    /// <summary>
    /// 0 when the last call succeeded, 1 when it failed.
    /// </summary>
    public enum SuErrorCodeEnum
    {
    }

    /// <summary>
    /// A video get call writes the value of the key named by the call (less _GET or _SET) into the
    /// buffer; a set call stores the buffer's value there.
    /// </summary>
    public enum SuCallVideoTypeEnum
    {
        SU_VIDEO_COLOR_DEPTH_GET,
        SU_VIDEO_COLOR_DEPTH_SET,
        SU_VIDEO_REFRESH_RATE_SET,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SuCDType
    {
        public uint dwFunction;
    }

    public class BravafenUtilsWrapper
    {
        private bool m_Initialized;
        private SuErrorCodeEnum m_LastError;
        private List<IntPtr> m_RegWnds = new List<IntPtr>();

        private static string StatePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("SPM_DRIVER_STATE");
                return string.IsNullOrEmpty(path)
                    ? Path.Combine(Path.GetDirectoryName(typeof(BravafenUtilsWrapper).Assembly.Location), "SSLState.txt")
                    : path;
            }
        }

        /// <summary>
        /// Reads a key of the state file into value; false (and the last error set) when the
        /// driver is not initialised or the key is missing.
        /// </summary>
        private bool Read(string key, ref uint value)
        {
            if (m_Initialized && File.Exists(StatePath))
            {
                foreach (string line in File.ReadAllLines(StatePath))
                {
                    string[] pair = line.Split('=');
                    if (pair.Length == 2 && pair[0].Trim() == key)
                    {
                        value = uint.Parse(pair[1].Trim());
                        m_LastError = 0;
                        return true;
                    }
                }
            }
            m_LastError = (SuErrorCodeEnum)1;
            return false;
        }

        private bool Write(string key, uint value)
        {
            uint old = 0;
            if (!Read(key, ref old))
            {
                return false;
            }
            string[] lines = File.ReadAllLines(StatePath);
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Split('=')[0].Trim() == key)
                {
                    lines[i] = key + "=" + value;
                }
            }
            File.WriteAllLines(StatePath, lines);
            return true;
        }

        public bool Initialize()
        {
            m_Initialized = File.Exists(StatePath);
            return m_Initialized;
        }

        public void Uninitialize()
        {
            m_Initialized = false;
        }

        public void SuDetach()
        {
            m_RegWnds.Clear();
        }

        public void SuInitialize(SuInitializeEnum dwInitType)
        {
            Initialize();
        }

        public SuErrorCodeEnum SuGetLastErrorCode()
        {
            return m_LastError;
        }

        public bool SuGetMachineID(ref SonyMachineIDEnum renMachineID)
        {
            uint id = 0;
            bool bRet = Read("MachineID", ref id);
            renMachineID = (SonyMachineIDEnum)id;
            return bRet;
        }

        public bool SuIsSupportedFunction(ref SuCDType rstSuCDType)
        {
            uint supported = 0;
            return Read("SuCDType." + rstSuCDType.dwFunction, ref supported) && supported == 1;
        }

        public bool SuCallDriver(ref SuCDType rstSuCDType, ref uint pdwParam)
        {
            return Read("SuCDType." + rstSuCDType.dwFunction, ref pdwParam);
        }

        /// <summary>
        /// A device whose "device.BUSY" is 1 is in use and refuses to be turned off.
        /// </summary>
        public bool SuCallPowerSaving(SuPSDevTypeEnum enDev, SuPSCallTypeEnum enCallType, ref uint rdwParam)
        {
            if (enCallType != SuPSCallTypeEnum.SU_PS_HW_STATUS_CHANGE_SET)
            {
                return Read(enDev + "." + enCallType, ref rdwParam);
            }
            uint busy = 0;
            if (rdwParam == 0 && Read(enDev + ".BUSY", ref busy) && busy == 1)
            {
                m_LastError = (SuErrorCodeEnum)1;
                return false;
            }
            return Write(enDev + "." + SuPSCallTypeEnum.SU_PS_HW_STATUS_CHANGE_GET, rdwParam);
        }

        public bool SuRegWnd(IntPtr hWnd, SuRegWndTypeEnum dwMsgTypeFlags)
        {
            if (m_Initialized)
            {
                m_RegWnds.Add(hWnd);
            }
            return m_Initialized;
        }

        public void SuUnRegWnd(IntPtr hWnd)
        {
            m_RegWnds.Remove(hWnd);
        }

        public bool SuCallVideo(SuCallVideoTypeEnum enCallType, IntPtr pBuffer, ref uint rdwBufferSize)
        {
            if (rdwBufferSize < sizeof(uint))
            {
                rdwBufferSize = sizeof(uint);
                return false;
            }
            string callName = enCallType.ToString();
            string key = callName.Substring(0, callName.LastIndexOf('_'));
            if (callName.EndsWith("_SET"))
            {
                return Write(key, (uint)Marshal.ReadInt32(pBuffer));
            }
            uint value = 0;
            bool bRet = Read(key, ref value);
            Marshal.WriteInt32(pBuffer, (int)value);
            return bRet;
        }

        public bool SuGetSNCXFunctionChn(uint dwFunction, ref uint rdwChn)
        {
            return Read("SNCX." + dwFunction, ref rdwChn);
        }

        /// <summary>
        /// SNCX events come from the network device, so they can be enabled where it is supported.
        /// </summary>
        public bool SuEnableSNCXEvents()
        {
            uint supported = 0;
            return Read(SuPSDevTypeEnum.SU_NETWORK_LAN_DEVICE + "." + SuPSCallTypeEnum.SU_PS_SUPPORT_GET, ref supported) && supported == 1;
        }
    }
}
