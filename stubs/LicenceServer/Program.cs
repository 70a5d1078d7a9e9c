// STAND-IN for the licence server, which cannot be had here. It ALWAYS REFUSES: every path the
// program posts to (/begin, /activate, /surrender, /status) gets {"ok":false,"message":...}, the
// refusal shape ActivationClient reads. It issues, signs and accepts nothing.
// Start: dotnet run --project stubs/LicenceServer -- PORT   (binds 127.0.0.1:PORT; 0 picks a free port)
// Point the program at it with license-server.txt in the licence store's folder: http://127.0.0.1:PORT

using Microsoft.AspNetCore.Builder;

namespace LicenceServer;

public static class RefusingLicenceServer
{
    public const string Refusal = "This licence server is a stand-in and refuses every request.";

    /// <summary>The stand-in, bound to 127.0.0.1 on <paramref name="port"/> (0: a free one); not started.</summary>
    public static WebApplication Build(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        foreach (var path in new[] { "/begin", "/activate", "/surrender", "/status" })
            app.MapPost(path, () => Results.Json(new { ok = false, message = Refusal }));
        return app;
    }

    public static void Main(string[] args)
    {
        var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
        var app = Build(port);
        app.Start();
        Console.WriteLine("Refusing licence server stand-in on " + string.Join(", ", app.Urls));
        app.WaitForShutdown();
    }
}
