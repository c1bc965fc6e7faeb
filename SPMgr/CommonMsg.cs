using System;
using System.Runtime.InteropServices;

namespace Sony.Utilities.VPM.CommonMsgDef
{
    /// <summary>
    /// Window messages between the programs.
    /// </summary>
    static class CommonMsg
    {
        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        private static extern bool NativePostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage")]
        private static extern uint NativeRegisterWindowMessage(string lpString);

        public static bool PostMessage(IntPtr hWnd, uint msg, uint wParam, uint lParam)
        {
            return NativePostMessage(hWnd, msg, (IntPtr)wParam, (IntPtr)lParam);
        }

        public static uint RegisterWindowMessage(string name)
        {
            return NativeRegisterWindowMessage(name);
        }
    }
}
