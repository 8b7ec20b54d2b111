using App.Model.Proxy;
using Microsoft.AspNetCore.Diagnostics;
using App.Service;
using App.Service.Watcher;

internal class Program
{
    private static void Main(string[] args)
    {
            var builder = WebApplication.CreateBuilder(args);

            builder.Services.AddControllers()
                .AddJsonOptions(options => options.JsonSerializerOptions.Converters.Add(new PathModelJsonConverter()));
            // Redirects and cookies are the browser's: the proxy hands them on
            builder.Services.AddHttpClient("ProxyClient")
                .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

            // Add the services
            builder.Services.AddSingleton<App.Service.System.FileSystemService>();
            builder.Services.AddSingleton<App.Service.System.ProcessManager>();
            builder.Services.AddTransient<App.Service.WebSocketService>(); // one per connection
            // The host's own args instance is registered, so the service sees the same flags the
            // host was started with.
            builder.Services.AddSingleton(new App.Service.System.CommandLineService(args));
            builder.Services.AddSingleton<App.Service.System.GroupTrackingService>();
            builder.Services.AddSingleton<App.Service.System.AppService>();
            builder.Services.AddScoped<App.Service.Proxy.ProxyService>();
            
            var app = builder.Build();

            // A service's refusal reaches the caller as an error status with its message
            app.UseExceptionHandler(errorApp => errorApp.Run(async context =>
            {
                var error = context.Features.Get<IExceptionHandlerFeature>()?.Error;
                // With no error feature the body stays empty. The status is whatever the exception
                // handler middleware has set.
                await context.Response.WriteAsync(error?.Message ?? string.Empty);
            }));

            // This must come before MapControllers so that controller endpoints receive WebSocket
            // upgrade requests.
            app.UseWebSockets();

            app.UseHttpsRedirection();
            app.UseAuthorization();
            app.MapControllers();

            // The task is discarded: the watcher loop runs beside the host for the life of the
            // process, and nothing awaits it or observes its exceptions.
            _ = FileContentChangeWatcher.StartUpdating();
            app.Run();
        }
}
