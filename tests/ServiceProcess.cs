using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Tests;

/// <summary>
/// Runs a program of this repository the way the README starts it (dotnet with --urls),
/// in a working folder of the test's own, and ends it with its children.
/// </summary>
public sealed class ServiceProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public string Root { get; }
    public int Port { get; } = FreePort();
    public string Url => $"http://localhost:{Port}";
    public HttpClient Client { get; }

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    private ServiceProcess(string assembly, string root, Dictionary<string, string> environment, string[] args)
    {
        Root = root;
        var startInfo = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = root,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly));
        // Prepending in reverse order gives "--urls", Url, then the caller's args.
        foreach (var arg in args.Prepend(Url).Prepend("--urls"))
        {
            startInfo.ArgumentList.Add(arg);
        }
        foreach (var (key, value) in environment)
        {
            startInfo.Environment[key] = value;
        }

        _process = new Process { StartInfo = startInfo };
        // Both handlers run on other threads while Output is read, so every append and read shares
        // the one lock. At stream end Data is null and adds an empty line.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Redirects and cookies stay off, so tests see each response as the service sent it and no
        // request carries state from another.
        Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromSeconds(30) };

        // Start is known only from the listening line, which must name Url exactly; after 30 s the
        // captured output goes into the error.
        WaitUntil(() => Output.Contains("Now listening on: " + Url), $"{assembly} did not start:\n{Output}");
    }

    /// <summary>
    /// Starts 001_Service in a new folder holding data/configuration.yml; SOURCE_ROOT and HOME point at that folder,
    /// and its bin/ is on PATH.
    /// </summary>
    public static ServiceProcess StartService(string configuration, params string[] args)
    {
        return StartService(configuration, new Dictionary<string, string>(), args);
    }

    public static ServiceProcess StartService(string configuration, Dictionary<string, string> environment, params string[] args)
    {
        var root = Directory.CreateTempSubdirectory("proxy-test-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "data"));
        File.WriteAllText(Path.Combine(root, "data", "configuration.yml"), configuration);
        // TryAdd keeps a SOURCE_ROOT the caller set, while HOME and PATH are always replaced.
        environment.TryAdd("SOURCE_ROOT", root);
        environment["HOME"] = root;
        // The ':' separator is Unix PATH syntax.
        environment["PATH"] = Path.Combine(root, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        return new ServiceProcess("Service.dll", root, environment, args);
    }

    public static ServiceProcess StartModel()
    {
        return new ServiceProcess("Model.dll", Directory.CreateTempSubdirectory("proxy-model-").FullName, new(), []);
    }

    public string WriteFile(string relativePath, string content)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public static int FreePort()
    {
        // Port 0 makes the OS pick a free loopback port; the listener stops so the caller can bind
        // it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The condition is checked every 100 ms, and first before any wait, so one already true
    /// returns at once. Throws TimeoutException once more than the given seconds have passed.
    /// </summary>
    public static void WaitUntil(Func<bool> condition, string message, int seconds = 30)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds)
            {
                throw new TimeoutException(message);
            }
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        Client.Dispose();
        // The whole tree is killed so apps the service launched end too, and the exit is awaited
        // before the folder they may use is deleted.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        Directory.Delete(Root, recursive: true);
    }
}
