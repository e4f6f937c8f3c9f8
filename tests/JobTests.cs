/*
 * Runs each job of the leading service once against a Home fixture and checks what the job leaves
 * behind in the INI, Status, Central and Monitor files, the service statuses and the log codes.
 * Most tests build a Service, mark it Ready(), start the companions through Leading_GrandServices
 * where the job needs them, and then call one job with a time from Home.At. The times 61 and 301
 * are one past the 60- and 300-second interval defaults that INILeadingSRV gives.
 */
using lorrevia.com.Bridge.Common;
using lorrevia.com.UCS.CentralUnit;
using Xunit;

/// <summary>One test for each job of the service.</summary>
public class JobTests
{
    static readonly string[] Companions = { Home.Watch, Home.Agent, Home.Condition };

    [Fact]
    public void Start_StartsTheCompanionsSavesReadyAndSendsTheStartNotice()
    {
        using Home home = new Home();
        Service service = new Service();
        // ServiceBase.Run blocks until the service stops, so it runs on its own thread and the
        // test waits for log code 3991 before it checks anything.
        Thread host = new Thread(() => System.ServiceProcess.ServiceBase.Run(service));
        host.Start();
        Home.WaitFor(() => home.Log.Contains(" 3991 "));

        Assert.All(Companions, name => Assert.Equal("Running", home.Status(name)));
        Assert.Contains("Ready=True", home.Read("INI/INILeadingReady.ini"));
        Assert.Contains("\tMessage\t3990\t", home.Read("Central/O1/Monitor/N1.txt"));
        // Stopping the service lets ServiceBase.Run return, so Join can end and the final status
        // can be read.
        service.Stop();
        host.Join();
        Assert.Equal("Stopped", home.Status("UCSLeadingService"));
    }

    /// <summary>
    /// Each row gives the node type, the metadata path and two lines expected in
    /// INI/INIInstanceENV.ini, with %M% replaced by the node instance name made from the machine
    /// name. A failed cloud fetch is expected to fall back to &lt;machine&gt;_InstanceID with
    /// Attribute_Error=True, and a Server node takes the machine name.
    /// </summary>
    [Theory]
    [InlineData("Cloud_AmazonWebService", "aws", "AmazonInstanceID=i-0abc", "NodeInstanceName=i-0abc")]
    [InlineData("Cloud_Azure", "azure", "AzureInstanceID=vm-1", "NodeInstanceName=vm-1")]
    [InlineData("Cloud_AmazonWebService", "closed", "AmazonInstanceID=%M%_InstanceID", "Attribute_Error=True")]
    [InlineData("Server", "aws", "NodeInstanceName=%M%", "WindowsSID=")]
    public void InstanceID_IsTakenFromTheCloudOrTheComputer(string nodeType, string path, string expected1, string expected2)
    {
        using Home home = new Home("AgentNodeType=" + nodeType);
        using Metadata metadata = new Metadata(request =>
            request.Url.AbsolutePath == "/aws" ? "i-0abc" : request.Headers["Metadata"] == "true" ? "vm-1" : null);
        // The closed case points at port 9 on loopback, a URL the test expects to fail;
        // MaximumRetryCount=0 keeps that to a single attempt.
        string url = path == "closed" ? "http://127.0.0.1:9/" : metadata.Url + path;
        home.Write("INI/INIInstanceConditionENV_Amazon.ini", "URL2InstanceID=" + url + "\nMaximumRetryCount=0");
        home.Write("INI/INIInstanceConditionENV_Azure.ini", "URL2InstanceID=" + url);

        new Event_Start(new Service()).GetInstanceID();

        string saved = home.Read("INI/INIInstanceENV.ini");
        string machine = NodeInstanceID_Common.GetNodeInstanceName(Environment.MachineName);
        Assert.Contains(expected1.Replace("%M%", machine), saved);
        Assert.Contains(expected2.Replace("%M%", machine), saved);
        Assert.Matches("NodeInstanceID=[0-9A-F]{32}", saved);
        Assert.Contains("NodeID=N1", saved);
    }

