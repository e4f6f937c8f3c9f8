/*
 * Test fixtures for the service. Home builds a throwaway install folder and points UCS_HOME at it,
 * then reads back the status, pid and log files the service writes there. On dispose it kills
 * every process named in a pid file other than the test process itself, then deletes the folder.
 * Service exposes the base class's protected start and shutdown, and Ready injects two private
 * members by reflection. Metadata answers HTTP on a free loopback port and counts the requests it
 * receives.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using lorrevia.com.Bridge.Common;
using lorrevia.com.UCS.CentralUnit;
using Xunit;

// Every test points UCS_HOME at its own folder, so none run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A temporary install folder: the service manager registry and companions from the build, the
/// message file, INIAgentENV for owner O1 and node N1, and a central store where N1 is registered.
/// </summary>
sealed class Home : IDisposable
{
    public const string Watch = "UCSWatchService", Agent = "UCSAgentService", Condition = "UCSConditionService";
    public readonly string Root = Directory.CreateTempSubdirectory("ucs-").FullName;

    public Home(params string[] agentSettings)
    {
        Environment.SetEnvironmentVariable("UCS_HOME", Root);
        Directory.CreateDirectory(PathOf("SCM"));
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "SCM")))
        {
            File.Copy(file, PathOf("SCM/" + Path.GetFileName(file)));
        }
        File.Copy(Path.Combine(AppContext.BaseDirectory, "UCSLeadingSRV.msg"), PathOf("UCSLeadingSRV.msg"));
        // Extra settings follow the fixed keys one per line, so Home("A=1", "B=2") writes the four
        // fixed keys followed by "A=1" and "B=2".
        Write("INI/INIAgentENV.ini", "OwnerCD=O1\nOwnerID=7\nNodeID=N1\nIsMultiInstanceNode=true\n" + string.Join("\n", agentSettings));
        Write("Central/O1/Owner.ini", "OwnerID=7");
        Directory.CreateDirectory(PathOf("Central/O1/N1"));
    }

    public string PathOf(string relative) => Path.Combine(Root, relative);

    public void Write(string relative, string text)
    {
        // Creates parent folders so that nested paths such as "Central/O1/Owner.ini" can be
        // written.
        Directory.CreateDirectory(Path.GetDirectoryName(PathOf(relative)));
        File.WriteAllText(PathOf(relative), text);
    }

    /// <summary>
    /// A missing file reads as an empty string, so Log and Status return "" until the service
    /// writes them.
    /// </summary>
    public string Read(string relative) => File.Exists(PathOf(relative)) ? File.ReadAllText(PathOf(relative)) : "";

    public string Log => Read("Log/UCSLeadingService.log");

    public string Status(string service) => Read("SCM/" + service + ".status").Trim();

    /// <summary>
    /// Throws a FormatException when no pid file exists, because Read returns "" and int.Parse
    /// rejects it.
    /// </summary>
    public Process Process(string service) => System.Diagnostics.Process.GetProcessById(int.Parse(Read("SCM/" + service + ".pid")));

    /// <summary>The time that many seconds from now, for the schedules.</summary>
    public static UTCDateTime At(double seconds) => new UTCDateTime(DateTime.UtcNow.AddSeconds(seconds));

    public static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        // Polls every 100 ms until the condition holds or the deadline passes. The final assert
        // checks once more, so a condition met at the last moment still passes.
        for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); !condition() && DateTime.UtcNow < end;) Thread.Sleep(100);
        Assert.True(condition());
    }

    public void Dispose()
    {
        foreach (string pid in Directory.GetFiles(PathOf("SCM"), "*.pid").Select(File.ReadAllText))
        {
            // Skips the test's own process id so the runner is never killed. ArgumentException
            // means that process has already exited.
            try { if (int.Parse(pid) != Environment.ProcessId) System.Diagnostics.Process.GetProcessById(int.Parse(pid)).Kill(); }
            catch (ArgumentException) { }
        }
        // Kill does not wait for the process to exit, so this pause gives processes time to end
        // before the recursive delete.
        Thread.Sleep(200);
        Directory.Delete(Root, true);
    }
}

/// <summary>The service, with its start, stop and shutdown in reach.</summary>
class Service : UCSLeadingSRVBase
{
    public void Start() => OnStart(new string[0]);

    public void Shutdown() => OnShutdown();

    /// <summary>Builds what OnStart builds, without starting the worker thread.</summary>
    public Service Ready()
    {
        // The names must match private fields of UCSLeadingSRVBase; otherwise GetField returns
        // null and SetValue throws.
        Set("m_Leading_GrandServices", new Leading_GrandServices(this));
        Set("m_Leading_CloudSetting", new Leading_CloudSetting(this));
        return this;
    }

    void Set(string field, object value) =>
        typeof(UCSLeadingSRVBase).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this, value);
}

/// <summary>A metadata service on 127.0.0.1; a null answer is a 400.</summary>
sealed class Metadata : IDisposable
{
    readonly HttpListener m_Listener = new HttpListener();
    public readonly string Url;
    public int Requests;

    public Metadata(Func<HttpListenerRequest, string> answer)
    {
        // Binding to port 0 lets the system choose a free port, which the listener then takes
        // over.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        m_Listener.Prefixes.Add(Url);
        m_Listener.Start();
        Task.Run(() =>
        {
            while (m_Listener.IsListening)
            {
                // Blocks until a request arrives; Dispose closes the listener, which makes this
                // call throw and ends the task.
                HttpListenerContext context = m_Listener.GetContext();
                Interlocked.Increment(ref Requests);
                string body = answer(context.Request);
                // A null answer gives a 400 with an empty body; otherwise a 200 with the ASCII
                // text.
                context.Response.StatusCode = body == null ? 400 : 200;
                context.Response.OutputStream.Write(System.Text.Encoding.ASCII.GetBytes(body ?? ""));
                context.Response.Close();
            }
        });
    }

    public void Dispose() => m_Listener.Close();
}
