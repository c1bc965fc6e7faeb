/*
 * Lets one running instance per key announce its presence and receive shutdown requests from other
 * processes, using named kernel objects. Presence is shown by two named mutexes: one in the
 * session namespace and one in the Global namespace. Shutdown requests travel through two matching
 * named manual-reset events. The constructor opens or creates the events from the key.
 * EnableAcitveApp(true) opens the mutexes, waits on them without blocking, and starts a watcher
 * thread that blocks on both events plus a private exit event; when a shutdown event fires, the
 * watcher ends itself and calls the registered IObserveEvent. EnableAcitveApp(false) or Dispose
 * stops the watcher and closes the mutexes, and the objects are created with a DACL built from an
 * SDDL string.
 */
using System;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Sony.Utilities.VPM.SPMgr
{
    /// <summary>
    /// Dispose ends the watcher and closes every handle; the finalizer runs the same teardown
    /// through Dispose(false).
    /// </summary>
    class ObserveApp : IDisposable
    {
        #region dll import

        //ref http://msdn.microsoft.com/en-us/library/aa363858(VS.85).aspx
        //ref http://msdn.microsoft.com/en-us/library/ms682411(VS.85).aspx
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SECURITY_ATTRIBUTES
        {
            /// <summary>
            /// Must hold the marshalled size of this struct; CreateSecDesc fills it from
            /// Marshal.SizeOf.
            /// </summary>
            public int nLength;
            /// <summary>
            /// Points to a SECURITY_DESCRIPTOR block in unmanaged memory; the finally blocks of
            /// InternalCreateMutex and InternalCreateEvent read this field back to free that block.
            /// </summary>
            public IntPtr lpSecurityDescriptor;
            /// <summary>
            /// Nonzero makes handles created with these attributes inheritable by child processes
            /// started with handle inheritance.
            /// </summary>
            public int bInheritHandle;
        }

        //ref http://msdn.microsoft.com/en-us/library/aa379560(VS.85).aspx
        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_DESCRIPTOR
        {
            /// <summary>
            /// Mirrors the absolute-format descriptor that InitializeSecurityDescriptor fills; only
            /// dacl is set afterwards, by SetSecurityDescriptorDacl, and owner, group and sacl stay
            /// zero.
            /// </summary>
            public byte revision;
            public byte size;
            public short control;
            public IntPtr owner;
            public IntPtr group;
            public IntPtr sacl;
            public IntPtr dacl;
        }

        //ref http://msdn.microsoft.com/en-us/library/aa379607(VS.85).aspx
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern SafeWaitHandle CreateMutex(IntPtr lpMutexAttributes, bool bInitialOwner, string lpName);

        //ref http://msdn.microsoft.com/en-us/library/ms684315(VS.85).aspx
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern SafeWaitHandle OpenMutex(uint dwDesiredAccess, bool bInheritHandle, string lpName);

        //ref http://msdn.microsoft.com/en-us/library/ms682396(VS.85).aspx
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern SafeWaitHandle CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        //ref http://msdn.microsoft.com/en-us/library/ms684309(VS.85).aspx
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern SafeWaitHandle OpenEvent(uint dwDesiredAccess, bool bInheritHandle, string lpName);

        // ref http://msdn.microsoft.com/en-us/library/aa379577(VS.85).aspx
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool SetSecurityDescriptorDacl(ref SECURITY_DESCRIPTOR securityDescriptor, bool daclPresent, IntPtr dacl, bool daclDefaulted);

        // ref http://msdn.microsoft.com/en-us/library/aa379583(VS.85).aspx
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool InitializeSecurityDescriptor(out SECURITY_DESCRIPTOR securityDescriptor, uint dwRevision);

        //ref http://msdn.microsoft.com/en-us/library/ms686670(VS.85).aspx
        [Flags]
        public enum SyncObjectAccess : uint
        {
            /// <summary>
            /// The standard rights DELETE through SYNCHRONIZE add up to 0x001F0000, and each
            /// *_ALL_ACCESS value is that plus the object-specific bits, e.g. MUTEX_ALL_ACCESS
            /// 0x001F0001 = 0x001F0000 | MUTEX_MODIFY_STATE.
            /// </summary>
            DELETE = 0x00010000,
            READ_CONTROL = 0x00020000,
            WRITE_DAC = 0x00040000,
            WRITE_OWNER = 0x00080000,
            SYNCHRONIZE = 0x00100000,

            EVENT_ALL_ACCESS = 0x001F0003,
            EVENT_MODIFY_STATE = 0x0002,

            MUTEX_ALL_ACCESS = 0x001F0001,
            MUTEX_MODIFY_STATE = 0x0001,

            SEMAPHORE_ALL_ACCESS = 0x001F0003,
            SEMAPHORE_MODIFY_STATE = 0x0002,

            TIMER_ALL_ACCESS = 0x001F0003,
            TIMER_MODIFY_STATE = 0x0002,
            TIMER_QUERY_STATE = 0x0001
        }

        #endregion dll import

        #region private define
        /// <summary>
        /// Win32 code that GetLastWin32Error returns after CreateMutex or CreateEvent opened an
        /// object whose name already existed.
        /// </summary>
        public const int ERROR_ALREADY_EXISTS = 183;
        public const uint SYNCHRONIZE = 0x00100000;

        /// <summary>
        /// GetName substitutes the key for {0}; for key "App" this gives "App-MutexUser" in the
        /// session namespace and "Global\App-MutexAll" in the namespace shared by all sessions.
        /// </summary>
        private const string OBSRV_APP_KEY_MUTEX_USER = "{0}-MutexUser";
        private const string OBSRV_APP_KEY_MUTEX_ALL = "Global\\{0}-MutexAll";
        /// <summary>
        /// Both shutdown events are opened by every process using the same key, so a Set in one
        /// process wakes the watchers in all of them.
        /// </summary>
        private const string OBSRV_APP_KEY_EVENT_SHUTDOWN_USER = "{0}-Shutdown-User";
        private const string OBSRV_APP_KEY_EVENT_SHUTDOWN_ALL = "Global\\{0}-Shutdown-All";

        /// <summary>
        /// Seconds, turned into the TimeSpan that ThreadObservationTerminate passes to Join.
        /// </summary>
        private const int OBSRV_APP_TIME_OUT_THREAD_EXIT = 2;
        // SYSTEM and the administrators have all access; the interactive users and the owner may
        // wait and signal, but not change the object's security.
        private const string OBSRV_APP_SDDL = "D:(A;;GA;;;SY)(A;;GA;;;BA)(A;;0x00100003;;;IU)(A;;0x00100003;;;OW)";
        #endregion private define
        #region private variable
        /// <summary>
        /// Set at the end of Dispose(bool) so a second Dispose or the finalizer does nothing.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Stays open from EnableAcitveApp(true) until EnableAcitveApp(false); while any process
        /// keeps such a handle, IsExistAppOnSameSession elsewhere finds the name.
        /// </summary>
        private Mutex m_MutexUser;
        private Mutex m_MutexAll;
        private EventWaitHandle m_EventShutdownUser;
        private EventWaitHandle m_EventShutdownAll;
        /// <summary>
        /// Unnamed and private to this instance, recreated by each ThreadObservationCreate; setting
        /// it only wakes the local watcher.
        /// </summary>
        private EventWaitHandle m_EventExitThread;
        /// <summary>
        /// Null when no watcher is running or after ThreadObservationTerminate has cleared it.
        /// </summary>
        private Thread m_ThreadObservation;
        #endregion private variable

        #region ctor dtor
        /// <summary>
        /// Only the shutdown events are opened here; the mutexes wait for EnableAcitveApp(true), so
        /// an instance that only queries or signals never holds them.
        /// </summary>
        public ObserveApp(string appKey)
        {
            // Must be assigned before GetName, which formats the names from it.
            m_AppKey = appKey;

            string name = GetName(OBSRV_APP_KEY_EVENT_SHUTDOWN_USER);
            // If ObtainAccessableEvent returns null, the field stays null and the matching
            // ShutdownOn method returns false.
            if (!name.Equals(string.Empty))
            {
                m_EventShutdownUser = ObtainAccessableEvent(true, false, name);
            }
            name = GetName(OBSRV_APP_KEY_EVENT_SHUTDOWN_ALL);
            if (!name.Equals(string.Empty))
            {
                m_EventShutdownAll = ObtainAccessableEvent(true, false, name);
            }
        }
        /// <summary>
        /// Returns an empty string when formatting throws; callers treat an empty name as a reason
        /// to skip opening the object.
        /// </summary>
        protected string GetName(string format)
        {
            string retStr = string.Empty;
            try
            {
                retStr = string.Format(format, m_AppKey);
            }
            catch (FormatException)
            {
                retStr = string.Empty;
            }
            catch (Exception)
            {
                retStr = string.Empty;
            }
            return retStr;
        }

        #endregion ctor dtor

        #region observation
        /// <summary>
        /// Tears down any earlier watcher first, so each instance has at most one. Returns false
        /// only when Thread.Start throws ThreadStateException; other exceptions propagate to the
        /// caller.
        /// </summary>
        protected bool ThreadObservationCreate()
        {
            bool bRet = false;
            try
            {
                ThreadObservationTerminate();
                // The shutdown events are manual-reset: one set before this watch began is not
                // seen by it.
                if (m_EventShutdownUser != null)
                {
                    // The event is a named object shared with other processes, so this Reset also
                    // clears a request that they have not yet seen.
                    m_EventShutdownUser.Reset();
                }
                if (m_EventShutdownAll != null)
                {
                    m_EventShutdownAll.Reset();
                }

                // Manual-reset, so a Set that comes before the watcher reaches WaitAny is still
                // seen by it.
                m_EventExitThread = new EventWaitHandle(false, EventResetMode.ManualReset);
                m_ThreadObservation = new Thread(new ParameterizedThreadStart(ThreadObservationFunc));
                // The instance is passed as the thread parameter because the entry point is
                // static.
                m_ThreadObservation.Start(this);

                bRet = true;

            }
            catch (ThreadStateException)
            {
                bRet = false;
            }
            return bRet;
        }
        /// <summary>
        /// Casts the parameter back; anything other than an ObserveApp makes the thread end at
        /// once.
        /// </summary>
        static protected void ThreadObservationFunc(object threadParameter)
        {
            ObserveApp observeApp = threadParameter as ObserveApp;
            if (observeApp != null)
            {
                observeApp.ThreadObservationFuncSub();
            }
        }
        /// <summary>
        /// WaitAny with timeout -1 blocks until one handle is signaled and returns its index in the
        /// array. If either shutdown event is null, WaitAny throws ArgumentNullException, the empty
        /// catch swallows it, and the thread ends without watching.
        /// </summary>
        protected void ThreadObservationFuncSub()
        {
            try
            {
                WaitHandle[] waitArray;
                int waitNum;
                // The array order fixes the switch: 0 is the session shutdown, 1 the all-session
                // shutdown and 2 the local exit.
                waitArray = new WaitHandle[] { m_EventShutdownUser, m_EventShutdownAll, m_EventExitThread };
                waitNum = WaitHandle.WaitAny(waitArray, -1, false);
                switch (waitNum)
                {
                    case 0:
                        // Runs on the watcher itself: Terminate sets the exit event, skips the
                        // Join because the current thread is the watcher, clears the thread field
                        // and closes the exit event. The callback then runs, so it may start a new
                        // watch.
                        ThreadObservationTerminate();
                        if (m_iObserveEvent != null)
                        {
                            m_iObserveEvent.OnObserveAppShutdownUser();
                        }
                        break;
                    case 1:
                        ThreadObservationTerminate();
                        if (m_iObserveEvent != null)
                        {
                            m_iObserveEvent.OnObserveAppShutdownAll();
                        }
                        break;
                    case 2:
                        // Whoever set the exit event releases the rest itself.
                        break;
                    default:
                        break;
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Only signals the exit event; it neither joins nor clears the thread field. It returns
        /// true when the exit event exists and false when there is none.
        /// </summary>
        protected bool ThreadObservationStop()
        {
            bool bRes = false;
            try
            {
                if (m_EventExitThread != null)
                {
                    bRes = m_EventExitThread.Set();
                    bRes = true;
                }
            }
            catch
            {
                bRes = false;
            }
            return bRes;
        }
        /// <summary>
        /// Returns false when the watcher does not end within the timeout or a step throws. The
        /// exit event is closed after the thread has been dealt with, so a later
        /// ThreadObservationCreate makes a fresh one.
        /// </summary>
        protected bool ThreadObservationTerminate()
        {
            bool bRes = true;
            try
            {
                if (m_ThreadObservation != null)
                {
                    m_EventExitThread.Set();
                    // The watcher itself, ending through here, does not wait for its own end.
                    if (m_ThreadObservation != Thread.CurrentThread && !m_ThreadObservation.Join(new TimeSpan(0, 0, OBSRV_APP_TIME_OUT_THREAD_EXIT)))
                    {
                        bRes = false;
                        m_ThreadObservation.Abort();
                    }
                    m_ThreadObservation = null;
                }
                if (m_EventExitThread != null)
                {
                    m_EventExitThread.Close();
                    m_EventExitThread = null;
                }
            }
            catch
            {
                bRes = false;
            }
            return bRes;
        }
        #endregion observation

        #region Mutex Event
        /// <summary>
        /// The managed Mutex is built and closed only to get a WaitHandle object whose
        /// SafeWaitHandle is then replaced by the native handle from InternalCreateMutex. That lets
        /// an object created with a custom descriptor be used through the managed wait API. Returns
        /// null when the handle is invalid or a step throws.
        /// </summary>
        protected Mutex ObtainAccessableMutex(Boolean initialOwner, string name)
        {
            Mutex mutex;

            mutex = new Mutex(false);
            mutex.Close();

            try
            {
                Boolean createdNew;

                SafeWaitHandle handle = InternalCreateMutex(initialOwner, name, out createdNew);

                if (!handle.IsInvalid)
                {
                    mutex.SafeWaitHandle = handle;
                }
                else
                {
                    mutex = null;
                }
            }
            catch
            {
                mutex = null;
            }
            return mutex;
        }
        /// <summary>
        /// Same pattern as ObtainAccessableMutex. If the name already exists, the existing object
        /// is opened, and its reset mode and state are those its creator gave it, not these
        /// arguments.
        /// </summary>
        protected EventWaitHandle ObtainAccessableEvent(bool manualReset, bool initialState, string name)
        {
            EventWaitHandle eventWait = new EventWaitHandle(initialState, EventResetMode.ManualReset);

            eventWait.Close();
            try
            {
                Boolean createdNew;

                SafeWaitHandle handle = InternalCreateEvent(manualReset, initialState, name, out createdNew);

                if (!handle.IsInvalid)
                {
                    eventWait.SafeWaitHandle = handle;
                }
                else
                {
                    eventWait = null;
                }
            }
            catch
            {
                eventWait = null;
            }
            return eventWait;
        }

        /// <summary>
        /// First tries to open an existing mutex with full access. Only when that fails does it
        /// build the security attributes and call CreateMutex. If that also fails, it retries the
        /// open asking only for modify and synchronize rights, which a DACL granting less than full
        /// access can still allow.
        /// </summary>
        private SafeWaitHandle InternalCreateMutex(bool initialOwner, string name, out Boolean createdNew)
        {
            SafeWaitHandle handle = null;
            IntPtr secAttrHandle = IntPtr.Zero;
            try
            {
                int err = 0;

                handle = OpenMutex((uint)SyncObjectAccess.MUTEX_ALL_ACCESS, false, name);

                createdNew = false;

                if (handle.IsInvalid)
                {
                    secAttrHandle = CreateSecDesc();
                    if (secAttrHandle == IntPtr.Zero)
                    {
                        throw new ApplicationException("Unable to create or open mutex.");
                    }
                    handle = CreateMutex(secAttrHandle, initialOwner, name);

                    err = Marshal.GetLastWin32Error();
                    createdNew = !(err == ERROR_ALREADY_EXISTS);

                    if (handle.IsInvalid)
                    {
                        handle = OpenMutex((uint)(SyncObjectAccess.MUTEX_MODIFY_STATE | SyncObjectAccess.SYNCHRONIZE), false, name);

                        createdNew = false;

                        if (handle.IsInvalid)
                        {
                            err = Marshal.GetLastWin32Error();
                            throw new ApplicationException(String.Format("Unable to create or open mutex. Win32 error num: '{0}'", err));
                        }
                    }
                }
            }
            catch
            {
                // Marks the handle invalid so ObtainAccessableMutex returns null.
                handle.SetHandleAsInvalid();
            }
            finally
            {

                // Frees both blocks that CreateSecDesc allocated: first the descriptor block
                // (which also holds the DACL), then the attributes block. The kernel builds the
                // object's security from the attributes during the create call, so they are not
                // needed afterwards.
                if (secAttrHandle != IntPtr.Zero)
                {

                    IntPtr pSecDesc = Marshal.ReadIntPtr(secAttrHandle,
                        (int)Marshal.OffsetOf(typeof(SECURITY_ATTRIBUTES), "lpSecurityDescriptor"));

                    if (pSecDesc != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(pSecDesc);
                    }

                    Marshal.FreeHGlobal(secAttrHandle);
                }

                createdNew = false;
            }

            return handle;
        }

        /// <summary>
        /// Same sequence as InternalCreateMutex, except that the first open already asks only for
        /// modify and synchronize rights instead of full access.
        /// </summary>
        private SafeWaitHandle InternalCreateEvent(bool manualReset, bool initialState, string name, out Boolean createdNew)
        {
            SafeWaitHandle handle = null;
            IntPtr secAttrHandle = IntPtr.Zero;
            try
            {
                int err = 0;

                handle = OpenEvent((uint)(SyncObjectAccess.EVENT_MODIFY_STATE | SyncObjectAccess.SYNCHRONIZE), false, name);

                createdNew = false;

                if (handle.IsInvalid)
                {
                    secAttrHandle = CreateSecDesc();
                    if (secAttrHandle == IntPtr.Zero)
                    {
                        throw new ApplicationException("Unable to create or open mutex.");
                    }
                    handle = CreateEvent(secAttrHandle, manualReset, initialState, name);

                    err = Marshal.GetLastWin32Error();
                    createdNew = !(err == ERROR_ALREADY_EXISTS);

                    if (handle.IsInvalid)
                    {
                        handle = OpenEvent((uint)(SyncObjectAccess.EVENT_MODIFY_STATE | SyncObjectAccess.SYNCHRONIZE), false, name);

                        createdNew = false;

                        if (handle.IsInvalid)
                        {
                            err = Marshal.GetLastWin32Error();
                            throw new ApplicationException(String.Format("Unable to create or open mutex. Win32 error num: '{0}'", err));
                        }
                    }
                }
            }
            catch
            {
                // Marks the handle invalid so ObtainAccessableEvent returns null.
                handle.SetHandleAsInvalid();
            }
            finally
            {
                // Frees the descriptor-plus-DACL block, found through lpSecurityDescriptor, and
                // then the attributes block.
                if (secAttrHandle != IntPtr.Zero)
                {
                    IntPtr pSecDesc = Marshal.ReadIntPtr(secAttrHandle,
                        (int)Marshal.OffsetOf(typeof(SECURITY_ATTRIBUTES), "lpSecurityDescriptor"));
                    if (pSecDesc != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(pSecDesc);
                    }

                    Marshal.FreeHGlobal(secAttrHandle);
                    secAttrHandle = IntPtr.Zero;
                }

                createdNew = false;
            }

            return handle;
        }

        //ref http://msdn.microsoft.com/en-us/library/ms724940.aspx
        private IntPtr CreateSecDesc()
        {

            // Builds SECURITY_ATTRIBUTES in unmanaged memory. The descriptor is initialized with
            // revision 1 in a managed struct, and the SDDL DACL is converted to its binary form.
            // One block holds the descriptor followed by that DACL, and a second block holds the
            // attributes pointing at the descriptor. Returns the attributes pointer, or
            // IntPtr.Zero on failure, which both callers turn into an exception.
            IntPtr hsa = IntPtr.Zero;
            IntPtr psd = IntPtr.Zero;
            try
            {

                bool bRes;
                int err = 0;
                SECURITY_DESCRIPTOR sd;

                //ref http://msdn.microsoft.com/en-us/library/aa378853(VS.85).aspx
                //Representing Security Descriptors as Text
                bRes = InitializeSecurityDescriptor(out sd, 1);
                if (!bRes)
                {
                    err = Marshal.GetLastWin32Error();

                    throw new ApplicationException(String.Format("Failed to initialize security descriptor. Win32 error num: '{0}'", err));
                }

                //ref http://msdn.microsoft.com/en-us/library/aa379577(VS.85).aspx
                //The DACL follows the descriptor in one block, freed with it.
                RawAcl dacl = new RawSecurityDescriptor(OBSRV_APP_SDDL).DiscretionaryAcl;
                byte[] daclBytes = new byte[dacl.BinaryLength];
                dacl.GetBinaryForm(daclBytes, 0);
                // The DACL starts right after the descriptor. On a 64-bit process
                // Marshal.SizeOf(sd) is 4 bytes of header padded to 8 plus four 8-byte pointers,
                // so 40; on 32-bit it is 4 + 16 = 20.
                psd = Marshal.AllocHGlobal(Marshal.SizeOf(sd) + daclBytes.Length);
                IntPtr pDacl = new IntPtr(psd.ToInt64() + Marshal.SizeOf(sd));
                Marshal.Copy(daclBytes, 0, pDacl, daclBytes.Length);
                // This stores pDacl into the managed sd only; the descriptor reaches the unmanaged
                // block later through StructureToPtr, so that copy must come after this call or
                // the block would lack the DACL.
                bRes = SetSecurityDescriptorDacl(ref sd, true, pDacl, false);
                if (!bRes)
                {
                    err = Marshal.GetLastWin32Error();

                    throw new ApplicationException(String.Format("Failed to set security descriptor DACL. Win32 error num: '{0}'", err));
                }

                SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES();

                sa.nLength = Marshal.SizeOf(sa);

                sa.bInheritHandle = 1;


                // fDeleteOld is false because the block is freshly allocated and holds no earlier
                // structure to release.
                Marshal.StructureToPtr(sd, psd, false);

                sa.lpSecurityDescriptor = psd;

                hsa = Marshal.AllocHGlobal(Marshal.SizeOf(sa));

                Marshal.StructureToPtr(sa, hsa, false);


            }
            catch
            {
                // Frees whatever was allocated before the failure and returns IntPtr.Zero.
                if (psd != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(psd);
                    psd = IntPtr.Zero;
                }

                if (hsa != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(hsa);
                    hsa = IntPtr.Zero;
                }
            }
            return hsa;
        }
        /// <summary>
        /// Returns false only when no mutex with the session name exists
        /// (WaitHandleCannotBeOpenedException). A denied open or any other exception leaves true,
        /// so a name that exists but cannot be opened still counts as present. Opening does not
        /// take ownership, and the handle is closed at once.
        /// </summary>
        public bool IsExistAppOnSameSession()
        {
            bool bRet = true;
            try
            {
                string mutexName;
                Mutex mutex;
                mutexName = GetName(OBSRV_APP_KEY_MUTEX_USER);

                mutex = Mutex.OpenExisting(mutexName, MutexRights.Modify | MutexRights.Synchronize);
                if (mutex != null)
                {
                    mutex.Close();
                    bRet = true;
                }
                else
                {
                    bRet = false;
                }
            }
            catch (System.Threading.WaitHandleCannotBeOpenedException)
            {
                bRet = false;
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception)
            {
            }
            return bRet;
        }
        /// <summary>
        /// Same test against the Global name, so it also sees instances in other sessions.
        /// </summary>
        public bool IsExistAppOnAllSession()
        {
            bool bRet = true;
            try
            {
                string mutexName;
                Mutex mutex;
                mutexName = GetName(OBSRV_APP_KEY_MUTEX_ALL);

                mutex = Mutex.OpenExisting(mutexName, MutexRights.Modify | MutexRights.Synchronize);
                if (mutex != null)
                {
                    mutex.Close();
                    bRet = true;
                }
                else
                {
                    bRet = false;
                }
            }
            catch (System.Threading.WaitHandleCannotBeOpenedException)
            {
                bRet = false;
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception)
            {
            }
            return bRet;
        }
        /// <summary>
        /// With true, it opens each mutex once and keeps it for later calls, then tries to acquire
        /// it with a zero timeout so the call never blocks. The result reflects whether each wait
        /// call completed without throwing, not the WaitAny index. The watcher is started even when
        /// neither mutex could be obtained. With false, it stops the watcher and closes both
        /// mutexes.
        /// </summary>
        public bool EnableAcitveApp(bool enable)
        {
            bool bRet = false;
            if (enable)
            {
                string name;

                if (m_MutexUser == null)
                {
                    name = GetName(OBSRV_APP_KEY_MUTEX_USER);
                    if (!name.Equals(string.Empty))
                    {
                        m_MutexUser = ObtainAccessableMutex(false, name);
                    }
                }
                if (m_MutexUser != null)
                {
                    try
                    {
                        // Ownership, if granted, belongs to the calling thread. When a previous
                        // owner ended without releasing, WaitAny grants ownership but throws
                        // AbandonedMutexException, which this catch reports as false.
                        WaitHandle.WaitAny(new WaitHandle[] { m_MutexUser }, 0, false);
                        bRet = true;
                    }
                    catch
                    {
                        bRet = false;
                    }
                }
                if (m_MutexAll == null)
                {
                    name = GetName(OBSRV_APP_KEY_MUTEX_ALL);
                    if (!name.Equals(string.Empty))
                    {
                        m_MutexAll = ObtainAccessableMutex(false, name);
                    }
                }
                if (m_MutexAll != null)
                {
                    try
                    {
                        WaitHandle.WaitAny(new WaitHandle[] { m_MutexAll }, 0, false);
                        bRet = true;
                    }
                    catch
                    {
                        bRet = false;
                    }
                }
                ThreadObservationCreate();
            }
            else
            {
                ThreadObservationStop();
                // Gives the watcher 200 ms to leave WaitAny; the thread is not joined here, and
                // its field stays set until the next ThreadObservationCreate.
                System.Threading.Thread.Sleep(200);

                bRet = true;
                try
                {
                    if (m_MutexUser != null)
                    {
                        // Once every process has closed its handle to this name, the name
                        // disappears and IsExistAppOnSameSession returns false everywhere.
                        m_MutexUser.Close();
                        m_MutexUser = null;
                    }
                    if (m_MutexAll != null)
                    {
                        m_MutexAll.Close();
                        m_MutexAll = null;
                    }
                }
                catch
                {
                    bRet = false;
                }
            }
            return bRet;
        }

        /// <summary>
        /// Sets the shared event, waking every watcher in this session on the same key, including
        /// this instance's own if it runs. The event stays set until some ThreadObservationCreate
        /// resets it.
        /// </summary>
        public bool ShutdownOnSameSession()
        {
            bool bRet = false;
            if (m_EventShutdownUser != null)
            {
                bRet = m_EventShutdownUser.Set();
            }
            return bRet;
        }
        /// <summary>
        /// Same as ShutdownOnSameSession, on the Global event seen by watchers in every session.
        /// </summary>
        public bool ShutdownOnAllSession()
        {
            bool bRet = false;
            if (m_EventShutdownAll != null)
            {
                bRet = m_EventShutdownAll.Set();
            }
            return bRet;
        }
        #endregion Mutex Event

        #region other
        private string m_AppKey = string.Empty;
        public void SetNotifyWindowHandle(IntPtr nofityWnd)
        {
            m_NotifyWnd = nofityWnd;
        }
        private IntPtr m_NotifyWnd = IntPtr.Zero;
        /// <summary>
        /// The callback is invoked on the watcher thread, not the caller's. The watcher reads the
        /// field only after waking, and a null callback means a shutdown ends the watch with no
        /// notification.
        /// </summary>
        public void SetCallbackHandle(IObserveEvent observeEvnet)
        {
            m_iObserveEvent = observeEvnet;
        }
        private IObserveEvent m_iObserveEvent;
        #endregion other

        #region Dispose
        ~ObserveApp()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Stops the watcher, releases the mutexes (including the 200 ms pause in EnableAcitveApp),
        /// then closes the exit and shutdown events. The disposing flag is not consulted, so the
        /// finalizer path does the same work.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                ThreadObservationStop();
                EnableAcitveApp(false);
                if (m_EventExitThread != null)
                {
                    m_EventExitThread.Close();
                    m_EventExitThread = null;
                }
                if (m_EventShutdownUser != null)
                {
                    m_EventShutdownUser.Close();
                    m_EventShutdownUser = null;
                }
                if (m_EventShutdownAll != null)
                {
                    m_EventShutdownAll.Close();
                    m_EventShutdownAll = null;
                }
                this.disposed = true;
            }
        }
        #endregion Dispose
    }
}
