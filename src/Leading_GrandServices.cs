/*
 * Finds three Windows services by their configured names, starts or stops them, and waits out
 * their pending states. Start runs agent, condition, then watch; Stop runs them in reverse, watch
 * first. Both routes poll the ServiceController status and hand any pending state to one wait
 * loop. That loop logs an error after a first time limit and then kills the service's processes at
 * each second time limit. Every loop quits as soon as the service base reports StopRequested.
 */
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;
//
using lorrevia.com.Bridge.Common;
using lorrevia.com.UCS.Common;
using lorrevia.com.UCS.Leading;
//
namespace lorrevia.com.UCS.CentralUnit
{
	public class Leading_GrandServices
	{
		//----------------------------------------------------------------------
		//
		//		Valiables
		//
		//----------------------------------------------------------------------
		#region Valiables...
		//
		private UCSLeadingSRVBase m_UCSLeadingSRVBase;
		/// <summary>
		/// Controllers found in the constructor; none of them is null once construction succeeds.
		/// </summary>
		private System.ServiceProcess.ServiceController m_UCSWatchService;
		private System.ServiceProcess.ServiceController m_UCSAgentService;
		private System.ServiceProcess.ServiceController m_UCSConditionService;
		//
		#endregion
		//----------------------------------------------------------------------
		//
		//		トランザクション
		//
		//----------------------------------------------------------------------
		#region トランザクション...
		//
		/// <summary>
		/// Get UCSWatchService
		/// </summary>
		public System.ServiceProcess.ServiceController UCSWatchService
		{ get { return m_UCSWatchService; } }
		//
		/// <summary>
		/// Get UCSAgentService
		/// </summary>
		public System.ServiceProcess.ServiceController UCSAgentService
		{ get { return m_UCSAgentService; } }
		//
		/// <summary>
		/// Get UCSConditionService
		/// </summary>
		public System.ServiceProcess.ServiceController UCSConditionService
		{ get { return m_UCSConditionService; } }
		//
		#endregion
		//----------------------------------------------------------------------
		//
		//		public プロシージャ
		//
		//----------------------------------------------------------------------
		#region パブリック プロシージャ...
		//
		/// <summary>
		/// セントラル管理サービスを初期化する。
		/// </summary>
		public Leading_GrandServices(UCSLeadingSRVBase inUCSLeadingSRVBase)
		{
			m_UCSLeadingSRVBase = inUCSLeadingSRVBase;
			// The constructor refuses to build an instance when any of the three services is
			// missing, throwing a UserException that names the first one checked and not found.
			GetGrandServices(out m_UCSWatchService, out m_UCSAgentService, out m_UCSConditionService);
			//
			if (m_UCSWatchService == null) {
				throw new UserException("Not Found " + UCSEnvironments.WatchServiceName);
			}
			if (m_UCSAgentService == null) {
				throw new UserException("Not Found " + UCSEnvironments.AgentServiceName);
			}
			if (m_UCSConditionService == null) {
				throw new UserException("Not Found " + UCSEnvironments.ConditionServiceName);
			}
		}
		//
		public static void GetGrandServices(out System.ServiceProcess.ServiceController outUCSWatchService, out System.ServiceProcess.ServiceController outUCSAgentService, out System.ServiceProcess.ServiceController outUCSConditionService)
		{
			// Outputs start as null, so a service that is not installed comes back null. If two
			// controllers share a name, the last one wins.
			outUCSWatchService = null;
			outUCSAgentService = null;
			outUCSConditionService = null;
			foreach (System.ServiceProcess.ServiceController ServiceController in NTService.GetServiceControllers()) {
				if (ServiceController.ServiceName == UCSEnvironments.WatchServiceName) {
					outUCSWatchService = ServiceController;
				} else if (ServiceController.ServiceName == UCSEnvironments.AgentServiceName) {
					outUCSAgentService = ServiceController;
				} else if (ServiceController.ServiceName == UCSEnvironments.ConditionServiceName) {
					outUCSConditionService = ServiceController;
				}
			}
		}
		//
		/// <summary>
		/// セントラル管理サービスを起動する。
		/// </summary>
		public void Start()
		{
			Start(true, true, true);
		}
		//
		/// <summary>
		/// セントラル管理サービスを起動する。
		/// </summary>
		public void Start(bool inStartUCSWatchService, bool inStartUCSAgentService, bool inStartUCSConditionService)
		{
			// Agent and condition start before the watch service; each flag skips only its own
			// service.
			if (inStartUCSAgentService) {
				StartService(m_UCSAgentService, m_UCSLeadingSRVBase.GetAgentArguments());
			}
			if (inStartUCSConditionService) {
				StartService(m_UCSConditionService, m_UCSLeadingSRVBase.GetConditionArguments());
			}
			if (inStartUCSWatchService) {
				StartService(m_UCSWatchService, m_UCSLeadingSRVBase.GetWatchArguments());
			}
		}
		//
		/// <summary>
		/// 指定したサービスを起動する。
		/// </summary>
		public void StartService(ServiceController inService, string[] inArguments)
		{
			// Refresh is needed because ServiceController keeps the last Status until it is
			// refreshed.
			inService.Refresh();
			if (inService.Status == ServiceControllerStatus.Running) {
				return;
			} else if (inService.Status == ServiceControllerStatus.StartPending) {
				doPendingProcess(inService, INILeadingSRV.ServiceStartPendingAlarm1Seconds, INILeadingSRV.ServiceStartPendingAlarm2Seconds);
			} else if (inService.Status == ServiceControllerStatus.StopPending) {
				doPendingProcess(inService, INILeadingSRV.ServiceStopPendingAlarm1Seconds, INILeadingSRV.ServiceStopPendingAlarm2Seconds);
			}
			if (inService.Status == ServiceControllerStatus.Running) {
				return;
			}
			// Start is sent with the arguments the service base supplies for this service.
			m_UCSLeadingSRVBase.WriteInformationMessage(4210, inService.ServiceName);
			inService.Start(inArguments);
			// This busy-polls without sleeping until the service reports StartPending, Running or
			// Stopped; a service that failed at once is left to doPendingProcess, which logs its stop.
			while (true) {
				if (m_UCSLeadingSRVBase.StopRequested) {
					return;
				}
				inService.Refresh();
				if (inService.Status == System.ServiceProcess.ServiceControllerStatus.StartPending || inService.Status == System.ServiceProcess.ServiceControllerStatus.Stopped) {
					break;
				} else if (inService.Status == System.ServiceProcess.ServiceControllerStatus.Running) {
					return;
				}
			}
			// From StartPending or Stopped, the shared wait loop applies the start alarms and logs
			// the outcome.
			doPendingProcess(inService, INILeadingSRV.ServiceStartPendingAlarm1Seconds, INILeadingSRV.ServiceStartPendingAlarm2Seconds);
		}
		//
		/// <summary>
		/// セントラル管理サービスを停止する。
		/// </summary>
		public void Stop()
		{
			// The three stop results are discarded.
			Stop(out bool _, out bool _, out bool _);
		}
		//
		/// <summary>
		/// セントラル管理サービスを停止する。
		/// </summary>
		public void Stop(out bool outStopUCSWatchService, out bool outStopUCSAgentService, out bool outStopUCSConditionService)
		{
			// Stop order is watch, condition, agent, the reverse of Start. Each out value is true
			// only when Stop was actually sent to that service.
			outStopUCSWatchService = doStop(m_UCSWatchService);
			outStopUCSConditionService = doStop(m_UCSConditionService);
			outStopUCSAgentService = doStop(m_UCSAgentService);
		}
		//
		private bool doStop(ServiceController inService)
		{
			inService.Refresh();
			if (inService.Status == ServiceControllerStatus.Stopped) {
				return false;
			} else if (inService.Status == ServiceControllerStatus.StartPending) {
				doPendingProcess(inService, INILeadingSRV.ServiceStartPendingAlarm1Seconds, INILeadingSRV.ServiceStartPendingAlarm2Seconds);
			}
			if (inService.Status == ServiceControllerStatus.Stopped) {
				return false;
			}
			inService.Stop();
			m_UCSLeadingSRVBase.WriteWarningMessage(4220, inService.ServiceName);
			// Polls without sleeping until StopPending or Stopped. A stop request from the service
			// base ends the wait but still returns true, because Stop was already sent.
			while (true) {
				if (m_UCSLeadingSRVBase.StopRequested) {
					return true;
				}
				inService.Refresh();
				if (inService.Status == ServiceControllerStatus.StopPending) {
					break;
				} else if (inService.Status == ServiceControllerStatus.Stopped) {
					return true;
				}
			}
			// The wait uses the stop alarms; true is returned whatever the wait's outcome.
			doPendingProcess(inService, INILeadingSRV.ServiceStopPendingAlarm1Seconds, INILeadingSRV.ServiceStopPendingAlarm2Seconds);
			return true;
		}
		//
		//----------------------------------------------------------------------
		//		private プロシージャ
		//----------------------------------------------------------------------
		private void doPendingProcess(ServiceController inService, int inAlarm1Seconds, int inAlarm2Seconds)
		{
			// Two-stage timer. Once inAlarm1Seconds pass, an error is logged and the clock
			// restarts; after that, each time inAlarm2Seconds pass, the service's processes are
			// killed and the clock restarts again. For example, with 30 and 60 the error comes
			// near 30 seconds and kills near 90 and 150, until the status turns Running or
			// Stopped.
			bool bAlarm1 = false;
			UTCDateTime StartTime = UTCDateTime.NowDateTime;
			while (true) {
				// Sleeping first gives the service one interval before the first check.
				System.Threading.Thread.Sleep(BRGEnvironments.DefaultServiceSleepIntervalMilliSeconds);
				if (m_UCSLeadingSRVBase.StopRequested) {
					break;
				}
				inService.Refresh();
				if (inService.Status == ServiceControllerStatus.Running) {
					m_UCSLeadingSRVBase.WriteInformationMessage(4230, inService.ServiceName);
					break;
				} else if (inService.Status == ServiceControllerStatus.Stopped) {
					m_UCSLeadingSRVBase.WriteWarningMessage(4240, inService.ServiceName);
					break;
				}
				UTCDateTime NowTime = UTCDateTime.NowDateTime;
				System.TimeSpan TimeSpan = NowTime.DateTime - StartTime.DateTime;
				if (bAlarm1) {
					if (TimeSpan.TotalSeconds >= inAlarm2Seconds) {
						doKillProcess(inService);
						StartTime = NowTime;
					}
				} else {
					if (TimeSpan.TotalSeconds >= inAlarm1Seconds) {
						bAlarm1 = true;
						m_UCSLeadingSRVBase.WriteErrorMessage(4250, inService.Status.ToString(), inService.ServiceName);
						StartTime = NowTime;
					}
				}
			}
		}
		//
		private void doKillProcess(ServiceController inService)
		{
			// Every process with the mapped name is killed, not just one, and the number killed is
			// logged.
			string ProcessName = doGetProcessName(inService);
			try {
				Process[] Processes = System.Diagnostics.Process.GetProcessesByName(ProcessName);
				if (Processes.Length == 0) {
					m_UCSLeadingSRVBase.WriteErrorMessage(4260, inService.Status.ToString(), inService.ServiceName, ProcessName);
				} else {
					foreach (System.Diagnostics.Process Process in Processes) {
						Process.Kill();
					}
					m_UCSLeadingSRVBase.WriteErrorMessage(4270, inService.Status.ToString(), inService.ServiceName, ProcessName, Processes.Length.ToString("#,##0"));
				}
			} catch (System.Exception ex) {
				m_UCSLeadingSRVBase.WriteErrorMessage(4280, inService.Status.ToString(), inService.ServiceName, ProcessName, UserException.GetExceptionMessage(ex));
			}
		}
		//
		private string doGetProcessName(ServiceController inService)
		{
			// Any controller other than the watch and agent services maps to the condition process
			// name.
			if (inService.ServiceName == UCSEnvironments.WatchServiceName) {
				return "UCSWatchSRV";
			} else if (inService.ServiceName == UCSEnvironments.AgentServiceName) {
				return "UCSAgentSRV";
			} else {
				return "UCSConditionSRV";
			}
		}
		//
		#endregion
	}
}
