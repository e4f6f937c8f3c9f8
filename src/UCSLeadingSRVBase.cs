/**
 * @file   UCSLeadingSRVBase.cs
 * @brief  UCSLeadingSRVサービスベースクラスソースファイル
 */

using System;
using System.IO;
using System.Threading;

using lorrevia.com.Bridge.Common;                // BRGLogWriter, BRGResource, BRGEnvironments, UTCDateTime, UserException
using lorrevia.com.UCS.Common;                   // UCSEnvironments
using lorrevia.com.UCS.Monitor;                  // MNTBase
using lorrevia.com.UCS.Agent;                    // AGTBase

namespace lorrevia.com.UCS.CentralUnit
{
    /// <summary>
    /// UCSLeadingSRVサービスベースクラス
    /// </summary>
    public class UCSLeadingSRVBase : System.ServiceProcess.ServiceBase
    {
        // サービス制御
        private volatile bool m_StopRequested;                              // 停止要求
        /// <summary>
        /// Set in OnStart; stays false until the service has started.
        /// </summary>
        private bool m_QuickStart;                                          // クイックスタート
        /// <summary>
        /// Starts as an empty array, and OnStart replaces a null argument list with an empty one,
        /// so the Get...Arguments methods never return null.
        /// </summary>
        private string[] m_Arguments = new string[0];                       // 開始時指定引数
        /// <summary>
        /// Null until OnStart runs, which doStopWorker checks.
        /// </summary>
        private Thread m_WorkerThread;                                      // ワーカースレッド

        // 管理クラス
        private Leading_GrandServices m_Leading_GrandServices;              // サービスBOX下サービス管理
        /// <summary>
        /// Both managers are created in OnStart with this instance; their properties return null
        /// before then.
        /// </summary>
        private Leading_CloudSetting m_Leading_CloudSetting;                // クラウド連携設定
        /// <summary>
        /// Loaded once in the constructor and shared by the log writer and by callers that build
        /// message text through MyResource.
        /// </summary>
        private BRGResource m_MyResource;                                   // メッセージリソース
        private BRGLogWriter m_BRGLogWriter;                                // ログ出力

        /// <summary>
        /// エントリポイント
        /// </summary>
        public static void Main()
        {
            // サービス実行
            System.ServiceProcess.ServiceBase.Run(new UCSLeadingSRVBase());
        }

        /// <summary>
        /// UCSLeadingSRVサービスベースクラスコンストラクタ
        /// </summary>
        public UCSLeadingSRVBase()
        {
            // ServiceName must be set before the log writer is created, because the writer
            // receives it as its log name.
            ServiceName = UCSEnvironments.LeadingServiceName;
            // The message file is looked up directly in the install folder.
            m_MyResource = new BRGResource(Path.Combine(UCSEnvironments.BRGEnvironments.InstallFolderPath, "UCSLeadingSRV.msg"));
            m_BRGLogWriter = new BRGLogWriter(ServiceName, m_MyResource);
        }

        /// <summary>
        /// 停止要求
        /// </summary>
        public bool StopRequested
        {
            // The field is volatile, so the worker loop sees a stop request made on another
            // thread.
            get { return m_StopRequested; }
        }

        /// <summary>
        /// クイックスタート(開始時指定引数にQuickStart)
        /// </summary>
        public bool QuickStart
        {
            get { return m_QuickStart; }
        }

        /// <summary>
        /// サービスBOX下サービス管理
        /// </summary>
        public Leading_GrandServices Leading_GrandServices
        {
            get { return m_Leading_GrandServices; }
        }

        /// <summary>
        /// クラウド連携設定
        /// </summary>
        public Leading_CloudSetting Leading_CloudSetting
        {
            get { return m_Leading_CloudSetting; }
        }

        /// <summary>
        /// ログ出力
        /// </summary>
        public BRGLogWriter BRGLogWriter
        {
            get { return m_BRGLogWriter; }
        }

        /// <summary>
        /// メッセージリソース
        /// </summary>
        public BRGResource MyResource
        {
            get { return m_MyResource; }
        }

