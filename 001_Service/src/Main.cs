using App.Service;
using App.Service.Watcher;

internal class Program
{
    private static void cb(string[] args)
    {
            var builder = WebApplication.CreateBuilder(args);

            builder.Services.AddControllers();

            // Add WebSocketService as a singleton
            builder.Services.AddSingleton<App.Service.System.FileSystemService>();
            builder.Services.AddSingleton<App.Service.System.ProcessManager>();
            builder.Services.AddSingleton<App.Service.WebSocketService>();
            
            var app = builder.Build();

            app.UseWebSockets();

            app.UseHttpsRedirection();
            app.UseAuthorization();
            app.MapControllers();
            app.Run();
        }
}
