using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Tests;

public class WebSocketTests
{
    /// <summary>
    /// These numbers must match the message types the service uses.
    /// </summary>
    private const int UpdateScriptList = 1, UrlsContentChanged = 2, UpdateWatchedPids = 4, AppOutput = 5, ProcessListChanged = 7, ActiveGroupsChanged = 8;

    /// <summary>A client of the service's WebSocket, as the settings panel is.</summary>
    private sealed class Client : IDisposable
    {
        private readonly ClientWebSocket _socket = new();

        public static async Task<Client> Connect(ServiceProcess service)
        {
            var client = new Client();
            await client._socket.ConnectAsync(new Uri($"ws://localhost:{service.Port}/proxy-settings-panel/ws"), CancellationToken.None);
            return client;
        }

        public Task Send(int type, object data)
        {
            // Data is JSON serialized twice: a JSON string inside the envelope. Receive undoes
            // this by parsing data as a string.
            var message = JsonSerializer.Serialize(new { type, data = JsonSerializer.Serialize(data) });
            return _socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        /// <summary>The data of the next message of that type, skipping others.</summary>
        public async Task<JsonNode> Receive(int type)
        {
            // One 15 s budget covers every skipped message, not each one.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Messages over 64 KiB arrive in several reads and are joined until EndOfMessage.
            var buffer = new byte[64 * 1024];
            while (true)
            {
                var text = new StringBuilder();
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(buffer, timeout.Token);
                    text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                } while (!result.EndOfMessage);

                var message = JsonNode.Parse(text.ToString())!;
                // Messages of other types are dropped, so a later Receive for their type never
                // sees them.
                if ((int)message["type"]! == type)
                {
                    return JsonNode.Parse((string)message["data"]!)!;
                }
            }
        }

        public async Task Close()
        {
            await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }

        public void Abort() => _socket.Abort();

        public void Dispose() => _socket.Dispose();
    }

    [Fact]
    public async Task WatchedAppOutputIsSentFromCacheThenLive()
    {
        using var remote = new RemoteApp(_ => { });
        using var service = ServiceProcess.StartService(remote.Configuration());
        var pid = await AppsTests.Launch(service, "fakeapp5");
        // The app's first line must exist before watching starts, or there is nothing cached to
        // send.
        ServiceProcess.WaitUntil(() => service.Output.Contains("[demo:serve] started"), "app did not start");
        using var client = await Client.Connect(service);

        // Watching a pid sends its cached output first, with isFromCache true, then each new line
        // live.
        await client.Send(UpdateWatchedPids, new[] { pid });

        var cached = await client.Receive(AppOutput);
        Assert.Equal(pid, (int)cached["pid"]!);
        Assert.True((bool)cached["isFromCache"]!);
        Assert.StartsWith("started in", (string)cached["outputEntries"]![0]!["output"]!);
        var live = await client.Receive(AppOutput);
        Assert.False((bool)live["isFromCache"]!);
        Assert.Equal("tick", (string)live["outputEntries"]![0]!["output"]!);
    }

    [Fact]
    public async Task LaunchAndStopAreToldToEveryClient()
    {
        using var remote = new RemoteApp(_ => { });
        using var service = ServiceProcess.StartService(remote.Configuration(groups: "[{id: g-1, state: Enabled}]", apps: AppsTests.Apps("fakeapp6")));
        await service.Client.GetStringAsync("/proxy-settings-panel/api/apps");
        using var first = await Client.Connect(service);
        using var second = await Client.Connect(service);

        var pid = await AppsTests.Launch(service, "fakeapp6");
        foreach (var client in new[] { first, second })
        {
            // ProcessListChanged must come first; if ActiveGroupsChanged came before it, that
            // message would be skipped and the next receive would wait for another.
            await client.Receive(ProcessListChanged);
            // Launching fakeapp6 makes g-1 active; stopping it empties the list.
            Assert.Equal("[\"g-1\"]", (await client.Receive(ActiveGroupsChanged))["activeGroupIds"]!.ToJsonString());
        }

        await service.Client.GetStringAsync("/proxy-settings-panel/api/apps");
        await AppsTests.Stop(service, pid);
        foreach (var client in new[] { first, second })
        {
            await client.Receive(ProcessListChanged);
            Assert.Equal("[]", (await client.Receive(ActiveGroupsChanged))["activeGroupIds"]!.ToJsonString());
        }
    }

    [Fact]
    public async Task ChangedOverrideFileIsToldToWatchingClientsAfterReconnect()
    {
        var failing = false;
        // The lambda reads failing on every request, so the test can switch the remote between 500
        // and "r1" while it runs.
        using var remote = new RemoteApp(app => app.MapGet("/remote.js", () => failing ? Results.StatusCode(500) : Results.Text("r1")));
        using var service = ServiceProcess.StartService(remote.Configuration(
            $"[{{id: js, path: /app.js, type: FILE, value: '${{SOURCE_ROOT}}/app.js'}}, {{id: other, path: /lib/app.js, type: FILE, value: '${{SOURCE_ROOT}}/other.js'}}, {{id: remote, path: /remote.js, type: URL, value: '{remote.Url}remote.js'}}]"));
        service.WriteFile("app.js", "v1");
        service.WriteFile("other.js", "v1");
        var url = $"{service.Url}/app.js";
        var otherUrl = $"{service.Url}/lib/app.js";
        Assert.Equal("v1", await service.Client.GetStringAsync("/lib/app.js"));
        Assert.Equal("v1", await service.Client.GetStringAsync("/app.js"));
        Assert.Equal("r1", await service.Client.GetStringAsync("/remote.js"));

        using (var client = await Client.Connect(service))
        {
            await client.Send(UpdateScriptList, new[] { url });
            // Gives the service time to register the watch before the file changes.
            await Task.Delay(3000);
            service.WriteFile("app.js", "v2");
            Assert.Equal(url, (string)(await client.Receive(UrlsContentChanged))[0]!);
            await client.Close();
        }
        ServiceProcess.WaitUntil(() => service.Output.Contains("Disconnected from WebSocket connection"), "closed connection kept");
        using (var dropped = await Client.Connect(service))
        {
            dropped.Abort();
        }
        // Three parts means exactly two disconnects were logged: the clean close and the abort.
        ServiceProcess.WaitUntil(() => service.Output.Split("Disconnected from WebSocket connection").Length == 3, "dropped connection kept");

        using var first = await Client.Connect(service);
        using var second = await Client.Connect(service);
        await first.Send(UpdateScriptList, new[] { url });
        await second.Send(UpdateScriptList, new[] { otherUrl });
        await Task.Delay(3000);
        service.WriteFile("app.js", "v3");
        service.WriteFile("other.js", "v3");

        // Each client must get the URL it watches; Contains allows other URLs in the same message.
        Assert.Contains(url, (await first.Receive(UrlsContentChanged)).AsArray().Select(u => (string)u!));
        Assert.Contains(otherUrl, (await second.Receive(UrlsContentChanged)).AsArray().Select(u => (string)u!));

        // A fetch that fails for a while is no change
        using var third = await Client.Connect(service);
        await third.Send(UpdateScriptList, new[] { $"{service.Url}/remote.js" });
        await Task.Delay(3000);
        // The receive starts before the failure window. Since the remote returns "r1" again
        // afterwards, no change is expected.
        var change = third.Receive(UrlsContentChanged);
        failing = true;
        await Task.Delay(2500);
        failing = false;
        await Task.Delay(2500);
        // Not completed means no change notice came in those 5 s.
        Assert.False(change.IsCompleted);
    }
}
