/**
 * @file   ServiceProcess.cs
 * @brief  スタンドイン: Windowsサービスマネージャ(System.ServiceProcess)の代替。
 *         このマシンにはサービスマネージャがないため、インストールフォルダのSCM/に
 *         登録(<ServiceName>.service)と状態(<ServiceName>.pid, <ServiceName>.status)を置き、
 *         実プロセスの起動とSIGTERMで同じ働きをする。本サービスが呼ぶメンバーのみ。
 */

using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using lorrevia.com.Bridge.Common;                // INIFile
using lorrevia.com.UCS.Common;                   // UCSEnvironments

namespace System.ServiceProcess
{
    /// <summary>
    /// サービス状態
    /// </summary>
    public enum ServiceControllerStatus
    {
        /// <summary>
        /// Only the four start and stop states exist here; the real enum also has ContinuePending,
        /// PausePending and Paused, so this stub never reports a paused service.
        /// </summary>
        Stopped = 1,
        StartPending,
        StopPending,
        Running
    }

    /// <summary>
    /// サービス制御クラス
    /// </summary>
    public class ServiceController
    {
        private string m_ServiceName;                                       // サービス名
        private ServiceControllerStatus m_Status;                           // 最後のRefresh時の状態

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="inServiceName">サービス名</param>
        public ServiceController(string inServiceName)
        {
            m_ServiceName = inServiceName;
            Refresh();
        }

        /// <summary>
        /// サービス名
        /// </summary>
        public string ServiceName
        {
            get { return m_ServiceName; }
        }

        /// <summary>
        /// 最後のRefresh時の状態
        /// </summary>
        public ServiceControllerStatus Status
        {
            // A name with no registration reads as Stopped in this stub, while the real Status
            // throws InvalidOperationException for a service that does not exist.
            get { return m_Status; }
        }

        /// <summary>
        /// このサービスに依存するサービス
        /// </summary>
        public ServiceController[] DependentServices
        {
            get { return GetServices().Where(t => doGetRegistry(t.ServiceName).Get("DependsOn", string.Empty) == m_ServiceName).ToArray(); }
        }

        /// <summary>
        /// 状態の再取得: pidファイルがないかそのプロセスがなければ停止、あれば.statusの状態
        /// </summary>
        public void Refresh()
        {
            m_Status = ServiceControllerStatus.Stopped;
            string tPid = doReadState(".pid");
            if (tPid == null || !doIsAlive(tPid)) return;
            if (!Enum.TryParse(doReadState(".status"), out m_Status)) m_Status = ServiceControllerStatus.StartPending;
        }

        /// <summary>
        /// サービス開始
        /// </summary>
        /// <param name="inArguments">開始時指定引数</param>
        /// <exception cref="InvalidOperationException">未登録または停止中でない場合</exception>
        public void Start(string[] inArguments)
        {
            string tProgram = doGetRegistry(m_ServiceName).Get("Program", string.Empty);
            if (tProgram.Length == 0) throw new InvalidOperationException("Service not registered: " + m_ServiceName);
            Refresh();
            if (m_Status != ServiceControllerStatus.Stopped) throw new InvalidOperationException("Service is " + m_Status + ": " + m_ServiceName);

            string tHome = UCSEnvironments.BRGEnvironments.InstallFolderPath;
            doWriteState(".status", ServiceControllerStatus.StartPending.ToString());
            ProcessStartInfo tStartInfo = new ProcessStartInfo(Path.Combine(tHome, tProgram));
            foreach (string tArgument in inArguments ?? new string[0]) tStartInfo.ArgumentList.Add(tArgument);
            tStartInfo.Environment["UCS_HOME"] = tHome;
            tStartInfo.Environment["UCS_SERVICE_NAME"] = m_ServiceName;
            using (Process tProcess = Process.Start(tStartInfo))
            {
                doWriteState(".pid", tProcess.Id.ToString());
            }
        }

        /// <summary>
        /// サービス停止要求(SIGTERM)
        /// </summary>
        /// <exception cref="InvalidOperationException">停止中の場合</exception>
        public void Stop()
        {
            // Services that depend on this one are left running here; the real Stop stops those
            // dependent services before this one.
            Refresh();
            if (m_Status == ServiceControllerStatus.Stopped) throw new InvalidOperationException("Service is Stopped: " + m_ServiceName);
            doWriteState(".status", ServiceControllerStatus.StopPending.ToString());
            if (kill(int.Parse(doReadState(".pid")), 15) != 0) throw new InvalidOperationException("SIGTERM failed: " + m_ServiceName);
        }

