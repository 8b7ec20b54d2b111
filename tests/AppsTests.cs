using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using App.Core.Enums;
using App.Model.Config;
using App.Service.System;
using Microsoft.AspNetCore.Builder;

namespace Tests;

public class AppsTests
{
    private const string Api = "/proxy-settings-panel/api";

    /// <summary>
    /// Builds one app, app-1, in group g-1 with a single launcher. The doubled braces are literal
    /// YAML braces in the interpolated string.
    /// </summary>
    internal static string Apps(string command) =>
        $"[{{id: app-1, name: demo, relatedGroup: g-1, launchers: [{{id: l-1, name: serve, command: {command}}}]}}]";

    /// <summary>Writes an app on the service's PATH that prints its folder and arguments, then a tick a second, and launches it.</summary>
    internal static async Task<int> Launch(ServiceProcess service, string command)
    {
        // The script is named after the first word of the command, so it is what the service runs.
        // $1 echoes only the first argument, which shows whether quoted words stay together.
        var path = service.WriteFile($"bin/{command.Split(' ')[0]}", "#!/bin/bash\necho \"started in $(pwd) [$1]\"\nwhile true; do echo tick; sleep 1; done\n");
        // Without the execute bit the service cannot start the script.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The launcher runs in ${SOURCE_ROOT}/work, which must exist before launch.
        Directory.CreateDirectory(Path.Combine(service.Root, "work"));
        // The command is JSON-encoded so its embedded quotes survive in the request body.
        var launcher = $$"""{"id":"l-1","name":"serve","command":{{System.Text.Json.JsonSerializer.Serialize(command)}},"workingDirectory":"${SOURCE_ROOT}/work"}""";
        var answer = await service.Client.PostAsync($"{Api}/apps/launch?appName=demo", Json(launcher));
        // The launch answer body is the process ID.
        return int.Parse(await answer.Content.ReadAsStringAsync());
    }

    internal static Task<HttpResponseMessage> Stop(ServiceProcess service, int? pid)
    {
        // A null pid is sent as JSON null, which the service refuses as an invalid process ID.
        return service.Client.PostAsync($"{Api}/apps/stop?appName=demo", Json($$"""{"id":"l-1","name":"serve","processId":{{pid?.ToString() ?? "null"}}}"""));
    }

    internal static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// Blocks, because it is called inside WaitUntil predicates.
    /// </summary>
    private static string Output(ServiceProcess service, int pid) =>
        service.Client.GetStringAsync($"{Api}/apps/{pid}/output").GetAwaiter().GetResult();

    [Fact]
    public async Task LaunchListsOutputsAndStopsAnApp()
    {
        using var remote = new RemoteApp(_ => { });
        using var service = ServiceProcess.StartService(remote.Configuration(apps: Apps("fakeapp1 \"two words\" --port 1")));

        var pid = await Launch(service, "fakeapp1 \"two words\" --port 1");

        // "[two words]" proves the quoted argument reaches the app as one argument.
        ServiceProcess.WaitUntil(() => Output(service, pid).Contains($"started in {service.Root}/work [two words]"), "no output cached");
        // App output is echoed with an "[app:launcher]" prefix unless printing is disabled.
        Assert.Contains($"[demo:serve] started in {service.Root}/work [two words]", service.Output);
        var launcher = JsonNode.Parse(await service.Client.GetStringAsync($"{Api}/apps"))![0]!["launchers"]![0]!;
        Assert.True((bool)launcher["isRunning"]!);
        Assert.Equal(pid, (int)launcher["processId"]!);
        Assert.True((bool)launcher["connected"]!);

        var stopped = await Stop(service, pid);

        Assert.Equal(HttpStatusCode.OK, stopped.StatusCode);
        // The /proc folder of the process disappears once the app has ended.
        ServiceProcess.WaitUntil(() => !Directory.Exists($"/proc/{pid}"), "app still runs", seconds: 5);
        Assert.Equal("[]", Output(service, pid));
        // After a stop, the launcher's isRunning is no longer reported.
        Assert.Null(JsonNode.Parse(await service.Client.GetStringAsync($"{Api}/apps"))![0]!["launchers"]![0]!["isRunning"]);
    }

    [Fact]
    public async Task AppOutputIsCachedUntilTheAppEndsButNotPrintedWhenDisabled()
    {
        using var remote = new RemoteApp(_ => { });
        // --disable-apps-output stops echoing app output, but the service still caches it.
        using var service = ServiceProcess.StartService(remote.Configuration(), "--disable-apps-output");

        var pid = await Launch(service, "fakeapp2");

        ServiceProcess.WaitUntil(() => Output(service, pid).Contains("tick"), "no output cached");
        Assert.Contains("> app starting: demo / serve", service.Output);
        Assert.DoesNotContain("[demo:serve]", service.Output);

        // The app is killed outside the service, so the cache must also clear when an app ends by
        // itself.
        Process.GetProcessById(pid).Kill();
        ServiceProcess.WaitUntil(() => Output(service, pid) == "[]", "output of an ended app kept", seconds: 5);
    }

