/**
 * @file   Event_ServiceMonitor.cs
 * @brief  UCSLeadingSRVサービス死活監視イベントクラスソースファイル
 */

using System;                                       // ArgumentException
using System.Collections.Generic;                   // Dictionary, List

using lorrevia.com.Bridge.Common;                // WaitMutex, UTCDateTime, NTService, UserException
using lorrevia.com.UCS.Common;                   // UCSEnvironments, INIAgentENV
using lorrevia.com.UCS.Leading;                  // INILeadingSRV
using lorrevia.com.UCS.Monitor;                  // MNTBase, MNTService, WatcherTypeCode
using lorrevia.com.UCS.Agent;                    // AGTBase

namespace lorrevia.com.UCS.CentralUnit
{
    /// <summary>
    /// UCSLeadingSRVサービス死活監視イベントクラス
    /// </summary>
    public class Event_ServiceMonitor
    {
        // UCSLeadingSRVサービスベースクラス
        private UCSLeadingSRVBase m_UCSLeadingSRVBase;                      // UCSLeadingSRVサービスベースクラス

        // サービス監視処理
        private Dictionary<string, Event_ServiceMonitor_Instance> m_Event_ServiceMonitor_Instance_Dictionary;   // サービス監視インスタンス

        /// <summary>
        /// UCSLeadingSRVサービス死活監視イベントクラスコンストラクタ
        /// </summary>
        /// <param name="inUCSLeadingSRVBase">UCSLeadingSRVサービスベースクラス</param>
        public Event_ServiceMonitor(UCSLeadingSRVBase inUCSLeadingSRVBase)
        {
            // 引数退避
            m_UCSLeadingSRVBase = inUCSLeadingSRVBase;

            // サービス監視テーブル作成
            m_Event_ServiceMonitor_Instance_Dictionary = new Dictionary<string, Event_ServiceMonitor_Instance>();
            // All three names are added up front with a null value, so the indexer in
            // doCheckMonitor always finds its key. A null value means the service is not being
            // monitored yet, or is no longer monitored.
            m_Event_ServiceMonitor_Instance_Dictionary.Add(UCSEnvironments.WatchServiceName, null);
            m_Event_ServiceMonitor_Instance_Dictionary.Add(UCSEnvironments.AgentServiceName, null);
            m_Event_ServiceMonitor_Instance_Dictionary.Add(UCSEnvironments.ConditionServiceName, null);
        }

