/*
 * Entry point of the power management process, where the first command-line argument chooses
 * between starting the resident window and two one-shot actions. Only "/Start" leads to a message
 * loop on MainForm, and only after it passes the battery-driver, startup-mutex, config-folder and
 * same-session checks. "/HaltAll" and "/ClearFlag" do their work inside InitialInstance and then
 * return false, so Main exits. Program registers itself with an ObserveApp as the IObserveEvent
 * receiver, and both callbacks post a message to the main window handle, which must be set before
 * EnableActiveApp(true) starts the watch. After the loop ends, ExitInstance stops the watch and
 * disposes the ObserveApp.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using Sony.Utilities.VPM.CommonMsgDef;
using Sony.Utilities.VPM.SPMCommon;
using Sony.Utilities.VPM.SPMDam;
using Sony.Utilities.VPM.SPMDrv;

namespace Sony.Utilities.VPM.SPMgr
{
    /// <summary>
    /// Callbacks that Program receives after InitialInstance hands itself to
    /// ObserveApp.SetCallbackHandle.
    /// </summary>
    interface IObserveEvent
    {
        void OnObserveAppShutdownAll();
        void OnObserveAppShutdownUser();
    }

    class Program : IObserveEvent
    {
        private const string APP_NAME       = "VAIO Power Management";
        private const string SPMGR_STARTUP_MUTEX_NAME   = "SPMgrStartUpMutex";

        /// <summary>
        /// Built with the application name and used both for the same-session duplicate test and
        /// for the shutdown watch.
        /// </summary>
        private ObserveApp  m_ObserveApp    = new ObserveApp(APP_NAME);
        private IntPtr      m_MainWndHandle = IntPtr.Zero;
        /// <summary>
        /// The named startup mutex is kept in a field so the reference lives as long as the Program
        /// object.
        /// </summary>
        private Mutex       m_StartupMutex  = null;
        /// <summary>
        /// Windows Forms needs the main thread in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // With no arguments nothing runs; only args[0] is examined.
            if (args.Length < 1) { return; }

            Program prog = new Program();
            // 多重起動のチェック
            if (prog.InitialInstance(args[0]))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                MainForm MainWnd = new MainForm();
                // Reading Handle forces the window handle to be created before Application.Run
                // shows the form.
                prog.MainWndHandle = MainWnd.Handle;
                // The watch starts once the shutdown callbacks have a window to post to.
                prog.EnableActiveApp(true);
                Application.Run(MainWnd);

                // アプリケーション終了処理
                prog.ExitInstance();
            }
        }

        public IntPtr MainWndHandle
        {
            get { return m_MainWndHandle;  }
            set { m_MainWndHandle = value; }
        }

        /// <summary>
        /// 指定されたWindow オブジェクトの実行状態を監視対象にする
        /// </summary>
        /// <param name="enable">true:設定 false:解除</param>
        /// <returns>失敗:false</returns>
        public bool EnableActiveApp(bool enable)
        {
            return m_ObserveApp.EnableAcitveApp(enable);
        }


        #region Local Basis

        /// <summary>
        /// アプリケーションの起動処理
        /// </summary>
        /// <param name="arg0">起動引数(主に多章起動を防ぐために必要なパラメータ)</param>
        /// <returns>初期化の成否</returns>
        private bool InitialInstance(string arg0)
        {
            bool    bResult     = true;



            // Activate
            if (string.Compare(arg0, "/Start", true) == 0)
            {
                // バッテリードライバが存在しない場合は終了する
                if( !DeviceManager.HasBatteryDriver() )
                {
                    bResult = false;
                }
                else
                {
                    
                    // 多重起動チェック
                    bool    bFirst      = true;
                    bool    bCreated    = false;
                    // Initial ownership is requested. bCreated is false when a mutex with this
                    // name already exists, in which case this process does not own it and refuses
                    // to start.
                    m_StartupMutex = new Mutex(bFirst, SPMGR_STARTUP_MUTEX_NAME, out bCreated);

                    if (!bCreated)
                    {
                        bResult = false;
                    }
                    else if (!Directory.Exists(CommonPath.SPMCfgFolder))
                    {
                        // The config folder must already exist; /ClearFlag deletes it, so a start
                        // right after clearing stops here.
                        bResult = false;
                    }
                    else if (m_ObserveApp.IsExistAppOnSameSession())
                    {
                        // Another running copy in the same session also blocks the start.
                        bResult = false;
                    }
                    else
                    {
                        // 多重起動防止イベント登録
                        m_ObserveApp.SetCallbackHandle(this);
                    }
                }

            }
            else if (string.Compare(arg0, "/HaltAll", true) == 0)
            {
                // アプリケーション起動無効化
                bResult = false;
                // Asks ObserveApp to shut the application down across sessions; this process never
                // opens a window itself.
                m_ObserveApp.ShutdownOnAllSession();
            }
            else if (string.Compare(arg0, "/ClearFlag", true) == 0)
            {
                // アプリケーション起動無効化
                bResult = false;

                // 起動フラグクリア(ブートレット起動)
                using (DataManager DataAccess = new DataManager()) {
                    Guid powerGuid = Guid.Empty;

                    // PowerGetActiveScheme returns 0 on success and fills powerGuid. On any other
                    // result the command list is skipped and only the folder deletion below runs.
                    if (0 == PowerAPIs.PowerGetActiveScheme(IntPtr.Zero, ref powerGuid)) {
                        List<CommandInfo>   ElementList = new List<CommandInfo>();
                        DataAccess.GetCommandInfo(ref powerGuid, ElementList);

                        foreach (CommandInfo Element in ElementList) {
                            // Only entries whose Event has the 64 bit set are terminated. For
                            // Event 65, 65 & 64 is 64, which is greater than 0, so it is
                            // terminated; for Event 1 the result is 0 and the entry is left alone.
                            if ((Element.Event & 64u) > 0) {
                                DeviceCommander.Terminate(Element, true);
                            }
                        }
                    }
                }

                // VAIO Power Management Config 系のデータを削除する
                if (Directory.Exists(CommonPath.SPMCfgFolder)) {
                    try {
                        // Recursive delete; any exception is swallowed, so /ClearFlag still ends
                        // normally.
                        Directory.Delete(CommonPath.SPMCfgFolder, true);
                    } catch { }
                }

            }
            else
            {
                // Any other argument is rejected, with the same case-insensitive comparison as the
                // ones above.
                bResult = false;
            }
            return bResult;
        }

        /// <summary>
        /// アプリケーション終了処理
        /// </summary>
        private void ExitInstance()
        {
            // The watch is stopped before disposal, reversing the EnableActiveApp(true) call in
            // Main.
            m_ObserveApp.EnableAcitveApp(false);
            m_ObserveApp.Dispose();
        }

        #endregion

        #region IObserveEvent メンバ
        /// <summary>
        /// アプリケーションが現在のセッションから削除されて場合に呼ばれる。
        /// メインウィンドウへ終了メッセージをポストする。
        /// </summary>
        public void OnObserveAppShutdownAll()
        {
            // Both callbacks post the same message to the main window, whose handle is set before
            // the watch starts.
            CommonMsg.PostMessage(m_MainWndHandle, 1224u, 0u, 0u);
        }

        /// <summary>
        /// アプリケーションが現在のユーザーセッションから削除されて場合に呼ばれる。
        /// メインウィンドウへ終了メッセージをポストする。
        /// </summary>
        public void OnObserveAppShutdownUser()
        {
            // Posts the same message as OnObserveAppShutdownAll, so the window handles both kinds
            // of removal alike.
            CommonMsg.PostMessage(m_MainWndHandle, 1224u, 0u, 0u);
        }
        #endregion
    }
}
