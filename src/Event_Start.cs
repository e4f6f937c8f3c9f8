/**
 * @file   Event_Start.cs
 * @brief  UCSLeadingSRVサービスイベントクラスソースファイル
 */

using lorrevia.com.Bridge.Common;                // DisposeBase, BRGEnvironments, UserException, GUID
using lorrevia.com.UCS.Common;                   // AgentNodeTypeCode, INIAgentENV, INIInstanceENV
using lorrevia.com.UCS.Leading;                  // INILeadingReady, INILeadingNotification
using lorrevia.com.UCS.Agent;                    // AGTBase

namespace lorrevia.com.UCS.CentralUnit
{
    /// <summary>
    /// UCSLeadingSRVサービス起動イベントクラス
    /// </summary>
    public class Event_Start : DisposeBase
    {
        // UCSLeadingSRVサービスベースクラス
        private UCSLeadingSRVBase m_UCSLeadingSRVBase;                      // UCSLeadingSRVサービスベースクラス

        /// <summary>
        /// UCSLeadingSRVサービススタート制御クラスコンストラクタ
        /// </summary>
        /// <param name="inUCSLeadingSRVBase">UCSLeadingSRVサービスベースクラス</param>
        public Event_Start(UCSLeadingSRVBase inUCSLeadingSRVBase)
        {
            // Disposeの解放メソッドを設定
            AddRelease(doRelease);

            // 後始末
            try
            {
                // 引数退避
                m_UCSLeadingSRVBase = inUCSLeadingSRVBase;
            }
            catch
            {
                // AddRelease registered doRelease before this block, so both this failure path and
                // a later Dispose clear the base reference. The public methods dereference that
                // field and are meant for use before Dispose.
                doRelease();
                // The original exception reaches the caller after cleanup.
                throw;
            }
        }

        /// <summary>
        /// 解放処理
        /// </summary>
        private void doRelease()
        {
            // フィールドクリア
            m_UCSLeadingSRVBase = null;
        }

        /// <summary>
        /// ノードインスタンスID処理
        /// </summary>
        /// <exception cref="ArgumentException">LOGON IDの値がNULLまたは空白のみで構成されている場合に発生します。</exception>
        /// <exception cref="ArgumentException">lpSIDがNULLの時に発生します。</exception>
        /// <exception cref="OutOfMemoryException">ホストに十分なメモリがない場合、例外がスローされます</exception>
        /// <exception cref="System.Net.NetworkInformation.NetworkInformationException">ネットワーク情報の取得に失敗しました</exception>
        /// <exception cref="System.Net.NetworkInformation.NetworkInformationException">ネットワーク情報のアドレスが異常です</exception>
        /// <exception cref="Exceptions">ログ取得クラスの取得に失敗しました。</exception>
        /// <exception cref="Exceptions">BRGLOGに書き込みができませんでした。</exception>
        /// <exception cref="Exceptions">PROCESS情報にログ割込みできませんでした。</exception>
        /// <exception cref="Exceptions">ログの打ち込みに失敗しました。</exception>
        /// <exception cref="Exceptions">ファイルの読込みに失敗しました。</exception>
        /// <exception cref="Exceptions">ファイルの作成位置に接続できないため、読込み・作成・上書きできませんでした。</exception>
        /// <exception cref="Exceptions">ファイルの設定データが異常です。</exception>
        /// <exception cref="Exceptions">ブレードサーバのシリアル番号の取得に失敗しました。</exception>
        /// <exception cref="Exceptions">ノードインスタンスIDのリフレッシュを検知していますがリフレッシュできません。</exception>
        /// <exception cref="Exceptions">ノードインスタンスIDがNODE IDの値とは異なっています。</exception>
        /// <exception cref="Exceptions">WindowsのSIDとノードインスタンスIDが異なっています。</exception>
        /// <exception cref="Exceptions">ノードインスタンスIDの形式に誤りがあります。</exception>
        /// <exception cref="Exceptions">格納場所が開けません。</exception>
        /// <exception cref="Exceptions">AWS C# SDKのGET処理に失敗しました。</exception>
        /// <exception cref="Exceptions">タイムアウト時間を超過しました。(統合実行監視のみ)</exception>
        public void GetInstanceID()
        {
            // 複数インスタンス用ノードでない場合は何もしない
            if (!INIAgentENV.IsMultiInstanceNode) return;

            // ノードインスタンスIDのリフレッシュ警告
            if (INIInstanceENV.RefreshInstanceID)
            {
                // Write_Warning(3019, ノードインスタンスIDのリフレッシュを試みます。)
                m_UCSLeadingSRVBase.WriteWarningMessage(3019);
            }

            // UCSLeadingSRVサービスチェック・WindowsSID取得取得
            doGetInstanceID_Start();

            // システムエージェントタイプ別の処理
            if (INIAgentENV.AgentNodeType == AgentNodeTypeCode.Cloud_Azure)
            {
                // Only Azure and Amazon node types get their own refresh step. Every other
                // AgentNodeType goes to the OtherCloud branch. doGetInstanceID_Start runs first,
                // so RefreshInstanceID may already have been raised before this step. If the flag
                // is still set afterwards, a new GUID replaces the node instance ID and the flag
                // is cleared.
                NodeInstanceID_Azure.RefreshNodeInstanceID_Azure(m_UCSLeadingSRVBase);
            }
            else if (INIAgentENV.AgentNodeType == AgentNodeTypeCode.Cloud_AmazonWebService)
            {
                NodeInstanceID_Amazon.RefreshNodeInstanceID_Amazon(m_UCSLeadingSRVBase);
            }
            else
            {
                NodeInstanceID_OtherCloud.RefreshNodeInstanceID_OtherCloud(m_UCSLeadingSRVBase);
            }

            // ノードインスタンスIDのリフレッシュ中の場合
            if (INIInstanceENV.RefreshInstanceID)
            {
                // ノードインスタンスIDを再生成
                INIInstanceENV.NodeInstanceID = GUID.GetGUID();

                // リフレッシュ解除
                INIInstanceENV.RefreshInstanceID = false;

                // Write_Info(3010, ノードインスタンスIDの設定に成功しました。=<0/> インスタンスID=<1/>)
                m_UCSLeadingSRVBase.WriteInformationMessage(3010, new string[] { INIInstanceENV.NodeID, INIInstanceENV.NodeInstanceID });
            }

            // 整合性のあるノードインスタンスIDを保存
            INIInstanceENV.Save();
        }