        /// <summary>
        /// サービス監視処理
        /// </summary>
        /// <exception cref="ArgumentException">名前付きMutexの名前がBaseName\UCSServiceStop_MutexStringの場合に発生します。</exception>
        /// <exception cref="InvalidOperationException">サービス状態取得に失敗しました。</exception>
        /// <exception cref="Exceptions">ログ取得クラスの取得に失敗しました。</exception>
        /// <exception cref="Exceptions">BRGLOGに書き込みができませんでした。</exception>
        /// <exception cref="Exceptions">PROCESS情報にログ割込みできませんでした。</exception>
        /// <exception cref="Exceptions">ログの打ち込みに失敗しました。</exception>
        /// <exception cref="Exceptions">設定ファイルの読込みに失敗しました。</exception>
        /// <exception cref="Exceptions">監視メッセージの読込みに失敗しました。</exception>
        /// <exception cref="Exceptions">監視メッセージの格納場所に接続できないため、保存・削除・上書きできませんでした。</exception>
        /// <exception cref="Exceptions">B4B情報の取得に失敗しました。</exception>
        public void Monitor()
        {
            // サービス監視停止要求受付名前付きMUTEXを取得
            using (WaitMutex tWaitMutex = new WaitMutex(UCSEnvironments.UCSServiceStop_MutexString, WaitMutex.MutexRangeCode.Global, false))
            {
                // オーナーシップを持っていない場合
                if (!tWaitMutex.HasOwnership)
                {
                    // Write_Warning(5013, ミューテックスの取得に失敗しました。)
                    m_UCSLeadingSRVBase.WriteWarningMessage(5013);
                    // Without ownership of the global named mutex, this pass does no monitoring
                    // work. Leaving through the using block disposes the mutex object.
                    return;
                }

                // 想定外例外時は続行
                try
                {
                    // サービス掴み
                    UTCDateTime tNow = UTCDateTime.NowDateTime;
                    System.ServiceProcess.ServiceController tWatchService;
                    System.ServiceProcess.ServiceController tAgentService;
                    System.ServiceProcess.ServiceController tConditionService;
                    // Any controller that comes back null is treated by doCheckMonitor as a
                    // service that is not present. Depending on its table entry, that case either
                    // does nothing or removes the service from monitoring.
                    Leading_GrandServices.GetGrandServices(out tWatchService, out tAgentService, out tConditionService);

                    // サービス監視送信
                    List<MNTBase> tMNTBaseList = new List<MNTBase>();
                    // The three doMonitor calls share one list and one flag. Each service that
                    // needs reporting adds an MNTService entry, and any one status change marks
                    // the whole batch as changed.
                    bool tChangedStatus = false;
                    // The order of the three calls fixes the order of entries in tMNTBaseList and
                    // therefore in the message that is sent or saved.
                    doMonitor(tNow, UCSEnvironments.WatchServiceName, tWatchService, tMNTBaseList, ref tChangedStatus);
                    doMonitor(tNow, UCSEnvironments.AgentServiceName, tAgentService, tMNTBaseList, ref tChangedStatus);
                    doMonitor(tNow, UCSEnvironments.ConditionServiceName, tConditionService, tMNTBaseList, ref tChangedStatus);

                    // 送信メッセージがない場合
                    if (tMNTBaseList.Count == 0) return;

                    // 状態変更ありの場合
                    if (tChangedStatus)
                    {
                        // 融通系送信
                        if (m_UCSLeadingSRVBase.WriteMonitorDirect(tMNTBaseList.ToArray()) == AGTBase.MonitorResult.Final_ERROR_NodeStop)
                        {
                            // サービス停止
                            doStopLeadingSRV();
                        }
                    }
                    // 状態変更なしの場合
                    else
                    {
                        // 監視メッセージファイルに出力
                        MNTBase.SaveUCSMonitorFiles(INIAgentENV.OwnerCD, tMNTBaseList.ToArray());
                    }
                }
                // InvalidOperationExceptionは警告ログ出力
                catch (InvalidOperationException tException)
                {
                    // Write_Warning(5011, サービス監視の開始に失敗しました。=<0/> 理由=<1/>)
                    m_UCSLeadingSRVBase.WriteWarningMessage(5011, new string[] { UserException.GetExceptionMessage(tException) });
                }
                catch
                {
                    // Only InvalidOperationException becomes warning 5011. Other exceptions
                    // propagate, and the mutex is still disposed as the using block unwinds.
                    throw;
                }
            }   // Disposeで名前付きMUTEXは強制開放
        }

        /// <summary>
        /// サービス強制停止処理
        /// </summary>
        private void doStopLeadingSRV()
        {
            // 自サービス情報構築
            using (NTService tNTService = new NTService(UCSEnvironments.LeadingServiceName))
            {
                // 依存サービスを停止できなかった場合
                if (!doStopDependentServices(tNTService))
                {
                    // リトライ
                    for (int tCnt = 0; tCnt < INILeadingSRV.SaveExceptionRetryCount; tCnt++)
                    {
                        // Thread.Sleepでスリープ
                        System.Threading.Thread.Sleep(INILeadingSRV.SaveExceptionSleepMilliseconds);

                        // 依存サービスを停止できた場合
                        if (doStopDependentServices(tNTService)) break;
                    }
                }
            }

            // Write_Warning(6200, サービスの停止要求を送信します。=<0/>)
            m_UCSLeadingSRVBase.WriteWarningMessage(6200, new string[] { UCSEnvironments.LeadingServiceName });

            // サービス停止
            m_UCSLeadingSRVBase.StopMyService();
        }

        /// <summary>
        /// 依存サービス強制停止処理
        /// </summary>
        /// <param name="inNTService">NTService</param>
        /// <returns>true = 成功、false = 失敗</returns>
        private bool doStopDependentServices(NTService inNTService)
        {
            // 対象サービス取得
            bool tRet = true;                       // 成功 
            // Every dependent service gets a stop attempt even after an earlier one fails. The
            // result is false if any single attempt failed. doStopLeadingSRV retries the whole set
            // at most SaveExceptionRetryCount more times and calls StopMyService whatever the
            // outcome.
            foreach (NTService tNTService in inNTService.DependentServices)
            {
                // Services that are already Stopped count as success in doStopNTService. A retry
                // pass therefore re-requests only the services still not stopped.
                if (!doStopNTService(tNTService)) tRet = false;
            }
            // True only when every dependent service was already stopped or accepted a stop
            // request without an exception. An empty dependent list also gives true.
            return tRet;
        }

