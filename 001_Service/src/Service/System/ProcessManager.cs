using Microsoft.AspNetCore.Mvc;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using App.Model.Config;
using App.Model.WebSockets;
using App.Model.System;
using App.Service.Proxy;

namespace App.Service.System;

public class ProcessManager
{
    private readonly CommandLineService _commandLineService;
    private readonly GroupTrackingService _groupTrackingService;
    private readonly ConcurrentDictionary<int, AppOutputCache> _appOutputCaches = new();
    private ConfigModel _lastConfig;

    public ProcessManager(CommandLineService commandLineService, GroupTrackingService groupTrackingService)
    {
        _commandLineService = commandLineService;
        _groupTrackingService = groupTrackingService;
    }

    /// <summary>
    /// The config is kept by reference and later changed in place when launchers start or stop.
    /// </summary>
    public void SetConfig(ConfigModel config)
    {
        _lastConfig = config;
    }

    public IEnumerable<ConfigAppModel> GetRunningApps(IEnumerable<ConfigAppModel> apps)
    {
        Process[] processes = Process.GetProcesses();

        foreach (var app in apps)
        {
            foreach (var launcher in app.Launchers)
            {
                // Only the first remaining word is used as the program, without its directory.
                // "/usr/bin/node --inspect server.js" gives "node", which is compared with
                // ProcessName.
                var appWithoutFlags = CommandWithoutFlags(launcher.Command);
                // The process name is the command's program
                var appProgram = Path.GetFileName(appWithoutFlags.Split(" ")[0]);

                foreach (var process in processes)
                {
                    bool isMatch = false;
                    
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        // Windows: Use enhanced matching for cross-platform shell scenarios
                        isMatch = IsProcessMatchingOnWindows(process, launcher.Command, appProgram);
                    }
                    else
                    {
                        // Unix/Linux: Use exact process name matching, against the command's program
                        string processName = CommandWithoutFlags(process.ProcessName);
                        isMatch = processName == appProgram;
                        
                        if (processName.Contains("dev:pa") || appWithoutFlags.Contains("dev:pa"))
                        {
                            Console.WriteLine($"match={isMatch}  {processName} =?= {appWithoutFlags}");
                        }
                    }
                    
                    if (isMatch)
                    {
                        // Only ever sets IsRunning to true. A launcher with no matching process
                        // keeps whatever state it came in with.
                        launcher.IsRunning = true;
                        launcher.ProcessId = process.Id;
                        
                        // Connected only if we hold an output cache for this process
                        launcher.Connected = _appOutputCaches.ContainsKey(process.Id);
                        
                        // The first matching process wins. With several instances running,
                        // ProcessId is whichever one Process.GetProcesses listed first.
                        break;
                    }
                }
            }
        }