        /// <summary>
        /// UCSLeadingSRVサービスチェック・WindowsSID取得取得処理
        /// </summary>
        /// <exception cref="Exceptions">ログ取得クラスの取得に失敗しました。</exception>
        /// <exception cref="Exceptions">BRGLOGに書き込みができませんでした。</exception>
        /// <exception cref="Exceptions">PROCESS情報にログ割込みできませんでした。</exception>
        /// <exception cref="Exceptions">ログの打ち込みに失敗しました。</exception>
        private void doGetInstanceID_Start()
        {
            // 宣言
            string tWindowsSID;
            // Stays false unless the SID read throws. It is then stored as WindowsSID_Error so the
            // next start can tell a repeated failure from a first one.
            bool tWindowsSID_Error = false;

            // WINDOWS SIDの取得
            try
            {
                // Any exception from the SID lookup is caught below, logged as error 3011, and
                // replaced by an identifier built from NodeInstanceID_Common.GetNodeInformation,
                // so startup continues.
                tWindowsSID = BRGEnvironments.MyComputerSID;
            }
            catch (System.Exception tException)
            {
                // 例外メッセージ構築
                string tExceptionMessage = UserException.GetExceptionMessage(tException);

                // Write_Error(3011, WindowsSIDの取得に失敗しました。理由=<0/> WindowsSIDの代わりにOSの可変情報から識別子を生成し続行します。)
                m_UCSLeadingSRVBase.WriteErrorMessage(3011, new string[] { tExceptionMessage });

                // 前回もWindowsSIDの取得に失敗していた場合は監視送信しない
                if (!INIInstanceENV.WindowsSID_Error)
                {
                    // Write_Monitor_Direct(3011, WindowsSIDの取得に失敗しました。理由=<0/> WindowsSIDの代わりにOSの可変情報から識別子を生成し続行します。)
                    string[] tOutputMessage = m_UCSLeadingSRVBase.BRGLogWriter.Resource.GetMessage(3011, new string[] { tExceptionMessage });
                    // Sent only when the stored flag from the previous run is false. Repeated
                    // failures across restarts therefore report to the monitor once until a
                    // successful read saves the flag as false again.
                    m_UCSLeadingSRVBase.WriteMonitorDirect(tOutputMessage);
                }

                // OSの可変情報から識別子を生成
                tWindowsSID = NodeInstanceID_Common.GetNodeInformation();
                // Marks that tWindowsSID holds the fallback identifier rather than a real SID.
                tWindowsSID_Error = true;
            }

            // ノードインスタンスIDのリフレッシュを自動設定する
            doSetRefreshInstanceID(tWindowsSID);

            // WINDOWS SID保存
            INIInstanceENV.NodeID = INIAgentENV.NodeID;
            // These writes come after doSetRefreshInstanceID on purpose. Its NodeID and WindowsSID
            // comparisons must see the previously saved values, and writing first would make those
            // checks always match. The new values are persisted by INIInstanceENV.Save at the end
            // of GetInstanceID.
            INIInstanceENV.WindowsSID = tWindowsSID;
            INIInstanceENV.WindowsSID_Error = tWindowsSID_Error;
        }

