using App.Model.Proxy;
using App.Service;
using App.Service.Watcher;

internal class Program
{
    private static void Main(string[] args)
    {
            var builder = WebApplication.CreateBuilder(args);

            builder.Services.AddControllers()
                .AddJsonOptions(options => options.JsonSerializerOptions.Converters.Add(new PathModelJsonConverter()));
            builder.Services.AddHttpClient("ProxyClient");

            // Add WebSocketService as a singleton
            builder.Services.AddSingleton<App.Service.System.FileSystemService>();
            builder.Services.AddSingleton<App.Service.System.ProcessManager>();
            builder.Services.AddSingleton<App.Service.WebSocketService>();
            builder.Services.AddSingleton(new App.Service.System.CommandLineService(args));
            builder.Services.AddSingleton<App.Service.System.GroupTrackingService>();
            builder.Services.AddSingleton<App.Service.System.AppService>();
            builder.Services.AddScoped<App.Service.Proxy.ProxyService>();
            
            var app = builder.Build();

            app.UseWebSockets();

            app.UseHttpsRedirection();
            app.UseAuthorization();
            app.MapControllers();

            _ = FileContentChangeWatcher.StartUpdating();
            app.Run();
        }
}