        // The same launcher objects are returned, modified in place.
        return apps;
    }

    /// <summary>
    /// Returns the new PID. Throws ArgumentException for an empty command, and
    /// InvalidOperationException when starting fails because of a port conflict.
    /// </summary>
    public int LaunchApp(ConfigAppLauncherModel launcher, string appName = "")
    {
        if (string.IsNullOrEmpty(launcher.Command))
        {
            throw new ArgumentException("Launch command cannot be empty");
        }

        // Try to launch the process first, and only if successful, assign the process ID and track outputs
        var (cmd, processedCommand) = GetPlatformSpecificCommand(ProxyService.GetCurrentValue(launcher.Command));
        var startInfo = new ProcessStartInfo
        {
            FileName = cmd,
            Arguments = processedCommand,
            WorkingDirectory = launcher.WorkingDirectory is not null ? ProxyService.GetCurrentValue(launcher.WorkingDirectory) : null,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
        };

        // EnableRaisingEvents must be set before Start, or the Exited handler below never runs and
        // an app that ends on its own keeps its cache until StopApp.
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var outputCache = new AppOutputCache();

        // Handle output
        process.OutputDataReceived += (sender, e) => {
            if (!string.IsNullOrEmpty(e.Data))
            {
                // Cache the output
                outputCache.AddOutput(e.Data, OutputType.StandardOutput);
                
                // Send via WebSocket
                SendOutputViaWebSocket(process.Id, e.Data, OutputType.StandardOutput);
                
                if (!_commandLineService.IsAppsOutputDisabled)
                {
                    Console.WriteLine($"[{appName}:{launcher.Name}] {e.Data}");
                }
            }
        };

        // Handle error output
        process.ErrorDataReceived += (sender, e) => {
            if (!string.IsNullOrEmpty(e.Data))
            {
                // Cache the error output
                outputCache.AddOutput(e.Data, OutputType.StandardError);
                
                // Send via WebSocket
                SendOutputViaWebSocket(process.Id, e.Data, OutputType.StandardError);
                
                if (!_commandLineService.IsAppsOutputDisabled)
                {
                    Console.WriteLine($"[{appName}:{launcher.Name}] ERROR: {e.Data}");
                }
            }
        };

        // An app that ends on its own leaves no output cache behind, as a stopped one does
        process.Exited += (sender, e) => _appOutputCaches.TryRemove(process.Id, out _);

        // Try to start the process
        try
        {
            process.Start();
            
            // Only after successful process start, assign the output cache
            _appOutputCaches[process.Id] = outputCache;
        }
        catch (Exception ex)
        {
            // Check if this is a port conflict error
            if (IsPortConflictError(ex.Message) || IsPortConflictError(ex.InnerException?.Message))
            {
                throw new InvalidOperationException("Port is already in use. Please free the port before starting the application.");
            }
            throw;
        }

        Console.WriteLine("> app starting: " + appName + " / " + launcher.Name);
        Console.WriteLine("    " + launcher.Command);

        // Start reading output in background
        Task.Run(() => {
            try
            {
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                // Check if this is a port conflict error
                var errorMessage = IsPortConflictError(ex.Message) || IsPortConflictError(ex.InnerException?.Message) 
                    ? "Port is already in use. Please free the port before starting the application."
                    : "Error reading process output: " + ex.Message;
                    
                // Send error directly via WebSocket
                 outputCache.AddOutput(errorMessage, OutputType.StandardError);
                 SendOutputViaWebSocket(process.Id, errorMessage, OutputType.StandardError);
            }
        });

        // Notify WebSocket clients that process list changed
        NotifyProcessListChanged(launcher.Id, process.Id);

        return process.Id;
    }

    public ConfigAppLauncherModel StopApp(ConfigAppLauncherModel launcher, string appName = "")
    {
        // A null, zero or negative PID is rejected before any kill is attempted.
        if (launcher.ProcessId != null && launcher.ProcessId > 0)
        {
            try
            {
                Console.WriteLine("> app stopping: " + appName + " / " + launcher.Name);
                Console.WriteLine($"    {launcher.ProcessId}/{launcher.Command}");
                
                // Kill the entire process tree including all child processes
                KillProcessTree(launcher.ProcessId.Value);
                // The cache is removed only after the kill succeeds. If the kill throws, both the
                // cache and ProcessId are kept and the launcher stays connected.
                _appOutputCaches.TryRemove(launcher.ProcessId.Value, out _);
                Console.WriteLine("> app stopped: " + appName + " / " + launcher.Name);
                Console.WriteLine($"    {launcher.ProcessId}/{launcher.Command}");

                launcher.ProcessId = null;
                
                // Notify WebSocket clients that process list changed
                NotifyProcessListChanged(launcher.Id, null);
            }
            catch (Exception ex)
            {
                Console.WriteLine("> app stop failed: " + appName + " / " + launcher.Name);
                Console.WriteLine($"    {launcher.ProcessId}/{launcher.Command} - {ex.Message}");
                
                // The original exception is wrapped, so callers only need to handle
                // InvalidOperationException for a failed stop.
                throw new InvalidOperationException($"Failed to stop process with PID {launcher.ProcessId}: {ex.Message}");
            }
        }
        else
        {
            throw new ArgumentException("Invalid process ID");
        }
        
        return launcher;
    }

    /// <summary>
    /// Kills a process and all its child processes
    /// </summary>
    private void KillProcessTree(int pid)
    {
        try
        {
            // Getting the handle first throws ArgumentException for a PID that is not running,
            // which ends the method quietly. The handle is also what lets HasExited be checked
            // after the children are killed.
            var process = Process.GetProcessById(pid);
            
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // On Windows, use taskkill with /T flag to kill the process tree
                var killProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "taskkill",
                        Arguments = $"/PID {pid} /T /F",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };
                killProcess.Start();
                // /T includes child processes and /F forces termination. taskkill's exit code is
                // not checked; the HasExited check below covers a main process that survives.
                killProcess.WaitForExit(5000); // Wait up to 5 seconds
            }
            else
            {
                // On Unix-like systems, we need to kill the process group
                // First, try to kill child processes
                try
                {
                    var pkillProcess = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "pkill",
                            Arguments = $"-P {pid}",
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            CreateNoWindow = true
                        }
                    };
                    pkillProcess.Start();
                    pkillProcess.WaitForExit(3000);
                }
                catch
                {
                    // pkill might not be available, try alternative method
                    try
                    {
                        var killProcessGroup = new Process
                        {
                            StartInfo = new ProcessStartInfo
                            {
                                FileName = "kill",
                                Arguments = $"-TERM -{pid}", // Kill process group
                                UseShellExecute = false,
                                RedirectStandardOutput = true,
                                RedirectStandardError = true,
                                CreateNoWindow = true
                            }
                        };
                        killProcessGroup.Start();
                        killProcessGroup.WaitForExit(3000);
                    }
                    catch
                    {
                        // If both methods fail, we'll just kill the main process
                    }
                }
                
                // Give processes a moment to clean up
                Thread.Sleep(1000);
            }
            
            // Finally, kill the main process if it's still running
            if (!process.HasExited)
            {
                // Kills only the main process; children were handled above.
                process.Kill();
                process.WaitForExit(3000);
            }
        }
        catch (ArgumentException)
        {
            // Process already exited
        }
        catch (InvalidOperationException)
        {
            // Process already exited or was already killed
        }
    }

    public IEnumerable<AppOutputEntry> GetAppOutput(int pid)
    {
        if (_appOutputCaches.TryGetValue(pid, out var outputCache))
        {
            return outputCache.GetOutput();
        }
        // An unknown or already-stopped PID gives an empty sequence, not an error.
        return [];
    }

    private void SendOutputViaWebSocket(int pid, string output, OutputType type, bool isFromCache = false)
    {
        var message = new AppOutputMessageModel
        {
            Pid = pid,
            IsFromCache = isFromCache,
            OutputEntries = [new()
            {
                Timestamp = DateTime.UtcNow,
                Output = output,
                Type = type
            }]
        };

        var webSocketMessage = new MessageModel
        {
            Type = MessageTypeEnum.AppOutput,
            // Send to all clients watching this PID
            WatchedPids = [pid]
        };
        webSocketMessage.SetData(message);

        WebSocketService.Emit(webSocketMessage);
    }

    public void SendCachedOutputForPid(int pid)
    {
        if (_appOutputCaches.TryGetValue(pid, out var outputCache))
        {
            var cachedOutput = outputCache.GetOutput();
            // No message is sent for an unknown PID or an empty cache.
            if (cachedOutput.Any())
            {
                var message = new AppOutputMessageModel
                {
                    Pid = pid,
                    IsFromCache = true,
                    OutputEntries = [.. cachedOutput.Select(entry => new AppOutputEntryModel
                    {
                        Timestamp = entry.Timestamp,
                        Output = entry.Output,
                        Type = entry.Type
                    })]
                };

                var webSocketMessage = new MessageModel
                {
                    Type = MessageTypeEnum.AppOutput,
                    WatchedPids = [pid]
                };
                webSocketMessage.SetData(message);

                WebSocketService.Emit(webSocketMessage);
            }
        }
    }

    private void NotifyProcessListChanged(string launcherId, int? processId)
    {
        // Emit process list changed event
        WebSocketService.EmitProcessListChanged();
        
        // Also emit groups changed event if we have a config
        if (_lastConfig != null)
        {
            // The launcher just launched or stopped takes its new state
            foreach (var lastLauncher in _lastConfig.Apps.SelectMany(a => a.Launchers).Where(l => l.Id == launcherId))
            {
                lastLauncher.IsRunning = processId != null;
                lastLauncher.ProcessId = processId;
            }
            var activeGroups = _groupTrackingService.CalculateActiveGroups(_lastConfig.Groups, _lastConfig.Apps);
            WebSocketService.EmitActiveGroupsChanged(activeGroups);
        }
    }

    /// <summary>
    /// Gets the shell executable and arguments used to run the command on the current platform
    /// </summary>
    private (string cmd, string processedCommand) GetPlatformSpecificCommand(string command)
    {
        // For Windows, use cmd.exe for simple commands, or try to detect bash in common locations
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return GetWindowsSpecificCommand(command);
        }
        // For macOS and Linux
        else
        {
            // ProcessStartInfo.Arguments is split into argv by .NET using the same quoting rules
            // on Unix as on Windows, so QuoteArgument is needed here too. Without it, bash -c
            // would get only the first word of the command.
            return ("/bin/bash", $"-c {QuoteArgument(command)}");
        }
    }

    /// <summary>
    /// Gets Windows-specific command by detecting common bash/shell locations
    /// </summary>
    private (string cmd, string processedCommand) GetWindowsSpecificCommand(string command)
    {
        // First, try to use the SHELL_COMMAND environment variable if set
        var shellCommand = Environment.GetEnvironmentVariable("SHELL_COMMAND");
        if (!string.IsNullOrEmpty(shellCommand))
        {
            // Splits at the first space only, so the shell path itself cannot contain a space.
            // "C:\Program Files\x\sh.exe -c %cmd" would test "C:\Program", fail File.Exists and
            // fall through to BASH_PATH.
            var shellParts = shellCommand.Split(' ', 2);
            var shellExe = shellParts[0];
            if (File.Exists(shellExe))
            {
                if (shellParts.Length > 1)
                {
                    // Every "%cmd" in the template is replaced with the raw command text and no
                    // quoting is added, so the template must supply any quotes it needs.
                    var shellArgs = shellParts[1].Replace("%cmd", command);
                    return (shellExe, shellArgs);
                }
                else
                {
                    return (shellExe, $"-c {QuoteArgument(command)}");
                }
            }
        }

        // Check for BASH_PATH environment variable
        var bashPath = Environment.GetEnvironmentVariable("BASH_PATH");
        if (!string.IsNullOrEmpty(bashPath) && File.Exists(bashPath))
        {
            return (bashPath, $"-c {QuoteArgument(command)}");
        }

        // Look for bash in PATH
        var bashInPath = FindBashInPath();
        if (bashInPath != null)
        {
            return (bashInPath, $"-c {QuoteArgument(command)}");
        }

        // Check for WSL (Windows Subsystem for Linux)
        if (IsCommandAvailable("wsl.exe"))
        {
            // Runs the command through bash inside WSL. -e starts bash directly rather than
            // through the distribution's default shell.
            return ("wsl.exe", $"-e bash -c {QuoteArgument(command)}");
        }

        // Common locations where bash might be found on Windows
        string[] bashPaths =
        [
            // Git Bash paths (bin and usr/bin)
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git", "bin", "bash.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git", "usr", "bin", "bash.exe"),
            Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "", "Git", "bin", "bash.exe"),
            Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "", "Git", "usr", "bin", "bash.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Git", "bin", "bash.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Git", "usr", "bin", "bash.exe"),
        ];

        // These fixed Git install locations are checked only after SHELL_COMMAND, BASH_PATH, PATH
        // and WSL have all failed.
        foreach (var path in bashPaths)
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                return (path, $"-c {QuoteArgument(command)}");
            }
        }

        // Check if bash is available in PATH as a fallback
        if (IsCommandAvailable("bash.exe"))
        {
            return ("bash.exe", $"-c {QuoteArgument(command)}");
        }

        // Final fallback to cmd.exe with better error message
        Console.WriteLine("Warning: No bash shell found on Windows. Falling back to cmd.exe. Commands like 'cp' and 'rm' may not work.");
        Console.WriteLine("Tip: Set BASH_PATH or SHELL_COMMAND environment variable to specify custom shell path.");
        // cmd.exe is used only when every bash lookup above has failed.
        return ("cmd.exe", $"/c \"{command}\"");
    }

    /// <summary>
    /// Quotes the command as one argument: its own quotes, and the backslashes before them, escaped
    /// </summary>
    private static string QuoteArgument(string command)
    {
        // Wraps the command in double quotes so the shell receives it as one argument. Each quote
        // becomes \" and any backslashes just before it are doubled. Trailing backslashes are also
        // doubled so they cannot escape the closing quote. For example, say "hi" becomes "say
        // \"hi\"", a\"b becomes "a\\\"b", and dir C:\ becomes "dir C:\\".
        return "\"" + Regex.Replace(Regex.Replace(command, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
    }

    /// <summary>
    /// Searches for bash.exe in the system PATH
    /// </summary>
    private string? FindBashInPath()
    {
        var pathVariable = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(pathVariable))
            return null;

        var paths = pathVariable.Split(Path.PathSeparator);
        // Each PATH directory is checked for both names before moving on, so an earlier directory
        // holding only sh.exe wins over a later one holding bash.exe.
        var bashNames = new[] { "bash.exe", "sh.exe" };

        foreach (var path in paths)
        {
            if (string.IsNullOrEmpty(path))
                continue;

            foreach (var bashName in bashNames)
            {
                try
                {
                    var fullPath = Path.Combine(path, bashName);
                    if (File.Exists(fullPath))
                    {
                        return fullPath;
                    }
                }
                catch
                {
                    // Ignore invalid paths
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Checks if a command is available in the system PATH
    /// </summary>
    private bool IsCommandAvailable(string command)
    {
        try
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "where",
                    Arguments = command,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };
            process.Start();
            // If `where` is still running after 2 s, ExitCode throws and the catch reports the
            // command as unavailable.
            process.WaitForExit(2000);
            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks if a process matches our launcher command using enhanced Windows process matching
    /// that can detect commands running through different shells (cmd.exe, bash.exe, etc.)
    /// </summary>
    private bool IsProcessMatchingOnWindows(Process process, string launcherCommand, string appProgram)
    {
        try
        {
            // On Windows, ProcessName has no ".exe", so the comparisons below use bare names.
            var processName = process.ProcessName.ToLowerInvariant();
            var command = launcherCommand.ToLowerInvariant();
            
            // For shell processes, try to match the command in the process command line
            if (processName == "bash" || processName == "sh" || processName == "node" || processName == "npm")
            {
                try
                {
                    // Get the command line of the process
                    var commandLine = GetProcessCommandLine(process.Id);
                    if (!string.IsNullOrEmpty(commandLine))
                    {
                        var cmdLine = commandLine.ToLowerInvariant();
                        
                        // Check if our launcher command exists in the command line
                        // We use contains instead of exact match because shell processes
                        // might have different wrappers or paths
                        if (cmdLine.Contains(command))
                        {
                            return true;
                        }
                        
                        // Also check the first two words of the command
                        var commandWords = launcherCommand.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (commandWords.Length >= 2)
                        {
                            // For commands like "npm run dev", check if "npm run" is in command line
                            var baseCommand = string.Join(" ", commandWords.Take(2)).ToLowerInvariant();
                            if (cmdLine.Contains(baseCommand))
                            {
                                return true;
                            }
                        }
                        
                        // Check for the main command (first word)
                        if (commandWords.Length > 0)
                        {
                            var mainCommand = commandWords[0].ToLowerInvariant();
                            if (cmdLine.Contains(mainCommand))
                            {
                                return true;
                            }
                        }
                    }
                }
                catch
                {
                    // If we can't get command line, fall back to basic matching
                }
            }
            
            // Fallback to exact matching on the process name, against the command's program
            var processWithoutFlags = CommandWithoutFlags(process.ProcessName);
            return processWithoutFlags == appProgram;
        }
        catch
        {
            // If anything fails, treat the process as not matching
            return false;
        }
    }

    /// <summary>
    /// Gets the command line of a process
    /// </summary>
    private string? GetProcessCommandLine(int processId)
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // The PID is an integer, so interpolating it into the WMI query cannot change the
                // query's shape.
                using (var searcher = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {processId}"))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        var commandLine = obj["CommandLine"]?.ToString();
                        if (!string.IsNullOrEmpty(commandLine))
                        {
                            return commandLine;
                        }
                    }
                }
            }
        }
        catch
        {
            // Ignore errors
        }
        return null;
    }

    private string CommandWithoutFlags(string command)
    {
        // Splits on single spaces and drops every word beginning with "-". Flag values stay in
        // place: "node --port 3000 app.js" becomes "node 3000 app.js".
        string[] parts = command.Split(" ");
        parts = [.. parts.Where(p => !p.StartsWith("-"))];
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Checks if an error message indicates a port conflict
    /// </summary>
    private bool IsPortConflictError(string? errorMessage)
    {
        if (string.IsNullOrEmpty(errorMessage))
            return false;

        var errorIndicators = new[]
        {
            "port is already in use",
            "address already in use", 
            "EADDRINUSE",
            "port already in use",
            "listen EADDRINUSE",
            "bind: address already in use",
            "cannot bind to port"
        };

        // Case-insensitive substring match, so "listen EADDRINUSE :::3000" matches. Null or empty
        // input returns false.
        return errorIndicators.Any(indicator => 
            errorMessage.Contains(indicator, StringComparison.OrdinalIgnoreCase));
    }
}
