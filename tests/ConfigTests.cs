using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;

namespace Tests;

public class ConfigTests
{
    private const string Api = "/proxy-settings-panel/api";

    /// <summary>
    /// YAML for a user file holding one CONTENT override, with id user at /user, answering with
    /// value.
    /// </summary>
    private static string UserFile(string value) => $"overrides:\n- id: user\n  path: /user\n  type: CONTENT\n  value: {value}\n";

    [Fact]
    public async Task ReadsBaseMergedWithPortableUserFile()
    {
        using var remote = new RemoteApp(_ => { });
        // In portable mode the user file is read from data/ under the service root.
        using var service = ServiceProcess.StartService(remote.Configuration("[{id: base, path: /base, type: CONTENT, value: base}]"), "--portable");
        // The file is written after the service started, and the following requests still see it.
        service.WriteFile("data/configuration.user.yml", UserFile("from user file"));

        var overrides = JsonNode.Parse(await service.Client.GetStringAsync($"{Api}/config"))!["overrides"]!.AsArray();

        // Base overrides come first, then the user-file overrides.
        Assert.Equal(["base", "user"], overrides.Select(o => (string)o!["id"]!));
        Assert.Equal("/user", (string)overrides[1]!["path"]!);
        Assert.Equal("from user file", await service.Client.GetStringAsync("/user"));
    }

    [Fact]
    public async Task SaveWritesUserFileAndLaterRequestsUseIt()
    {
        using var remote = new RemoteApp(app => app.MapGet("/saved", () => "remote"));
        // Without --portable, saving writes the user file under .config in the root.
        using var service = ServiceProcess.StartService(remote.Configuration());
        Assert.Equal("remote", await service.Client.GetStringAsync("/saved"));

        var config = JsonNode.Parse(await service.Client.GetStringAsync($"{Api}/config"))!;
        config["overrides"]!.AsArray().Add(JsonNode.Parse("""
            {"id":"saved","method":"GET","path":"/saved","type":"CONTENT","value":"saved","data":[{"type":"HEADER","value":"X-Saved: yes"}]}
            """));
        var answer = await service.Client.PostAsync($"{Api}/config", new StringContent(config.ToJsonString(), Encoding.UTF8, "application/json"));

        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        var saved = JsonNode.Parse(await answer.Content.ReadAsStringAsync())!["overrides"]![0]!;
        // A HEADER data entry is turned into a header, split at ": ", and removed from data on
        // save.
        Assert.Equal("""[{"key":"X-Saved","value":"yes"}]""", saved["headers"]!.ToJsonString());
        Assert.Empty(saved["data"]!.AsArray());
        Assert.True(File.Exists(Path.Combine(service.Root, ".config", "galvitec", "configuration.user.yml")));
        var served = await service.Client.GetAsync("/saved");
        Assert.Equal("saved", await served.Content.ReadAsStringAsync());
        Assert.Equal("yes", served.Headers.GetValues("X-Saved").Single());
    }

    [Fact]
    public async Task BackupsAreCreatedListedAndRestored()
    {
        using var remote = new RemoteApp(_ => { });
        using var service = ServiceProcess.StartService(remote.Configuration(), "--portable");
        service.WriteFile("data/configuration.user.yml", UserFile("first"));

        await service.Client.PostAsync($"{Api}/backups", null);
        var backup = Assert.Single(JsonNode.Parse(await service.Client.GetStringAsync($"{Api}/backups"))!.AsArray());
        // Waits past one second before changing the file. The count of 2 at the end shows that
        // restoring also adds a backup.
        Thread.Sleep(1100);
        service.WriteFile("data/configuration.user.yml", UserFile("second"));
        Assert.Equal("second", await service.Client.GetStringAsync("/user"));

        var restored = await service.Client.PostAsync($"{Api}/backups/{backup}/restore", null);

        Assert.Equal(HttpStatusCode.OK, restored.StatusCode);
        Assert.Equal("first", await service.Client.GetStringAsync("/user"));
        Assert.Equal(2, JsonNode.Parse(await service.Client.GetStringAsync($"{Api}/backups"))!.AsArray().Count);
    }

    [Fact]
    public async Task AnswersCurrentAndLatestVersion()
    {
        using var remote = new RemoteApp(app => app.MapGet("/release/version.json", () => """{"version":{"major":9,"minor":8,"patch":7}}"""));
        using var service = ServiceProcess.StartService(remote.Configuration(),
            new Dictionary<string, string> { ["LATEST_VERSION_URL"] = remote.Url + "release/version.json" });
        service.WriteFile("version.json", """{"platform":"linux","version":{"major":2,"minor":3,"patch":4}}""");

        var current = JsonNode.Parse(await service.Client.GetStringAsync($"{Api}/version"))!;
        var latest = JsonNode.Parse(await service.Client.GetStringAsync($"{Api}/version/latest"))!;

        Assert.Equal("linux", (string)current["platform"]!);
        Assert.Equal("""{"major":2,"minor":3,"patch":4}""", current["version"]!.ToJsonString());
        Assert.Equal("""{"major":9,"minor":8,"patch":7}""", latest["version"]!.ToJsonString());
    }
}
