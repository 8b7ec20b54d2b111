using App.Model.Config;
using App.Service.System;

namespace Tests;

public class StartTests
{
    [Fact]
    public async Task ModelProgramAnswersHelloWorld()
    {
        using var model = ServiceProcess.StartModel();

        Assert.Equal("Hello World!", await model.Client.GetStringAsync("/"));
    }

    [Fact]
    public async Task OverridePathIsWrittenAndReadAsString()
    {
        var fileSystem = new FileSystemService();
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "configuration.yml");
        var config = new ConfigModel
        {
            Overrides = [new ConfigOverrideModel { Path = "/api/x?a=1&a=2", Type = "CONTENT", Value = "hi" }],
        };

        await fileSystem.WriteYaml(path, config, checkExists: false);
        var read = await fileSystem.ReadYaml<ConfigModel>(path);

        // The repeated query keys must be written unquoted and read back as the same text.
        Assert.Contains("path: /api/x?a=1&a=2", File.ReadAllText(path));
        var theOverride = Assert.Single(read.Overrides);
        Assert.Equal("/api/x?a=1&a=2", theOverride.Path.ToString());
        Assert.Equal("hi", theOverride.Value);
    }

    [Fact]
    public async Task ServiceStartsWithShippedConfiguration()
    {
        // Climbs from the test's build output to the 001_Service project folder; moving either
        // breaks this path.
        var shipped = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../001_Service/data/configuration.yml"));
        using var service = ServiceProcess.StartService(shipped);

        Assert.Contains("Now listening on: " + service.Url, service.Output);
        // The config API serializes the shipped host value as JSON, so this matches the compact
        // form.
        Assert.Contains("\"host\":\"http://localhost:4200/\"", await service.Client.GetStringAsync("/proxy-settings-panel/api/config"));
    }
}
