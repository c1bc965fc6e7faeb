using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Sony.Utilities.VPM.SPMgr;

namespace Sony.Utilities.Controlling.RegistryMonitor
{
    /// <summary>
    /// Raises RegChanged, on the thread that started it (the window's, which its handlers touch),
    /// each time a value or subkey of a key under HKEY_LOCAL_MACHINE changes, by whichever process.
    /// </summary>
    public class RegistryMonitor : IDisposable
    {
        [DllImport("advapi32.dll")]
        private static extern int RegOpenKeyEx(IntPtr hKey, string lpSubKey, uint ulOptions, int samDesired, out IntPtr phkResult);

        [DllImport("advapi32.dll")]
        private static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool bWatchSubtree, RegChangeNotifyFilter dwNotifyFilter, IntPtr hEvent, bool fAsynchronous);

        [DllImport("advapi32.dll")]
        private static extern int RegCloseKey(IntPtr hKey);

        private static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
        private const int KEY_NOTIFY = 0x0010;

        private string m_SubKey;
        private IntPtr m_Key = IntPtr.Zero;
        private Thread m_Thread;
        private SynchronizationContext m_Context;

        public event EventHandler RegChanged;

        /// <summary>
        /// The key is opened again by its name for the notifications.
        /// </summary>
        public RegistryMonitor(RegistryKey registryKey)
        {
            m_SubKey = registryKey.Name.Substring(registryKey.Name.IndexOf('\\') + 1);
        }

        public void Start()
        {
            if (m_Thread == null && 0 == RegOpenKeyEx(HKEY_LOCAL_MACHINE, m_SubKey, 0, KEY_NOTIFY, out m_Key))
            {
                m_Context = SynchronizationContext.Current ?? new SynchronizationContext();
                m_Thread = new Thread(new ParameterizedThreadStart(MonitorThread));
                m_Thread.IsBackground = true;
                m_Thread.Start(m_Key);
            }
        }

        /// <summary>
        /// Each synchronous notification returns on the next change; closing the key in Stop ends it
        /// with an error, and the thread with it.
        /// </summary>
        private void MonitorThread(object key)
        {
            while (0 == RegNotifyChangeKeyValue((IntPtr)key, false, RegChangeNotifyFilter.Key | RegChangeNotifyFilter.Value, IntPtr.Zero, false))
            {
                EventHandler handler = RegChanged;
                if (handler != null)
                {
                    m_Context.Post(delegate { handler(this, EventArgs.Empty); }, null);
                }
            }
        }

        public void Stop()
        {
            if (m_Thread != null)
            {
                RegCloseKey(m_Key);
                m_Thread = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
