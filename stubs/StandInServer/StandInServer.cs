// Stand-in for the outside servers PelreLin talks to, which cannot be had here: the account server
// (sign-in), the update server, an OpenAI-compatible relay gateway and the flag wallpaper host. It
// serves only the routes the program calls, on 127.0.0.1, with users kept in memory.
//
//   dotnet run --project stubs/StandInServer -- --port 5080 --version 0.2.0 --installer "$PWD/PelreLin-Setup.exe"
//          --relay-key sk-test --models gpt-4o,gpt-4o-mini --quota-total-usd 20 --quota-used-usd 5
//          --wallpapers "$PWD/wallpapers"
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

namespace PelreLin.StandInServer;

public static class StandIn
{
    private sealed record User(int Id, string Email, string Password, string DisplayName);

    private sealed record AuthRequest(string? Email, string? Password, string? DisplayName);

    public static void Main(string[] args) => Create(args).Run();

    /// <summary>The server, not started; <c>--port 0</c> picks a free port (read it from Urls after start).</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var config = builder.Configuration;
        var port = config.GetValue("port", 5080);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();

        var users = new ConcurrentDictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        var tokens = new ConcurrentDictionary<string, User>();
        var nextId = 0;
        var version = config["version"] ?? "0.1.0";
        var installer = config["installer"];
        var relayKey = config["relay-key"] ?? "";
        var models = (config["models"] ?? "gpt-4o-mini").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var quotaTotal = double.Parse(config["quota-total-usd"] ?? "0", CultureInfo.InvariantCulture);
        var quotaUsed = double.Parse(config["quota-used-usd"] ?? "0", CultureInfo.InvariantCulture);

        // The flag wallpaper host: <code>.jpg|.jpeg|.png|.webp and an optional manifest.json.
        if (config["wallpapers"] is { } wallpapers)
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.GetFullPath(wallpapers)), RequestPath = "/wallpapers" });

        IResult Detail(int status, string detail) => Results.Json(new { detail }, statusCode: status);

        IResult Issue(User user)
        {
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = user;
            return Results.Json(new { accessToken = token, user = new { id = user.Id, email = user.Email, displayName = user.DisplayName } });
        }

        string? Bearer(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
        }

        app.MapPost("/api/auth/register", (AuthRequest body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Email) || !body.Email.Contains('@'))
                return Detail(400, "请输入有效邮箱");
            if (body.Password is not { Length: >= 6 })
                return Detail(400, "密码至少 6 位");
            var user = new User(Interlocked.Increment(ref nextId), body.Email.Trim(), body.Password,
                string.IsNullOrWhiteSpace(body.DisplayName) ? body.Email.Split('@')[0] : body.DisplayName.Trim());
            return users.TryAdd(user.Email, user) ? Issue(user) : Detail(409, "该邮箱已注册");
        });

        app.MapPost("/api/auth/login", (AuthRequest body) =>
            users.TryGetValue(body.Email?.Trim() ?? "", out var user) && user.Password == body.Password
                ? Issue(user)
                : Detail(401, "邮箱或密码错误"));

        app.MapGet("/api/update/check", (HttpRequest request) =>
        {
            if (Bearer(request) is not { } token || !tokens.ContainsKey(token))
                return Detail(401, "请先登录 PelreLin 账号");
            var download = installer is null
                ? ""
                : $"{request.Scheme}://{request.Host}/api/update/download/{Uri.EscapeDataString(Path.GetFileName(installer))}";
            return Results.Json(new
            {
                schemaVersion = 1,
                version,
                channel = "stable",
                downloadUrl = download,
                notes = $"PelreLin {version}",
                silentArgs = "/S",
                releasedAt = File.Exists(installer) ? File.GetLastWriteTimeUtc(installer).ToString("O") : "",
            });
        });

        app.MapGet("/api/update/download/{name}", (string name) =>
            installer != null && File.Exists(installer) && name == Path.GetFileName(installer)
                ? Results.File(Path.GetFullPath(installer), "application/octet-stream", name)
                : Results.NotFound());

        // OpenAI-compatible gateway routes, checked against --relay-key.
        var v1 = app.MapGroup("/v1").AddEndpointFilter(async (ctx, next) =>
            Bearer(ctx.HttpContext.Request) == relayKey
                ? await next(ctx)
                : Results.Json(new { error = new { message = "无效的 API Key", type = "invalid_request_error" } }, statusCode: 401));
        v1.MapGet("/models", () => Results.Json(new
        {
            @object = "list",
            data = models.Select(id => new { id, @object = "model", owned_by = "stand-in" }),
        }));
        v1.MapGet("/dashboard/billing/subscription", () => Results.Json(new { hard_limit_usd = quotaTotal }));
        v1.MapGet("/dashboard/billing/usage", () => Results.Json(new { total_usage = quotaUsed * 100 }));

        return app;
    }
}