    [Fact]
    public void ServiceCheck_MarksAKilledCompanionAborted()
    {
        using Home home = new Home();
        Service service = new Service().Ready();
        service.Leading_GrandServices.Start();
        System.Diagnostics.Process agent = home.Process(Home.Agent);
        // The agent is dead before the check, so only it is expected to turn Abort with AbortCount
        // 1, while Watch stays Running.
        agent.Kill();
        agent.WaitForExit();

        new Event_ServiceControl(service).ServiceCheck(Home.At(61));

        Assert.Contains("LastStatus=Abort", home.Read("Status/UCSAgentService.ini"));
        Assert.Contains("AbortCount=1", home.Read("Status/UCSAgentService.ini"));
        Assert.Contains("LastStatus=Running", home.Read("Status/UCSWatchService.ini"));
        Assert.Contains(" 5010 ", home.Log);
    }

    [Fact]
    public void ServiceRestart_StartsAnAbortedCompanionAgainUpToTheMaximum()
    {
        using Home home = new Home();
        // AbortCount=3 is still restarted here, while RuleTests shows that 4 is left alone; the
        // old close time keeps any wait after closing out of the way.
        home.Write("Status/UCSConditionService.ini", "LastStatus=Abort\nAbortCount=3\nServiceCloseTime=2026-01-01T00:00:00Z");
        Service service = new Service().Ready();

        new Event_ServiceControl(service).ServiceRestart(Home.At(61));

        Assert.Equal("Running", home.Status(Home.Condition));
        Assert.Contains("LastStatus=Running", home.Read("Status/UCSConditionService.ini"));
        Assert.Equal("", home.Status(Home.Watch));
    }

    [Fact]
    public void CloudSetting_Web_SavesChangedSetsAndImportsTheUpload()
    {
        using Home home = new Home();
        // In each central file the first line is the define number and the rest are tab-separated
        // rows; the nine node columns match the nine arrays of
        // INIDefineUp.Save_ErrorCondition_Node.
        home.Write("Central/O1/N1/ErrorCondition.txt", "4\n0\tCPU\t1\tC1\t80\t90\ta\tb\tc\n");
        home.Write("Central/O1/ErrorExcept.txt", "2\nDISK\tD1\n");
        // Owner ErrorExcept already holds define number 2, the same as the central file, so that
        // set is expected to be skipped and ErrorExcept_Owner.txt never written.
        home.Write("INI/INIDefineUp.ini", "DefineNumber_Owner_ErrorExcept=2");
        home.Write("Central/O1/N1/INIFile/UploadNumber.txt", "3");
        // The first line of the upload file names Extra.ini; the remaining lines are expected to
        // become INI/Extra.ini, and upload number 3 is stored through Save_INIFileUploadNumber.
        home.Write("Central/O1/N1/INIFile/01.txt", "1,1,Extra.ini\nA=1\n");
        Service service = new Service().Ready();
        service.Leading_GrandServices.Start();

        new Event_ServiceControl(service).CloudSetting(Home.At(301));

        // The saved file holds only the rows, without the define number line.
        Assert.Equal("0\tCPU\t1\tC1\t80\t90\ta\tb\tc\n", home.Read("INI/ErrorCondition_Node.txt"));
        Assert.False(File.Exists(home.PathOf("INI/ErrorExcept_Owner.txt")));
        Assert.Equal("A=1\n", home.Read("INI/Extra.ini"));
        Assert.Contains("INIFileUploadNumber=3", home.Read("INI/INIDefineUp.ini"));
        string log = home.Log;
        Assert.True(log.IndexOf(" 4220 ") > log.IndexOf(" 4110 ") && log.LastIndexOf(" 4210 ") > log.IndexOf(" 4120 "));
        Assert.All(Companions, name => Assert.Equal("Running", home.Status(name)));
    }

    [Fact]
    public void CloudSetting_Database_SavesChangedSetsAndFailsForAMissingNode()
    {
        using Home home = new Home("UseIntelligence=true");
        home.Write("Central/O1/N1/ErrorExcept.txt", "5\nDISK\tD1\n");
        home.Write("Central/O1/ErrorCondition.txt", "6\n1\tMEM\t2\tM1\t70\t85\t\t\t\n");
        Service service = new Service().Ready();

        service.Leading_CloudSetting.Update(null, null);

        Assert.Equal("DISK\tD1\n", home.Read("INI/ErrorExcept_Node.txt"));
        // The three empty AUX columns survive because string.Join in INIDefineUp.doSave still
        // writes their tabs, which leaves three trailing tabs.
        Assert.Equal("1\tMEM\t2\tM1\t70\t85\t\t\t\n", home.Read("INI/ErrorCondition_Owner.txt"));
        Assert.Contains("DefineNumber_Node_ErrorExcept=5", home.Read("INI/INIDefineUp.ini"));
        Directory.Delete(home.PathOf("Central/O1/N1"), true);
        Assert.Throws<UserException>(() => service.Leading_CloudSetting.Update(null, null));
    }