        /// <summary>
        /// 情報ログ出力
        /// </summary>
        /// <param name="inID">メッセージID</param>
        /// <param name="inParameters">パラメータ</param>
        public void WriteInformationMessage(int inID, params string[] inParameters)
        {
            // With params, a call that passes only an ID sends an empty parameter array, and every
            // placeholder in the message text is filled with an empty string.
            m_BRGLogWriter.Write("INFO", inID, inParameters);
        }

        /// <summary>
        /// 警告ログ出力
        /// </summary>
        /// <param name="inID">メッセージID</param>
        /// <param name="inParameters">パラメータ</param>
        public void WriteWarningMessage(int inID, params string[] inParameters)
        {
            m_BRGLogWriter.Write("WARN", inID, inParameters);
        }

        /// <summary>
        /// エラーログ出力
        /// </summary>
        /// <param name="inID">メッセージID</param>
        /// <param name="inParameters">パラメータ</param>
        public void WriteErrorMessage(int inID, params string[] inParameters)
        {
            m_BRGLogWriter.Write("ERROR", inID, inParameters);
        }

        /// <summary>
        /// 監視センターへの直接送信
        /// </summary>
        /// <param name="inMNTBases">監視メッセージ</param>
        /// <returns>AGTBase.MonitorResult</returns>
        public AGTBase.MonitorResult WriteMonitorDirect(MNTBase[] inMNTBases)
        {
            // Delegates straight to the static AGTBase method; no state of this instance is used.
            return AGTBase.WriteMonitorDirect(inMNTBases);
        }

        /// <summary>
        /// 監視センターへの直接送信
        /// </summary>
        /// <param name="inMessage">メッセージ{ ID, テキスト }</param>
        /// <returns>AGTBase.MonitorResult</returns>
        public AGTBase.MonitorResult WriteMonitorDirect(string[] inMessage)
        {
            return AGTBase.WriteMonitorDirect(inMessage);
        }

        /// <summary>
        /// UCSWatchService開始時指定引数(自サービスの開始時指定引数)
        /// </summary>
        public string[] GetWatchArguments()
        {
            // All three Get...Arguments methods return the same array object, so a change a caller
            // makes to it shows through the other two.
            return m_Arguments;
        }

        /// <summary>
        /// UCSAgentService開始時指定引数(自サービスの開始時指定引数)
        /// </summary>
        public string[] GetAgentArguments()
        {
            return m_Arguments;
        }

        /// <summary>
        /// UCSConditionService開始時指定引数(自サービスの開始時指定引数)
        /// </summary>
        public string[] GetConditionArguments()
        {
            return m_Arguments;
        }

        /// <summary>
        /// 自サービスの停止要求: ワーカースレッドから呼ばれるため、停止を待たない
        /// </summary>
        public void StopMyService()
        {
            // Stop runs OnStop, which joins the worker thread. Queuing it lets the worker return
            // first, so the Join can complete.
            ThreadPool.QueueUserWorkItem(delegate { Stop(); });
        }

        /// <summary>
        /// サービス開始処理
        /// </summary>
        /// <param name="inArgs">開始時指定引数</param>
        protected override void OnStart(string[] inArgs)
        {
            // 引数退避
            m_Arguments = inArgs ?? new string[0];
            // Matches only an argument that is exactly "QuickStart", case-sensitive; "quickstart"
            // or "/QuickStart" are not recognised.
            m_QuickStart = Array.IndexOf(m_Arguments, "QuickStart") >= 0;

            // 管理クラス作成
            m_Leading_GrandServices = new Leading_GrandServices(this);
            // Both managers must exist before the worker starts, because the startup steps reach
            // them through this instance's properties.
            m_Leading_CloudSetting = new Leading_CloudSetting(this);

            // ワーカースレッド開始
            m_WorkerThread = new Thread(doWork);
            // OnStart returns as soon as the thread starts, so the service reports running while
            // the startup steps in doWork are still under way.
            m_WorkerThread.Start();
        }

