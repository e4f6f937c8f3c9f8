/**
 * @file   Event_ServiceControl.cs
 * @brief  UCSLeadingSRVサービスコントロールイベントクラスソースファイル
 */

using System;

using lorrevia.com.Bridge.Common;                  // UserException, UTCDateTime, ININTServiceStatus
using lorrevia.com.UCS.Common;                     // UCSEnvironments
using lorrevia.com.UCS.Leading;                    // INILeadingSRV

namespace lorrevia.com.UCS.CentralUnit
{
    /// <summary>
    /// UCSLeadingSRVサービスコントロールイベントクラス
    /// </summary>
    public class Event_ServiceControl
    {
        // UCSLeadingSRVサービスベースクラス
        private UCSLeadingSRVBase m_UCSLeadingSRVBase;                      // UCSLeadingSRVサービスベースクラス

        // サービスチェック処理
        private UTCDateTime m_NextServiceCheckTime;                         // 次回サービスチェック開始時間

        // クラウド設定更新処理
        private UTCDateTime m_NextCloudSettingTime;                         // 次回クラウド設定更新開始時間
        /// <summary>
        /// Set together by doBeforeUpdate through the out parameters of Leading_GrandServices.Stop
        /// and read back by doAfterUpdate when it calls Start. These three fields therefore carry
        /// state from the before-callback to the after-callback that CloudSetting hands to
        /// Leading_CloudSetting.Update. They hold whatever the most recent doBeforeUpdate wrote.
        /// </summary>
        private bool m_StopUCSWatchService;                                 // UCSWatchServiceサービスを停止していたかどうか
        private bool m_StopUCSAgentService;                                 // UCSAgentServiceサービスを停止していたかどうか
        private bool m_StopUCSConditionService;                             // UCSConditionServiceサービスを停止していたかどうか

        // サービス再起動処理
        private UTCDateTime m_NextServiceRestartTime;                       // 次回サービス再起動開始時間

        /// <summary>
        /// UCSLeadingSRVサービスコントロールイベントクラスコンストラクタ
        /// </summary>
        /// <param name="inUCSLeadingSRVBase">UCSLeadingSRVサービスベースクラス</param>
        public Event_ServiceControl(UCSLeadingSRVBase inUCSLeadingSRVBase)
        {
            // 引数退避
            m_UCSLeadingSRVBase = inUCSLeadingSRVBase;

            // サービス開始時間設定
            UTCDateTime tTime = UTCDateTime.NowDateTime;
            // Each schedule starts one full interval after construction, so nothing runs on the
            // first tick. For example, built at 10:00:00 with ServiceCheckIntervalSeconds = 60,
            // ServiceCheck first does work at a tick later than 10:01:00, because CheckNextTime
            // needs now strictly past the stored time.
            m_NextServiceCheckTime = new UTCDateTime(tTime.DateTime.AddSeconds(INILeadingSRV.ServiceCheckIntervalSeconds));
            m_NextCloudSettingTime = new UTCDateTime(tTime.DateTime.AddSeconds(INILeadingSRV.CloudSettingIntervalSeconds));
            m_NextServiceRestartTime = new UTCDateTime(tTime.DateTime.AddSeconds(INILeadingSRV.ServiceRestartIntervalSeconds));
        }

        /// <summary>
        /// 起動時間チェック処理
        /// </summary>
        /// <param name="inNow">現在時間</param>
        /// <param name="inTime">今回の起動時間</param>
        /// <param name="inIntervalSeconds">起動間隔時間(秒)</param>
        /// <param name="outTime">次回の起動時間</param>
        /// <returns>true = 起動する、false = 起動しない</returns>
        private bool CheckNextTime(UTCDateTime inNow, UTCDateTime inTime, int inIntervalSeconds, out UTCDateTime outTime)
        {
            // The comparison is strict. A call whose time equals the stored time is not yet due,
            // and the work happens only on a later call.
            if (inNow.DateTime <= inTime.DateTime)
            {
                // The schedule is handed back unchanged. Callers pass their own field as both
                // inTime and the out target, so the out value must be assigned even when nothing
                // runs.
                outTime = inTime;
                return false;
            }
            // The next time is measured from the current call, not from the old scheduled time, so
            // a late tick does not trigger catch-up runs. For example, with the run due after
            // 10:01:00, a 60 second interval and a call at 10:01:07, the next run is due after
            // 10:02:07.
            outTime = new UTCDateTime(inNow.DateTime.AddSeconds(inIntervalSeconds));
            return true;
        }

