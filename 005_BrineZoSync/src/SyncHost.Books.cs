using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace BrineZo.Sync;

/// <summary>The routes a paired phone uses once its request has passed the checks.</summary>
public sealed partial class SyncHost
{
    private async Task BooksAsync(HttpContext ctx, bool post, string path, byte[] body, string deviceId)
    {
        switch (post, path)
        {
            case (false, "/api/companies"):
                await Reply(ctx, 200, companies.LoadAll().Select(c => new
                {
                    c.Number, c.Name, years = companies.Years(c.Number),
                }));
                return;
            default:
                await Reply(ctx, 404, new { error = "Unknown request." });
                return;
        }
    }
}