        /// <summary>
        /// ノードインスタンスIDのリフレッシュを自動設定する
        /// </summary>
        /// <param name="inWindowsSID">WindowsのSID</param>
        /// <exception cref="Exceptions">ログ取得クラスの取得に失敗しました。</exception>
        /// <exception cref="Exceptions">BRGLOGに書き込みができませんでした。</exception>
        /// <exception cref="Exceptions">PROCESS情報にログ割込みできませんでした。</exception>
        /// <exception cref="Exceptions">ログの打ち込みに失敗しました。</exception>
        private void doSetRefreshInstanceID(string inWindowsSID)
        {
            // 既にリフレッシュ予約されている場合は何もしない
            if (INIInstanceENV.RefreshInstanceID) return;

            // NODE IDに空白がある場合
            if (INIInstanceENV.NodeID.Length == 0)
            {
                // Write_Warning(3012, 管理クライアントの登録変更が行われました。ノードインスタンスIDをリフレッシュします。)
                m_UCSLeadingSRVBase.WriteWarningMessage(3012);
                // An empty stored NodeID forces a refresh.
                INIInstanceENV.RefreshInstanceID = true;
                // The rules are tried in order, and the first one that matches sets the flag and
                // stops, so at most one of warnings 3012, 3013, 3015 and 3016 is written per
                // start.
                return;
            }

            // NODE IDが変わった場合
            if (INIInstanceENV.NodeID != INIAgentENV.NodeID)
            {
                // Write_Warning(3013, 登録済みノードIDと異なるため、ノードインスタンスIDをリフレッシュします。)
                m_UCSLeadingSRVBase.WriteWarningMessage(3013);
                // A stored NodeID that differs from the agent's current NodeID forces a refresh.
                INIInstanceENV.RefreshInstanceID = true;
                // The later SID and GUID-format checks are skipped once a refresh is already
                // decided.
                return;
            }

            // WindowsSIDが変わった場合
            if (INIInstanceENV.WindowsSID != inWindowsSID)
            {
                // 空白なら自動更新対象だが、警告ログは出す
                if (INIInstanceENV.WindowsSID.Length == 0)
                {
                    // Write_Warning(3014, ノードインスタンスIDがオプションファイル上為、登録情報に登録致します。)
                    m_UCSLeadingSRVBase.WriteWarningMessage(3014);
                }
                else
                {
                    // Write_Warning(3015, ノードインスタンスIDがオプションファイル上と異なるため、ノードインスタンスIDをリフレッシュします。)
                    m_UCSLeadingSRVBase.WriteWarningMessage(3015);
                    // Only a non-empty stored SID that differs forces a refresh. An empty stored
                    // SID logs 3014 and falls through to the GUID format check without refreshing,
                    // and the new SID is then saved by the caller.
                    INIInstanceENV.RefreshInstanceID = true;
                    return;
                }
            }

            // ノードインスタンスIDの識別カウントが異なる場合
            if (!GUID.CheckGUIDString_UnFormat(INIInstanceENV.NodeInstanceID))
            {
                // Write_Warning(3016, ノードインスタンスIDの識別カウント情報に誤りがあるため、ノードインスタンスIDをリフレッシュします。)
                m_UCSLeadingSRVBase.WriteWarningMessage(3016);
                // A stored node instance ID that fails GUID.CheckGUIDString_UnFormat triggers a
                // refresh, so GetInstanceID replaces it with a new GUID.
                INIInstanceENV.RefreshInstanceID = true;
                // Reaching the end without setting the flag keeps the existing node instance ID.
                return;
            }
        }