        /// <summary>
        /// サービスチェック処理
        /// </summary>
        /// <param name="inNow">現在時間</param>
        /// <exception cref="InvalidOperationException">サービス状態取得に失敗しました。</exception>
        /// <exception cref="Exceptions">ログ取得クラスの取得に失敗しました。</exception>
        /// <exception cref="Exceptions">BRGLOGに書き込みができませんでした。</exception>
        /// <exception cref="Exceptions">PROCESS情報にログ割込みできませんでした。</exception>
        /// <exception cref="Exceptions">ログの打ち込みに失敗しました。</exception>
        public void ServiceCheck(UTCDateTime inNow)
        {
            // 開始チェック
            if (!CheckNextTime(inNow, m_NextServiceCheckTime, INILeadingSRV.ServiceCheckIntervalSeconds, out m_NextServiceCheckTime)) return;

            // 想定外例外時は続行
            try
            {
                // 停止リクエストはないかチェック
                if (m_UCSLeadingSRVBase.StopRequested) return;

                // UCSWatchServiceサービスチェック
                doServiceCheck(m_UCSLeadingSRVBase.Leading_GrandServices.UCSWatchService, UCSEnvironments.WatchServiceName);

                // 停止リクエストはないかチェック
                if (m_UCSLeadingSRVBase.StopRequested) return;

                // UCSAgentServiceサービスチェック
                doServiceCheck(m_UCSLeadingSRVBase.Leading_GrandServices.UCSAgentService, UCSEnvironments.AgentServiceName);

                // 停止リクエストはないかチェック
                if (m_UCSLeadingSRVBase.StopRequested) return;

                // UCSConditionServiceサービスチェック
                doServiceCheck(m_UCSLeadingSRVBase.Leading_GrandServices.UCSConditionService, UCSEnvironments.ConditionServiceName);
            }
            // InvalidOperationExceptionは警告ログ出力
            catch (InvalidOperationException tException)
            {
                // Write_Warning(5012, サービス状態取得に失敗しました。=<0/> 理由=<1/>)
                m_UCSLeadingSRVBase.WriteWarningMessage(5012, new string[] { UserException.GetExceptionMessage(tException) });
            }
            catch
            {
                // Only InvalidOperationException is turned into warning 5012 and swallowed. Any
                // other exception type leaves ServiceCheck unchanged and reaches the caller. The
                // next check time has already been advanced by then, so the check does not repeat
                // on the next tick.
                throw;
            }
        }

        /// <summary>
        /// サービスチェック処理
        /// </summary>
        /// <param name="inService">ServiceController</param>
        /// <param name="inServiceName">サービス名(警告出力用)</param>
        /// <exception cref="InvalidOperationException">サービス状態取得に失敗しました。</exception>
        /// <exception cref="Exceptions">ログ取得クラスの取得に失敗しました。</exception>
        /// <exception cref="Exceptions">BRGLOGに書き込みができませんでした。</exception>
        /// <exception cref="Exceptions">PROCESS情報にログ割込みできませんでした。</exception>
        /// <exception cref="Exceptions">ログの打ち込みに失敗しました。</exception>
        private void doServiceCheck(System.ServiceProcess.ServiceController inService, string inServiceName)
        {
            // 情報強制取得
            inService.Refresh();

            // サービス停止以外は対象外
            if (inService.Status != System.ServiceProcess.ServiceControllerStatus.Stopped) return;

            // 他サービス状態対象のものを取得
            ININTServiceStatus tININTServiceStatus = new ININTServiceStatus(inServiceName);

            // 稼働中でない場合は対象外
            if (!tININTServiceStatus.IsRunning) return;

            // 他サービスの状態をアボートに設定
            ININTServiceStatus.SetServiceAbort(tININTServiceStatus);

            // Write_Warning(5010, 他サービスの状態確認では稼働を確認できなかったため、次回対象サービスの再起動処理を行います。=<0/>)
            m_UCSLeadingSRVBase.WriteWarningMessage(5010, new string[] { inServiceName });
        }