        /// <summary>
        /// サービス強制停止処理
        /// </summary>
        /// <param name="inNTService">NTService</param>
        /// <returns>true = 成功、false = 失敗</returns>
        private bool doStopNTService(NTService inNTService)
        {
            // Both catch blocks convert failures into a false result and an error log, so one
            // failing service cannot break the loop in doStopDependentServices or the retry loop
            // above it.
            try
            {
                // 停止済みの場合
                if (inNTService.Status == NTService.NTServiceStatus.Stopped) return true;

                // Write_Warning(6200, サービスの停止要求を送信します。=<0/>)
                m_UCSLeadingSRVBase.WriteWarningMessage(6200, new string[] { inNTService.ServiceName });

                // サービスの停止
                inNTService.Stop();
                // True here means Stop returned without throwing. This method does not wait for or
                // re-check a Stopped status.
                return true;
            }
            // UserExceptionの場合はログ出力し続行
            catch (UserException tException) 
            {
                // Write_Error(6210, サービスの停止要求に失敗しました。=<0/> 理由=<1/>)
                m_UCSLeadingSRVBase.WriteErrorMessage(6210, new string[] { tException.Message });
                // UserException is logged with its own Message. Any other exception is formatted
                // through UserException.GetExceptionMessage below.
                return false;
            }
            // 想定外の例外の場合は記録
            catch (Exception tException) 
            {
                // Write_Error(6210, サービスの停止要求に失敗しました。=<0/> 理由=<1/>)
                m_UCSLeadingSRVBase.WriteErrorMessage(6210, new string[] { UserException.GetExceptionMessage(tException) });
                // Returning false makes doStopDependentServices report failure, which drives
                // another retry pass after SaveExceptionSleepMilliseconds.
                return false;
            }
        }

        /// <summary>
        /// サービス監視処理
        /// </summary>
        /// <param name="inNow">現在時間</param>
        /// <param name="inServiceName">サービス名</param>
        /// <param name="inServiceController">サービス情報</param>
        /// <param name="inMNTBaseList">送信対象足しこみリスト</param>
        /// <param name="refChangedStatus">状態変更フラグ</param>
        private void doMonitor(UTCDateTime inNow, string inServiceName, System.ServiceProcess.ServiceController inServiceController, List<MNTBase> inMNTBaseList, ref bool refChangedStatus)
        {
            // 監視チェック処理
            CheckMonitorResult tRet = doCheckMonitor(inNow, inServiceName, inServiceController);

            // 送信対象なしの場合は終了
            if (tRet == CheckMonitorResult.NoSend) return;

            // 送信対象ありの場合は足しこむ
            inMNTBaseList.Add(new MNTService(WatcherTypeCode.Service, inServiceController));

            // 状態変更ありの場合は状態変更フラグON
            if (tRet == CheckMonitorResult.ChangedStatus)
            {
                // The flag is only ever raised, never cleared. After the three calls it is true if
                // at least one service returned ChangedStatus, which sends the whole batch
                // directly instead of saving it to files.
                refChangedStatus = true;
            }
        }