        /// <summary>
        /// クラウド設定更新処理
        /// </summary>
        /// <exception cref="InvalidOperationException">サービスの停止に失敗しました。</exception>
        /// <exception cref="Exceptions">BRGLOGに書き込みができませんでした。</exception>
        /// <exception cref="Exceptions">PROCESS情報にログ割込みできませんでした。</exception>
        /// <exception cref="Exceptions">格納場所が開けません。</exception>
        /// <exception cref="Exceptions">AWS C# SDKのGET処理に失敗しました。</exception>
        /// <exception cref="Exceptions">ログの打ち込みに失敗しました。</exception>
        /// <exception cref="Exceptions">設定ファイルの読込みに失敗しました。</exception>
        /// <exception cref="Exceptions">クラウド独自コードの取得に失敗しました。</exception>
        public void CloudSetting()
        {
            // クラウド連携設定をアップデートの設定
            m_UCSLeadingSRVBase.Leading_CloudSetting.Update(null, null);
        }

        /// <summary>
        /// サービスBOX下サービスの停止処理
        /// </summary>
        /// <exception cref="InvalidOperationException">サービスの停止に失敗しました。</exception>
        /// <exception cref="Exceptions">ログ取得クラスの取得に失敗しました。</exception>
        /// <exception cref="Exceptions">BRGLOGに書き込みができませんでした。</exception>
        /// <exception cref="Exceptions">PROCESS情報にログ割込みできませんでした。</exception>
        /// <exception cref="Exceptions">ログの打ち込みに失敗しました。</exception>
        public void StopService()
        {
            // サービスBOX下サービスの停止処理
            m_UCSLeadingSRVBase.Leading_GrandServices.Stop();
        }

        /// <summary>
        /// 稼働成功の処理
        /// </summary>
        /// <exception cref="Exceptions">ファイルの読込みに失敗しました。</exception>
        /// <exception cref="Exceptions">ファイルの作成位置に接続できないため、読込み・作成・上書きできませんでした。</exception>
        /// <exception cref="Exceptions">ファイルの設定データが異常です。</exception>
        public void SetReady()
        {
            // ファイルを作成
            INILeadingReady.Ready = true;
            // The flag is set in memory first, and Save then writes it out. If Save throws, the
            // in-memory value is already true.
            INILeadingReady.Save();
        }

        /// <summary>
        /// サービスBOX下サービスの開始処理
        /// </summary>
        /// <exception cref="Exceptions">ファイルの作成位置に接続できないため、読込み・作成・上書きできませんでした。</exception>
        /// <exception cref="FileNotFoundException">ファイルが見つかりません。</exception>
        /// <exception cref="Exceptions">ファイルの設定データが異常です。</exception>
        /// <exception cref="Exceptions">開始前に検証クエリ実行時の起動エラー判定により、初期化クエリ実行を行います。</exception>
        /// <exception cref="Exceptions">初期化クエリの実行に失敗しました。</exception>
        /// <exception cref="Exceptions">検証クエリの実行に失敗しました。</exception>
        /// <exception cref="Exceptions">ログ取得クラスの取得に失敗しました。</exception>
        /// <exception cref="Exceptions">BRGLOGに書き込みができませんでした。</exception>
        /// <exception cref="Exceptions">PROCESS情報にログ割込みできませんでした。</exception>
        /// <exception cref="Exceptions">ログの打ち込みに失敗しました。</exception>
        /// <exception cref="Exceptions">一時移動ファイルの移動に失敗しました。</exception>
        public void StartService()
        {
            // サービスBOX下サービスの開始処理
            m_UCSLeadingSRVBase.Leading_GrandServices.Start();
        }

        /// <summary>
        /// サービス開始通知処理
        /// </summary>
        public void SendStartMessage()
        {
            // サービス起動メッセージ送信オフの場合は何もしない
            if (!INILeadingNotification.UseServiceStart) return;

            // クイックスタート時は何もしない
            if (INILeadingNotification.ExceptQuickStart && m_UCSLeadingSRVBase.QuickStart) return;

            // サービス開始の通知
            if (m_UCSLeadingSRVBase.WriteMonitorDirect(m_UCSLeadingSRVBase.BRGLogWriter.Resource.GetMessage(3990)) == AGTBase.MonitorResult.Success)
            {
                // Write_Info(3991, サービス起動通知の送信に成功しました。)
                m_UCSLeadingSRVBase.WriteInformationMessage(3991);
            }
        }
    }
}
