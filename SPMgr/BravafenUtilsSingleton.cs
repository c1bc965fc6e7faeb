/*
 * Holds one process-wide BravafenUtilsWrapper behind a lazily created, lock-guarded instance and
 * forwards each Su* call to it. The Instance getter builds the object and runs Initialize, and it
 * publishes the object only when initialization succeeds. While the wrapper cannot be initialized,
 * callers get null and the next access tries again. ReleaseInstance uninitializes the wrapper and
 * clears the instance, so a later Instance access builds and initializes a fresh one. When the
 * wrapper field is null, each forwarding method returns false, 0 or nothing without a call;
 * otherwise it returns the wrapper's result unchanged and passes ref arguments straight through.
 */
using System;
using Sony.Utilities.SSL;

namespace Sony.Utilities.VPM.SPMgr
{
    /// <summary>
    /// snyutils.dll管理クラス
    /// </summary>
    class BravafenUtilsSingleton
    {
        /// <summary>
        /// Lock object shared by Instance and ReleaseInstance, so creation and release never run at
        /// the same time.
        /// </summary>
        private static object               m_SyncObject    = new object();
        /// <summary>
        /// Marked volatile so that the unlocked null checks in Instance and ReleaseInstance see an
        /// instance fully published by another thread.
        /// </summary>
        private static volatile BravafenUtilsSingleton   m_Instance      = null;

        /// <summary>
        /// Created together with the singleton and never reassigned here; every public Su* method
        /// goes through this object.
        /// </summary>
        private BravafenUtilsWrapper             m_BravafenUtilsWrapper = new BravafenUtilsWrapper();

        /// <summary>
        /// Private so that Instance is the only way to get an object, which means any object handed
        /// out has passed Initialize.
        /// </summary>
        private BravafenUtilsSingleton()
        {
        }

        /// <summary>
        /// snyutils.dll管理クラスへのアクセサ
        /// </summary>
        public static BravafenUtilsSingleton Instance
        {
            get
            {
                // Lock-free first check: once an instance exists, readers skip the lock entirely.
                if (m_Instance == null)
                {
                    lock (m_SyncObject)
                    {
                        // Checked again under the lock because another thread may have created the
                        // instance while this one was waiting.
                        if (m_Instance == null)
                        {
                            BravafenUtilsSingleton tmpBravafenUtilsSingleton = new BravafenUtilsSingleton();
                            // snyutils.dll の初期化に失敗したら null を返す
                            if (tmpBravafenUtilsSingleton != null) 
                            {
                                // The candidate is published only when Initialize returns true. On
                                // failure it is dropped, m_Instance stays null and null is
                                // returned, so callers must test the result before use.
                                if (tmpBravafenUtilsSingleton.Initialize()) 
                                {
                                    m_Instance = tmpBravafenUtilsSingleton;
                                }
                            }
                        }
                    }
                }
                return m_Instance;
            }
        }

        /// <summary>
        /// snyutils.dll管理クラスの明示的解放
        /// </summary>
        public static void ReleaseInstance()
        {
            // Same double check as in Instance: the outer test avoids locking when nothing is
            // held, and the inner one stops two callers from tearing down the same object twice.
            if (m_Instance != null)
            {
                lock (m_SyncObject)
                {
                    if (m_Instance != null)
                    {
                        // The wrapper is uninitialized before the field is cleared, so no new
                        // instance can be created until the old wrapper has been torn down.
                        m_Instance.Uninitialize();
                        m_Instance = null;
                    }
                }
            }
        }

        /// <summary>
        /// snyutils.dll の初期化
        /// </summary>
        private bool Initialize()
        {
            bool bInitialized = false;
            if (null != m_BravafenUtilsWrapper)
            {
                // This result decides whether Instance publishes the candidate object.
                bInitialized = m_BravafenUtilsWrapper.Initialize();
                // 失敗した場合は Uninitialize() する
                if( !bInitialized )
	            {
		            // A failed initialization is undone here, so the discarded candidate leaves
		            // nothing initialized behind.
		            m_BravafenUtilsWrapper.Uninitialize();
	            }
            }
            return bInitialized;
        }

        /// <summary>
        /// snyutils.dll の終了処理
        /// </summary>
        private void Uninitialize()
        {
            if (null != m_BravafenUtilsWrapper)
            {
                m_BravafenUtilsWrapper.Uninitialize();
            }
        }

        /// <summary>
        /// snyutils.dll のデタッチ
        /// </summary>
        public void SuDetach()
        {
            if (null != m_BravafenUtilsWrapper)
            {
                m_BravafenUtilsWrapper.SuDetach();
            }
        }