        /// <summary>
        /// サービス監視処理
        /// </summary>
        /// <param name="inNow">現在時間</param>
        /// <param name="inServiceName">サービス名</param>
        /// <param name="inServiceController">サービス情報</param>
        /// <returns>CheckMonitorResult</returns>
        private CheckMonitorResult doCheckMonitor(UTCDateTime inNow, string inServiceName, System.ServiceProcess.ServiceController inServiceController)
        {
            // サービス監視テーブルにない場合
            if (m_Event_ServiceMonitor_Instance_Dictionary[inServiceName] == null)
            {
                // サービス未起動は対象外
                if (inServiceController == null) 
                {
                    // If the service is neither in the table nor present, nothing is recorded and
                    // its entry stays null, so the same test runs again on the next pass.
                    return CheckMonitorResult.NoSend;
                }

                // Write_Info(6000, サービスを新規監視対象にしました。=<0/>)
                m_UCSLeadingSRVBase.WriteInformationMessage(6000, new string[] { inServiceName });

                // サービス監視テーブル設定
                m_Event_ServiceMonitor_Instance_Dictionary[inServiceName] = new Event_ServiceMonitor_Instance(inNow, inServiceController);
                // A first sighting counts as a status change. The new service is therefore
                // reported through the direct send path in the same pass.
                return CheckMonitorResult.ChangedStatus;
            }

            // サービス監視で判定処理
            if (inServiceController == null)
            {
                // Write_Warning(6100, サービス監視対象外になりました。=<0/>)
                m_UCSLeadingSRVBase.WriteWarningMessage(6100, new string[] { inServiceName });

                // サービス監視テーブルから削除
                m_Event_ServiceMonitor_Instance_Dictionary[inServiceName] = null;

                // 送信対象なしで終了
                return CheckMonitorResult.NoSend;
            }
            // For a service already in the table and still present, its instance decides between
            // ChangedStatus, Timeout and NoSend, and keeps its own last status and resend
            // deadline.
            return m_Event_ServiceMonitor_Instance_Dictionary[inServiceName].CheckMonitor(inNow, inServiceController);
        }
    }

    /// <summary>
    /// UCSLeadingSRVサービス死活監視イベント中間管理クラス
    /// </summary>
    public class Event_ServiceMonitor_Instance
    {
        // サービス状態管理
        private string m_ServiceName;                               // サービス名
        /// <summary>
        /// Holds the status seen at the previous check. CheckMonitor reports a change only when the
        /// live status differs from this value.
        /// </summary>
        private System.ServiceProcess.ServiceControllerStatus m_BeforeStatus;           // サービスの前回状態
        /// <summary>
        /// The deadline for a periodic report when the status has not changed. It is reset on every
        /// change and on every timeout report.
        /// </summary>
        private UTCDateTime m_NextMonitorTime;                      // サービスの監視送信時間

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="inNow">現在時間</param>
        /// <param name="inServiceController">サービス情報</param>
        public Event_ServiceMonitor_Instance(UTCDateTime inNow, System.ServiceProcess.ServiceController inServiceController)
        {
            // サービス情報を退避
            m_ServiceName = inServiceController.ServiceName;
            // Captured at creation, so the first CheckMonitor compares against the status from the
            // pass that created the instance.
            m_BeforeStatus = inServiceController.Status;

            // 次回の監視送信時間を計算
            SetNextTime(inNow);
        }

        /// <summary>
        /// 次回の監視送信時間を計算
        /// </summary>
        /// <param name="inNow">現在時間</param>
        private void SetNextTime(UTCDateTime inNow)
        {
            // 次回の監視送信時間を設定
            m_NextMonitorTime = new UTCDateTime(inNow.DateTime.AddSeconds(INILeadingSRV.ServiceMonitorSendIntervalSeconds));
        }

        /// <summary>
        /// 監視情報確認処理
        /// </summary>
        /// <param name="inNow">現在時間</param>
        /// <param name="inServiceController">サービス情報</param>
        /// <returns>CheckMonitorResult</returns>
        public CheckMonitorResult CheckMonitor(UTCDateTime inNow, System.ServiceProcess.ServiceController inServiceController)
        {
            // 状態に変更がある場合
            if (m_BeforeStatus != inServiceController.Status)
            {
                // サービス情報を退避
                m_BeforeStatus = inServiceController.Status;

                // 次回の監視送信時間を計算
                SetNextTime(inNow);
                // A change also restarts the periodic timer. For example, with
                // ServiceMonitorSendIntervalSeconds = 300 and a change seen at 10:00:00, the next
                // unchanged report is due at 10:05:00 or later.
                return CheckMonitorResult.ChangedStatus;
            }

            // 監視送信時間前の場合は送信対象外
            if (m_NextMonitorTime.DateTime > inNow.DateTime)
            {
                // The test is strict, so a call exactly at the deadline counts as due and falls
                // through to a Timeout report.
                return CheckMonitorResult.NoSend;
            }

            // 次回の監視送信時間を計算
            SetNextTime(inNow);
            // Timeout adds the service to the batch without raising the change flag. Unless
            // another service changed in the same pass, the batch goes to the monitor message
            // files instead of the direct send.
            return CheckMonitorResult.Timeout;
        }
    }
}