        /// <summary>
        /// クラウド設定更新処理
        /// </summary>
        /// <param name="inNow">現在時間</param>
        /// <exception cref="InvalidOperationException">サービスの停止に失敗しました。</exception>
        /// <exception cref="Exceptions">ログ取得クラスの取得に失敗しました。</exception>
        /// <exception cref="Exceptions">BRGLOGに書き込みができませんでした。</exception>
        /// <exception cref="Exceptions">PROCESS情報にログ割込みできませんでした。</exception>
        /// <exception cref="Exceptions">ログの打ち込みに失敗しました。</exception>
        public void CloudSetting(UTCDateTime inNow)
        {
            // 開始チェック
            if (!CheckNextTime(inNow, m_NextCloudSettingTime, INILeadingSRV.CloudSettingIntervalSeconds, out m_NextCloudSettingTime)) return;

            // 停止リクエストはないかチェック
            if (m_UCSLeadingSRVBase.StopRequested) return;

            // クラウド連携設定のアップデート
            m_UCSLeadingSRVBase.Leading_CloudSetting.Update(doBeforeUpdate, doAfterUpdate);
        }

        /// <summary>
        /// 設定ファイル書き込み前処理
        /// </summary>
        /// <exception cref="InvalidOperationException">サービスの停止に失敗しました。</exception>
        private void doBeforeUpdate()
        {
            // サービスBOX下サービスの終了
            m_UCSLeadingSRVBase.Leading_GrandServices.Stop(out m_StopUCSWatchService, out m_StopUCSAgentService, out m_StopUCSConditionService);
        }

        /// <summary>
        /// 設定ファイル書き込み後処理
        /// </summary>
        /// <exception cref="InvalidOperationException">停止前と同じサービスの起動に失敗しました。</exception>
        /// <exception cref="Exceptions">ログ取得クラスの取得に失敗しました。</exception>
        /// <exception cref="Exceptions">BRGLOGに書き込みができませんでした。</exception>
        /// <exception cref="Exceptions">PROCESS情報にログ割込みできませんでした。</exception>
        /// <exception cref="Exceptions">ログの打ち込みに失敗しました。</exception>
        private void doAfterUpdate()
        {
            // サービスBOX下サービスの開始
            m_UCSLeadingSRVBase.Leading_GrandServices.Start(m_StopUCSWatchService, m_StopUCSAgentService, m_StopUCSConditionService);
        }

        /// <summary>
        /// サービス再起動処理
        /// </summary>
        /// <param name="inNow">現在時間</param>
        /// <exception cref="InvalidOperationException">サービス状態取得に失敗しました。</exception>
        /// <exception cref="InvalidOperationException">サービスの起動に失敗しました。</exception>
        /// <exception cref="Exceptions">ログ取得クラスの取得に失敗しました。</exception>
        /// <exception cref="Exceptions">BRGLOGに書き込みができませんでした。</exception>
        /// <exception cref="Exceptions">PROCESS情報にログ割込みできませんでした。</exception>
        /// <exception cref="Exceptions">ログの打ち込みに失敗しました。</exception>
        public void ServiceRestart(UTCDateTime inNow)
        {
            // 開始チェック
            if (!CheckNextTime(inNow, m_NextServiceRestartTime, INILeadingSRV.ServiceRestartIntervalSeconds, out m_NextServiceRestartTime)) return;

            // 想定外例外時は続行
            try
            {
                // 停止リクエストはないかチェック
                if (m_UCSLeadingSRVBase.StopRequested) return;

                // UCSWatchServiceサービス再起動
                doServiceRestart(inNow, m_UCSLeadingSRVBase.Leading_GrandServices.UCSWatchService, UCSEnvironments.WatchServiceName, m_UCSLeadingSRVBase.GetWatchArguments());

                // 停止リクエストはないかチェック
                if (m_UCSLeadingSRVBase.StopRequested) return;

                // UCSAgentServiceサービス再起動
                doServiceRestart(inNow, m_UCSLeadingSRVBase.Leading_GrandServices.UCSAgentService, UCSEnvironments.AgentServiceName, m_UCSLeadingSRVBase.GetAgentArguments());

                // 停止リクエストはないかチェック
                if (m_UCSLeadingSRVBase.StopRequested) return;

                // UCSConditionServiceサービス再起動
                doServiceRestart(inNow, m_UCSLeadingSRVBase.Leading_GrandServices.UCSConditionService, UCSEnvironments.ConditionServiceName, m_UCSLeadingSRVBase.GetConditionArguments());
            }
            // InvalidOperationExceptionは警告ログ出力
            catch (InvalidOperationException tException)
            {
                // Write_Warning(5012, サービス状態取得に失敗しました。=<0/> 理由=<1/>)
                m_UCSLeadingSRVBase.WriteWarningMessage(5012, new string[] { UserException.GetExceptionMessage(tException) });
            }
            catch
            {
                // As in ServiceCheck, only InvalidOperationException from the three restarts is
                // logged as 5012. Everything else propagates after the restart schedule has
                // already moved forward. A failure on one service skips the services after it
                // until the next due run.
                throw;
            }
        }

