/*
 * Checks the rules under the jobs one at a time with the same Home fixture: the check fires only
 * past its interval, restarts wait out RestartWaitSeconds and stop above a maximum abort count, a
 * saved instance record is rebuilt when it no longer fits, metadata fetches are retried a bounded
 * number of times, a failed upload import is rolled back, and the monitor skips a cycle while the
 * stop mutex is held. Each test writes only the files its case needs, makes one call and reads the
 * files and log codes back.
 */
using lorrevia.com.Bridge.Common;
using lorrevia.com.UCS.Common;
using lorrevia.com.UCS.CentralUnit;
using Xunit;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void Schedule_FiresOnlyPastItsTime()
    {
        using Home home = new Home();
        home.Write("Status/UCSWatchService.ini", "LastStatus=Running");
        Event_ServiceControl control = new Event_ServiceControl(new Service().Ready());

        // 55 falls short of and 65 passes the 60-second ServiceCheckIntervalSeconds default; no
        // Watch process was started, so only the second check finds it gone despite the Running
        // record.
        control.ServiceCheck(Home.At(55));
        Assert.Contains("LastStatus=Running", home.Read("Status/UCSWatchService.ini"));
        control.ServiceCheck(Home.At(65));
        Assert.Contains("LastStatus=Abort", home.Read("Status/UCSWatchService.ini"));
    }

    [Fact]
    public void Restart_InsideTheWaitTheTimerMovesToTheShortInterval()
    {
        using Home home = new Home();
        // The companion closed just now with a 100-second wait, so at 61, past the 60-second
        // restart interval, Watch is still held back; by 105 the 100 seconds are over.
        home.Write("Status/UCSWatchService.ini", "LastStatus=Abort\nAbortCount=1\nRestartWaitSeconds=100\nServiceCloseTime=" + DateTime.UtcNow.ToString("s") + "Z");
        Event_ServiceControl control = new Event_ServiceControl(new Service().Ready());

        control.ServiceRestart(Home.At(61));
        Assert.Equal("", home.Status(Home.Watch));
        control.ServiceRestart(Home.At(105));
        Assert.Equal("Running", home.Status(Home.Watch));
    }

    [Fact]
    public void Restart_LeavesACompanionAbortedMoreThanTheMaximum()
    {
        using Home home = new Home();
        // AbortCount=4 is one over the count that JobTests still restarts, so no start is tried
        // and code 5210 never appears.
        home.Write("Status/UCSWatchService.ini", "LastStatus=Abort\nAbortCount=4\nServiceCloseTime=2026-01-01T00:00:00Z");

        new Event_ServiceControl(new Service().Ready()).ServiceRestart(Home.At(61));

        Assert.Equal("", home.Status(Home.Watch));
        Assert.DoesNotContain(" 5210 ", home.Log);
    }

    /// <summary>
    /// Each row edits one key of the first record. A null key changes nothing, while an empty or
    /// different NodeID, a different WindowsSID or a NodeInstanceID that is not a 32-digit GUID is
    /// expected to force a new NodeInstanceID; an emptied WindowsSID only warns.
    /// </summary>
    [Theory]
    [InlineData(null, null, null, false)]
    [InlineData("NodeID", "", " 3012 ", true)]
    [InlineData("NodeID", "N0", " 3013 ", true)]
    [InlineData("WindowsSID", "S-1-5-21-1-2-3", " 3015 ", true)]
    [InlineData("WindowsSID", "", " 3014 ", false)]
    [InlineData("NodeInstanceID", "1234", " 3016 ", true)]
    public void InstanceID_IsRefreshedWhenTheRecordNoLongerFits(string key, string value, string warning, bool refreshed)
    {
        using Home home = new Home("AgentNodeType=Server");
        new Event_Start(new Service()).GetInstanceID();
        string[] lines = home.Read("INI/INIInstanceENV.ini").Split('\n');
        home.Write("INI/INIInstanceENV.ini", string.Join("\n", lines.Select(line => key != null && line.StartsWith(key + "=") ? key + "=" + value : line)));

        new Event_Start(new Service()).GetInstanceID();

        string instanceID = home.Read("INI/INIInstanceENV.ini").Split('\n').Single(line => line.StartsWith("NodeInstanceID=")).Trim();
        // A refresh means the new NodeInstanceID line is not among the lines of the first record.
        Assert.Equal(refreshed, !lines.Contains(instanceID));
        Assert.True(GUID.CheckGUIDString_UnFormat(instanceID.Substring("NodeInstanceID=".Length)));
        if (warning != null) Assert.Contains(warning, home.Log);
    }

    [Fact]
    public void InstanceID_MetadataFetchRetriesAtMostTheMaximum()
    {
        using Home home = new Home("AgentNodeType=Cloud_AmazonWebService");
        using Metadata metadata = new Metadata(request => "");
        // MaximumRetryCount=2 means one try plus two retries, so three requests against a server
        // that always answers with empty text; RetryIntervalMilliseconds=0 removes the sleep
        // between them.
        home.Write("INI/INIInstanceConditionENV_Amazon.ini", "URL2InstanceID=" + metadata.Url + "\nMaximumRetryCount=2\nRetryIntervalMilliseconds=0");

        new Event_Start(new Service()).GetInstanceID();

        Assert.Equal(3, metadata.Requests);
        Assert.Contains(" 3039 ", home.Log);
    }

    [Theory]
    [InlineData("1,2,Extra.ini\nA=2\n", "2,2,Sub\nB=1\n", " 4150 ")]
    [InlineData("1,1,Extra.ini\nA=2\n", "2,1,Other.ini\nB=1\n", " 4130 ")]
    public void Upload_AFailedImportIsRestoredAndTriedAgain(string first, string second, string error)
    {
        using Home home = new Home();
        home.Write("Central/O1/N1/INIFile/UploadNumber.txt", "3");
        home.Write("Central/O1/N1/INIFile/01.txt", "1,1,Extra.ini\nA=1\n");
        Event_ServiceControl control = new Event_ServiceControl(new Service().Ready());
        // The run at 301 imports upload 3, so Extra.ini holds A=1; 700 is more than another 300
        // seconds later, so the second run takes upload 4.
        control.CloudSetting(Home.At(301));
        home.Write("Central/O1/N1/INIFile/UploadNumber.txt", "4");
        home.Write("Central/O1/N1/INIFile/01.txt", first);
        home.Write("Central/O1/N1/INIFile/02.txt", second);
        Directory.CreateDirectory(home.PathOf("INI/Sub"));

        control.CloudSetting(Home.At(700));

        Assert.Contains(error, home.Log);
        Assert.Contains(" 4190 ", home.Log);
        // Extra.ini is expected back at A=1 and the upload number still 3, so the next run tries
        // upload 4 again.
        Assert.Equal("A=1\n", home.Read("INI/Extra.ini"));
        Assert.Contains("INIFileUploadNumber=3", home.Read("INI/INIDefineUp.ini"));
    }

    [Fact]
    public void Monitor_SkipsTheCycleWhileTheStopMutexIsHeldElsewhere()
    {
        using Home home = new Home();
        Service service = new Service().Ready();
        service.Leading_GrandServices.Start();
        using ManualResetEventSlim held = new ManualResetEventSlim(), done = new ManualResetEventSlim();
        Thread holder = new Thread(() =>
        {
            using (new WaitMutex(UCSEnvironments.UCSServiceStop_MutexString)) { held.Set(); done.Wait(); }
        });
        holder.Start();
        held.Wait();

        // The holder keeps the mutex until done is set after Monitor returns, so a Monitor that
        // waited for the mutex would never finish; it must log 5013 and skip the cycle instead.
        new Event_ServiceMonitor(service).Monitor();
        done.Set();
        holder.Join();

        Assert.Contains(" 5013 ", home.Log);
        Assert.DoesNotContain("\tService\t", home.Read("Central/O1/Monitor/N1.txt"));
    }
}