    [Fact]
    public async Task ActiveGroupsFollowRunningApps()
    {
        using var remote = new RemoteApp(_ => { });
        using var service = ServiceProcess.StartService(remote.Configuration(groups: "[{id: g-1, state: Enabled}]", apps: Apps("fakeapp3")));
        Assert.Equal("[]", await service.Client.GetStringAsync($"{Api}/groups/active"));

        var pid = await Launch(service, "fakeapp3");

        ServiceProcess.WaitUntil(() => Output(service, pid).Contains("started"), "app did not start");
        // g-1 becomes active because app-1 names it as its group and now has a running launcher.
        Assert.Equal("""["g-1"]""", await service.Client.GetStringAsync($"{Api}/groups/active"));
    }

    [Fact]
    public async Task RelatedProcessGroupAppliesWhileItsAppRuns()
    {
        using var remote = new RemoteApp(app => app.MapGet("/feature", () => "remote"));
        var groups = "[{id: g-1, state: RelatedProcess, relatedApp: app-1, overrides: [{id: f, path: /feature, type: CONTENT, value: group}]}]";
        // A RelatedProcess group's overrides apply only while its related app runs. They stop
        // taking effect as soon as the app is stopped.
        using var service = ServiceProcess.StartService(remote.Configuration(groups: groups, apps: Apps("fakeapp4")));
        Assert.Equal("remote", await service.Client.GetStringAsync("/feature"));

        var pid = await Launch(service, "fakeapp4");

        ServiceProcess.WaitUntil(() => Output(service, pid).Contains("started"), "app did not start");
        Assert.Equal("group", await service.Client.GetStringAsync("/feature"));
        await Stop(service, pid);
        Assert.Equal("remote", await service.Client.GetStringAsync("/feature"));
    }

    [Fact]
    public async Task RefusalsReachTheCaller()
    {
        // Nothing listens on this port, so proxying to it fails.
        var downPort = ServiceProcess.FreePort();
        using var service = ServiceProcess.StartService($$"""
            settings:
              default: {}
              hosts: [{domains: [localhost], host: 'http://localhost:{{downPort}}/'}]
            overrides: [{id: o, path: /o, type: CONTENT, value: '${SOURCE_ROOT}'}]
            """, new Dictionary<string, string> { ["SOURCE_ROOT"] = "" }, "--portable");

        async Task Refused(Task<HttpResponseMessage> call, string message)
        {
            var answer = await call;
            Assert.Equal(HttpStatusCode.InternalServerError, answer.StatusCode);
            Assert.Equal(message, await answer.Content.ReadAsStringAsync());
        }

        // Refusals come back as 500, with the exception message as the body.
        await Refused(service.Client.PostAsync($"{Api}/apps/launch", Json("""{"command":""}""")), "Launch command cannot be empty");
        await Refused(Stop(service, null), "Invalid process ID");
        await Refused(service.Client.PostAsync($"{Api}/backups/none.yml/restore", null), "Backup file not found: none.yml");
        await Refused(service.Client.GetAsync("/o"), "Environment variable SOURCE_ROOT is not set");
        // Both the host mapping and the /http/{port} route report an unreachable app the same way.
        await Refused(service.Client.GetAsync("/page"), $"App localhost:{downPort} not working");
        await Refused(service.Client.GetAsync($"/http/{downPort}/page"), $"App localhost:{downPort} not working");
    }

    [Fact]
    public void GroupIsActiveWhenItsOwnOrRelatedAppOrLauncherRuns()
    {
        ConfigAppModel App(string id, string? group, bool running) => new()
        {
            Id = id,
            RelatedGroup = group,
            Launchers = [new ConfigAppLauncherModel { Id = id + "-launcher", IsRunning = running }],
        };
        var apps = new[] { App("own", "g-own", true), App("related", null, true), App("stopped", "g-stopped", false) };
        var groups = new[]
        {
            new ConfigGroupModel { Id = "g-own", State = GroupStateEnum.Enabled },
            new ConfigGroupModel { Id = "g-app", State = GroupStateEnum.Enabled, RelatedApp = "related" },
            new ConfigGroupModel { Id = "g-launcher", State = GroupStateEnum.Enabled, RelatedApp = "related-launcher" },
            new ConfigGroupModel { Id = "g-stopped", State = GroupStateEnum.Enabled, RelatedApp = "stopped" },
            new ConfigGroupModel { Id = "g-disabled", State = GroupStateEnum.Disabled, RelatedApp = "related" },
        };

        // g-app matches the related app's Id, and g-launcher matches a launcher's Id. g-stopped's
        // app is not running, and g-disabled is skipped by state although its app runs. The order
        // follows the groups.
        Assert.Equal(["g-own", "g-app", "g-launcher"], new GroupTrackingService().CalculateActiveGroups(groups, apps));
    }
}
