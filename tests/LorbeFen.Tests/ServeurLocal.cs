/*
 * Starts a throwaway local HTTP server whose routes the caller supplies.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace LorbeFen.Tests;

/// <summary>Petit serveur HTTP de test sur 127.0.0.1, port libre choisi par le système.</summary>
internal static class ServeurLocal
{
    public static async Task<WebApplication> DemarrerAsync(Action<WebApplication> routes)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // Clearing the log providers keeps test output free of server logs.
        builder.Logging.ClearProviders();
        var app = builder.Build();
        // Routes are mapped before StartAsync, because the app is running once it returns.
        routes(app);
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// The first bound address is read after start, so it includes the chosen port.
    /// </summary>
    public static string Url(this WebApplication app) => app.Urls.First();
}