        /// <summary>
        /// 登録済みの全サービス
        /// </summary>
        public static ServiceController[] GetServices()
        {
            string tFolderPath = UCSEnvironments.BRGEnvironments.SCMFolderPath;
            if (!Directory.Exists(tFolderPath)) return new ServiceController[0];
            return Directory.GetFiles(tFolderPath, "*.service").OrderBy(t => t, StringComparer.Ordinal)
                .Select(t => new ServiceController(Path.GetFileNameWithoutExtension(t))).ToArray();
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int inPid, int inSignal);

        private static INIFile doGetRegistry(string inServiceName)
        {
            return new INIFile(Path.Combine(UCSEnvironments.BRGEnvironments.SCMFolderPath, inServiceName + ".service"));
        }

        private static bool doIsAlive(string inPid)
        {
            // 終了済み(ゾンビ)のプロセスは停止とみなす
            try
            {
                string tStat = File.ReadAllText("/proc/" + inPid.Trim() + "/stat");
                return tStat[tStat.LastIndexOf(')') + 2] != 'Z';
            }
            catch (IOException)
            {
                return false;
            }
        }

        private string doReadState(string inExtension)
        {
            string tPath = Path.Combine(UCSEnvironments.BRGEnvironments.SCMFolderPath, m_ServiceName + inExtension);
            return File.Exists(tPath) ? File.ReadAllText(tPath).Trim() : null;
        }

        private void doWriteState(string inExtension, string inText)
        {
            ServiceBase.WriteState(m_ServiceName, inExtension, inText);
        }
    }

    /// <summary>
    /// サービスベースクラス: Runはサービスマネージャの代わりにシグナルで停止(SIGTERM, SIGINT)と
    /// シャットダウン通知(SIGQUIT)を受ける
    /// </summary>
    public class ServiceBase
    {
        private int m_Stopping;                                             // 停止処理開始済み
        private ManualResetEventSlim m_Stopped = new ManualResetEventSlim(); // 停止完了

        /// <summary>
        /// サービス名
        /// </summary>
        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] inArgs) { }

        protected virtual void OnStop() { }

        /// <summary>
        /// The stub has no CanShutdown property and calls OnShutdown on every SIGQUIT, whereas the
        /// real class calls OnShutdown only when CanShutdown is true.
        /// </summary>
        protected virtual void OnShutdown() { }

        /// <summary>
        /// サービス停止(OnStopを呼ぶ)
        /// </summary>
        public void Stop()
        {
            doStop(false);
        }

        /// <summary>
        /// サービス実行: 開始し、停止されるまで戻らない
        /// </summary>
        /// <param name="inService">サービス</param>
        public static void Run(ServiceBase inService)
        {
            WriteState(inService.ServiceName, ".pid", Environment.ProcessId.ToString());
            WriteState(inService.ServiceName, ".status", ServiceControllerStatus.StartPending.ToString());
            using (PosixSignalRegistration tTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, t => inService.doSignal(t, false)))
            using (PosixSignalRegistration tInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, t => inService.doSignal(t, false)))
            using (PosixSignalRegistration tQuit = PosixSignalRegistration.Create(PosixSignal.SIGQUIT, t => inService.doSignal(t, true)))
            {
                try
                {
                    inService.OnStart(Environment.GetCommandLineArgs().Skip(1).ToArray());
                }
                catch
                {
                    WriteState(inService.ServiceName, ".status", ServiceControllerStatus.Stopped.ToString());
                    throw;
                }
                WriteState(inService.ServiceName, ".status", ServiceControllerStatus.Running.ToString());
                inService.m_Stopped.Wait();
            }
        }

        /// <summary>
        /// SCM/の状態ファイル書き込み
        /// </summary>
        internal static void WriteState(string inServiceName, string inExtension, string inText)
        {
            string tFolderPath = UCSEnvironments.BRGEnvironments.SCMFolderPath;
            Directory.CreateDirectory(tFolderPath);
            File.WriteAllText(Path.Combine(tFolderPath, inServiceName + inExtension), inText);
        }

        private void doSignal(PosixSignalContext inContext, bool inShutdown)
        {
            inContext.Cancel = true;
            ThreadPool.QueueUserWorkItem(delegate { doStop(inShutdown); });
        }

        private void doStop(bool inShutdown)
        {
            if (Interlocked.Exchange(ref m_Stopping, 1) != 0) return;
            WriteState(ServiceName, ".status", ServiceControllerStatus.StopPending.ToString());
            try
            {
                if (inShutdown) OnShutdown(); else OnStop();
            }
            finally
            {
                WriteState(ServiceName, ".status", ServiceControllerStatus.Stopped.ToString());
                m_Stopped.Set();
            }
        }
    }
}