        /// <summary>
        /// サービス停止処理
        /// </summary>
        protected override void OnStop()
        {
            // ワーカースレッド停止
            doStopWorker();

            // サービス停止通知
            using (Event_Stop tEvent_Stop = new Event_Stop(this))
            {
                // Sent only after the worker has ended, so no cycle runs while the stop message
                // goes out.
                tEvent_Stop.SendStopMessage();
            }
        }

        /// <summary>
        /// サーバシャットダウン処理
        /// </summary>
        protected override void OnShutdown()
        {
            // ワーカースレッド停止
            doStopWorker();

            // サーバシャットダウン通知
            using (Event_Stop tEvent_Stop = new Event_Stop(this))
            {
                // Same order as OnStop, but the shutdown message is sent instead of the stop
                // message.
                tEvent_Stop.SendShutdownMessage();
            }
        }

        /// <summary>
        /// ワーカースレッド停止: 停止要求を出し、終了を待つ
        /// </summary>
        private void doStopWorker()
        {
            // Set before the Join: the loop exits only after its current cycle and sleep, so
            // stopping can take up to one cycle plus one sleep interval.
            m_StopRequested = true;
            // The Join is skipped on the worker thread itself, which would wait on itself forever,
            // and when OnStart never created a thread.
            if (m_WorkerThread != null && m_WorkerThread != Thread.CurrentThread) m_WorkerThread.Join();
        }

        /// <summary>
        /// ワーカースレッド: 起動処理の後、停止要求まで周期処理
        /// </summary>
        private void doWork()
        {
            // 起動処理(失敗時は自サービスを停止)
            try
            {
                // The using block disposes Event_Start whether the steps finish or throw.
                using (Event_Start tEvent_Start = new Event_Start(this))
                {
                    // The steps run in this fixed order, and the first exception skips all the
                    // remaining ones, including the start message.
                    tEvent_Start.GetInstanceID();
                    tEvent_Start.CloudSetting();
                    tEvent_Start.StopService();
                    tEvent_Start.SetReady();
                    tEvent_Start.StartService();
                    tEvent_Start.SendStartMessage();
                }
            }
            catch (Exception tException)
            {
                // Write_Error(9980, サービス処理中に例外が発生しました。理由=<0/>)
                WriteErrorMessage(9980, UserException.GetExceptionMessage(tException));
                // A startup failure stops the whole service, and the periodic loop never runs.
                StopMyService();
                // Ending the worker here lets OnStop's Join return.
                return;
            }

            // 周期処理
            Event_ServiceControl tEvent_ServiceControl = new Event_ServiceControl(this);
            // Both event objects are created once and reused every cycle, so whatever they hold
            // carries over between cycles.
            Event_ServiceMonitor tEvent_ServiceMonitor = new Event_ServiceMonitor(this);
            // The flag is checked once per cycle, so a stop request takes effect only at the next
            // check.
            while (!m_StopRequested)
            {
                // 想定外例外時はログ出力し続行
                try
                {
                    // One timestamp is shared by the three control steps, so they all judge
                    // against the same moment.
                    UTCDateTime tNow = UTCDateTime.NowDateTime;
                    // An exception in any step skips the later steps of that cycle only; the next
                    // cycle starts again from ServiceCheck.
                    tEvent_ServiceControl.ServiceCheck(tNow);
                    tEvent_ServiceControl.CloudSetting(tNow);
                    tEvent_ServiceControl.ServiceRestart(tNow);
                    tEvent_ServiceMonitor.Monitor();
                }
                catch (Exception tException)
                {
                    // Write_Error(9980, サービス処理中に例外が発生しました。理由=<0/>)
                    WriteErrorMessage(9980, UserException.GetExceptionMessage(tException));
                }
                // The sleep sits outside the try, so it also runs after a failed cycle and a
                // repeating exception cannot spin the loop. The cycle period is the work time plus
                // this interval.
                Thread.Sleep(BRGEnvironments.DefaultServiceSleepIntervalMilliSeconds);
            }
        }
    }
}