        /// <summary>
        /// サービス再起動処理
        /// </summary>
        /// <param name="inNow">現在時間</param>
        /// <param name="inService">ServiceController</param>
        /// <param name="inServiceName">サービス名(警告出力用)</param>
        /// <param name="inArguments">開始時指定引数</param>
        /// <exception cref="InvalidOperationException">サービス状態取得に失敗しました。</exception>
        /// <exception cref="InvalidOperationException">サービスの起動に失敗しました。</exception>
        /// <exception cref="Exceptions">ログ取得クラスの取得に失敗しました。</exception>
        /// <exception cref="Exceptions">BRGLOGに書き込みができませんでした。</exception>
        /// <exception cref="Exceptions">PROCESS情報にログ割込みできませんでした。</exception>
        /// <exception cref="Exceptions">ログの打ち込みに失敗しました。</exception>
        private void doServiceRestart(UTCDateTime inNow, System.ServiceProcess.ServiceController inService, string inServiceName, string[] inArguments)
        {
            // 情報強制取得
            inService.Refresh();

            // サービス停止以外は対象外
            if (inService.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
            {
                // Running, paused and pending services are left alone. Only a service the service
                // manager reports as fully Stopped can be restarted here.
                return;
            }

            // 他サービス状態対象のものを取得
            ININTServiceStatus tININTServiceStatus = new ININTServiceStatus(inServiceName);

            // サービスの状態がアボート以外は対象外
            if (tININTServiceStatus.LastStatus != ININTServiceStatus.StatusCode.Abort)
            {
                // A stopped service is restarted only if its status record says Abort.
                // ServiceCheck's doServiceCheck writes that state when the service manager shows
                // Stopped while the record still claims running. The two timers therefore work as
                // a pair: the check marks the service and this method later restarts it.
                return;
            }

            // 最大起動回数を超えていた場合は起動しない
            if (tININTServiceStatus.AbortCount > tININTServiceStatus.MaximumRestartCount)
            {
                // The limit is inclusive. With MaximumRestartCount = 3, AbortCount values 0
                // through 3 still allow a restart, and only 4 or more stop further attempts.
                return;
            }

            // 停止から指定時間後か
            if ((inNow.DateTime - tININTServiceStatus.ServiceCloseTime.DateTime).TotalSeconds <= tININTServiceStatus.RestartWaitSeconds)
            {
                // 停止直後の場合は短い間隔で再チェック
                m_NextServiceRestartTime = new UTCDateTime(inNow.DateTime.AddSeconds(INILeadingSRV.ServiceRestartShortIntervalSeconds));
                // This overwrites the regular next time that CheckNextTime just set, so the
                // restart is retried after the short interval instead of the full one. For
                // example, closed at 10:00:00 with RestartWaitSeconds = 30: a call at 10:00:20
                // gives 20 <= 30 and waits, while a call at 10:00:31 proceeds to restart.
                // Returning here ends only this service; ServiceRestart still goes on to the
                // remaining services.
                return;
            }

            // Write_Warning(5210, 他サービスの再起動処理を行います。=<0/>)
            m_UCSLeadingSRVBase.WriteWarningMessage(5210, new string[] { inServiceName });

            // サービスの起動
            m_UCSLeadingSRVBase.Leading_GrandServices.StartService(inService, inArguments);
        }
    }
}