    [Fact]
    public void ServiceMonitor_SendsChangesSavesReportsAndObeysTheStopOrder()
    {
        using Home home = new Home();
        // An interval of 0 makes every Monitor call send.
        home.Write("INI/INILeadingSRV.ini", "ServiceMonitorSendIntervalSeconds=0");
        Service service = new Service().Ready();
        service.Leading_GrandServices.Start();
        Event_ServiceMonitor monitor = new Event_ServiceMonitor(service);

        monitor.Monitor();
        Assert.Equal(3, home.Read("Central/O1/Monitor/N1.txt").Split("\tRunning").Length - 1);
        monitor.Monitor();
        Assert.Contains("UCSAgentService\tRunning", File.ReadAllText(Directory.GetFiles(home.PathOf("Monitor"), "O1_*.txt").Single()));

        // The NodeStop marker together with a stopped Watch is expected to make the next Monitor
        // stop the leading service itself, set StopRequested and bring all companions down.
        home.Write("Central/O1/N1/NodeStop", "");
        service.Leading_GrandServices.UCSWatchService.Stop();
        Home.WaitFor(() => home.Status(Home.Watch) == "Stopped");
        monitor.Monitor();
        Home.WaitFor(() => home.Status("UCSLeadingService") == "Stopped");
        Assert.True(service.StopRequested);
        Home.WaitFor(() => Companions.All(name => home.Status(name) == "Stopped"));
    }

    [Fact]
    public void GrandServices_StopReportsWhatItStoppedKillsAHungCompanionAndSeesAFailedStart()
    {
        using Home home = new Home();
        // The two stop alarms are cut to 1 second so that the wait on a companion that will not
        // stop stays short.
        home.Write("INI/INILeadingSRV.ini", "ServiceStopPendingAlarm1Seconds=1\nServiceStopPendingAlarm2Seconds=1");
        // This UCSWatchSRV script ignores TERM and keeps writing Running, so Stop can only end it
        // by force; watch must still be reported as stopped, with a 4270 line naming it.
        home.Write("SCM/UCSWatchSRV", "#!/bin/sh\ntrap '' TERM\necho Running > \"$UCS_HOME/SCM/$UCS_SERVICE_NAME.status\"\nwhile :; do sleep 1; done\n");
        Leading_GrandServices services = new Service().Ready().Leading_GrandServices;
        services.Start();

        services.Stop(out bool watch, out bool agent, out bool condition);

        Assert.True(watch && agent && condition);
        Assert.Contains("UCSWatchService", home.Log.Split('\n').Single(line => line.Contains(" 4270 ")));
        Assert.Contains(" 4250 ", home.Log);
        Assert.Contains("LastStatus=Stop", home.Read("Status/UCSAgentService.ini"));
        services.Stop(out watch, out agent, out condition);
        Assert.False(watch || agent || condition);

        // An agent script that exits with 1 makes the start fail; the background thread with a
        // 10-second Join turns a start that never returns into a failed test instead of a hang.
        home.Write("SCM/UCSAgentSRV", "#!/bin/sh\nexit 1\n");
        Thread start = new Thread(() => services.StartService(services.UCSAgentService, new string[0])) { IsBackground = true };
        start.Start();
        Assert.True(start.Join(10000));
        Assert.Matches(" 4240 .*UCSAgentService", home.Log.TrimEnd().Split('\n').Last());
    }

    [Fact]
    public void StopAndShutdown_SendTheirNotices()
    {
        using Home home = new Home();
        new Service().Stop();
        new Service().Shutdown();

        Assert.Contains(" 6981 ", home.Log);
        Assert.Contains(" 6991 ", home.Log);
        string sent = home.Read("Central/O1/Monitor/N1.txt");
        Assert.True(sent.IndexOf("\t6980\t") >= 0 && sent.IndexOf("\t6990\t") > sent.IndexOf("\t6980\t"));
    }
}