        /// <summary>
        /// snyutils.dll の初期化
        /// </summary>
        /// <param name="dwInitType">初期化タイプ</param>
        public void SuInitialize(SuInitializeEnum dwInitType)
        {
            if (null != m_BravafenUtilsWrapper)
            {
                m_BravafenUtilsWrapper.SuInitialize(dwInitType);
            }
        }
        /// <summary>
        /// snyutils.dll のエラーコード取得
        /// </summary>
        /// <returns>エラーコード</returns>
        public SuErrorCodeEnum SuGetLastErrorCode()
        {
            // Stays at the zero enum value when there is no wrapper to ask.
            SuErrorCodeEnum enErrorCode = 0;
            if (null != m_BravafenUtilsWrapper)
            {
                enErrorCode = m_BravafenUtilsWrapper.SuGetLastErrorCode();
            }
            return enErrorCode;
        }
        /// <summary>
        /// 機種を取得する snyutils.dll にフックする
        /// </summary>
        /// <param name="renMachineID">機種情報</param>
        /// <returns>true が正常終了、false が異常終了</returns>
        public bool SuGetMachineID(ref SonyMachineIDEnum renMachineID)
        {
            bool bRet = false;
            if (null != m_BravafenUtilsWrapper)
            {
                // renMachineID is passed by reference for the wrapper to fill. With no wrapper it
                // keeps the caller's value and false is returned.
                bRet = m_BravafenUtilsWrapper.SuGetMachineID(ref renMachineID);
            }
            return bRet;
        }
        /// <summary>
        /// 機能を取得する snyutils.dll にフックする
        /// </summary>
        /// <param name="rstSuCDType">機能情報</param>
        /// <returns>true が正常終了、false が異常終了</returns>
        public bool SuIsSupportedFunction(ref SuCDType rstSuCDType)
        {
            bool bRet = false;
            if (null != m_BravafenUtilsWrapper)
            {
                bRet = m_BravafenUtilsWrapper.SuIsSupportedFunction(ref rstSuCDType);
            }
            return bRet;
        }
        /// <summary>
        /// ドライバへの呼び出し snyutils.dll にフックする
        /// </summary>
        /// <param name="rstSuCDType">ドライバ情報</param>
        /// <param name="pdwParam">値</param>
        /// <returns>true が正常終了、false が異常終了</returns>
        public bool SuCallDriver(ref SuCDType rstSuCDType, ref uint pdwParam)
        {
            bool bRet = false;
            if (null != m_BravafenUtilsWrapper)
            {
                // Both ref arguments go to the wrapper as they are, so the caller sees any values
                // written back into rstSuCDType and pdwParam.
                bRet = m_BravafenUtilsWrapper.SuCallDriver(ref rstSuCDType, ref pdwParam);
            }
            return bRet;
        }
        /// <summary>
        /// 省電力サービスへのコール snyutils.dll にフックする
        /// </summary>
        /// <param name="enDev">デバイス情報</param>
        /// <param name="enCallType">制御情報</param>
        /// <param name="rdwParam">値</param>
        /// <returns>true が正常終了、false が異常終了</returns>
        public bool SuCallPowerSaving(SuPSDevTypeEnum enDev, SuPSCallTypeEnum enCallType, ref uint rdwParam)
        {
            bool bRet = false;
            if (null != m_BravafenUtilsWrapper)
            {
                bRet = m_BravafenUtilsWrapper.SuCallPowerSaving( enDev, enCallType, ref rdwParam);
            }
            return bRet;
        }
        /// <summary>
        /// snyutils.dll にウィンドウハンドルを登録
        /// </summary>
        /// <param name="hWnd">ウィンドウハンドル</param>
        /// <param name="dwMsgTypeFlags">メッセージタイプ</param>
        /// <returns>true が正常終了、false が異常終了</returns>
        public bool SuRegWnd(IntPtr hWnd, SuRegWndTypeEnum dwMsgTypeFlags)
        {
            bool bRet = false;
            if (null != m_BravafenUtilsWrapper)
            {
                // SuUnRegWnd is the matching call that removes a handle registered here.
                bRet = m_BravafenUtilsWrapper.SuRegWnd(hWnd, dwMsgTypeFlags);
            }
            return bRet;
        }
        /// <summary>
        /// snyutils.dll のウィンドウハンドルの登録を解除
        /// </summary>
        /// <param name="hWnd">ウィンドウハンドル</param>
        public void SuUnRegWnd(IntPtr hWnd)
        {
            if (null != m_BravafenUtilsWrapper)
            {
                m_BravafenUtilsWrapper.SuUnRegWnd(hWnd);
            }
        }
        /// <summary>
        /// VIDEO デバイスへのコール
        /// </summary>
        /// <param name="enCallType">制御情報</param>
        /// <param name="pBuffer">データ格納用</param>
        /// <param name="rdwBufferSize">必要サイズ格納用</param>
        /// <returns>true が正常終了、false が異常終了</returns>
        public bool SuCallVideo(SuCallVideoTypeEnum enCallType, IntPtr pBuffer, ref uint rdwBufferSize)
        {
            bool bRet = false;
            if (null != m_BravafenUtilsWrapper)
            {
                // pBuffer is a raw pointer, so the caller owns that memory for the call.
                // rdwBufferSize goes by reference so a size can be written back to the caller.
                bRet = m_BravafenUtilsWrapper.SuCallVideo( enCallType, pBuffer, ref rdwBufferSize );
            }
            return bRet;
        }
        /// <summary>
        /// 機能とSNCXのチャンネル番号の取得
        /// </summary>
        /// <param name="dwFunction">機能</param>
        /// <param name="rdwChn">チャンネル情報</param>
        /// <returns>true が正常終了、false が異常終了</returns>
        public bool SuGetSNCXFunctionChn(uint dwFunction, ref uint rdwChn)
        {
            bool bRet = false;
            if (null != m_BravafenUtilsWrapper)
            {
                // dwFunction selects the function, and the channel number comes back through
                // rdwChn.
                bRet = m_BravafenUtilsWrapper.SuGetSNCXFunctionChn( dwFunction, ref rdwChn );
            }
            return bRet;
        }
        /// <summary>
        /// snyutils.dllのSNCXイベント通知コールの有効化
        /// </summary>
        /// <returns>true が正常終了、false が異常終了</returns>
        public bool SuEnableSNCXEvents()
        {
            bool bRet = false;
            if (null != m_BravafenUtilsWrapper)
            {
                bRet = m_BravafenUtilsWrapper.SuEnableSNCXEvents();
            }
            return bRet;
        }
    }
}
