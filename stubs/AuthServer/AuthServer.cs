// Plain stand-in for the sign-in service, not the real one: it signs in anyone who opens a login
// page, keeps its state in memory and binds to 127.0.0.1 only. It answers the /api/ paths that the
// launcher's LoginConfig names, the login page of each attempt (?nickname= names the player), and
// the player-data path /api/players/{uuid}?app={app}.
using System;
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace AuthServer
{
    public static class AuthServer
    {
        public static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
            Create(url).Run();
        }

        /// <summary>A server for the given http://127.0.0.1:port URL; port 0 takes a free port.</summary>
        public static WebApplication Create(string url)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(url);
            WebApplication app = builder.Build();

            var attempts = new ConcurrentDictionary<string, Player>();
            var approved = new ConcurrentDictionary<string, Player>();
            var sessions = new ConcurrentDictionary<string, Player>();
            var players = new ConcurrentDictionary<string, Player>();

            app.MapPost("/api/create_login_attempt", (HttpRequest request) =>
            {
                string attemptId = Guid.NewGuid().ToString("N");
                attempts[attemptId] = null;
                return Results.Json(new { attemptId, loginUrl = $"{request.Scheme}://{request.Host}/login?attempt={attemptId}" });
            });

            app.MapGet("/login", (string attempt, string nickname) =>
            {
                if (attempt == null || !attempts.ContainsKey(attempt))
                {
                    return Results.NotFound("Unknown login attempt.\n");
                }

                string name = string.IsNullOrWhiteSpace(nickname) ? "Player" : nickname;
                Player player = players.Values.FirstOrDefault(p => p.nickname == name) ?? new Player(Guid.NewGuid().ToString(), name);
                players[player.uuid] = player;
                approved[attempt] = player;
                return Results.Text($"Signed in as {name}. You can return to the launcher.\n");
            });

            app.MapGet("/api/login_attempt_status", (string attempt) =>
                attempt != null && attempts.ContainsKey(attempt)
                    ? Results.Json(new { status = approved.ContainsKey(attempt) ? "approved" : "pending" })
                    : Results.NotFound());

            app.MapPost("/api/claim_login_attempt", (string attempt) =>
            {
                if (attempt == null || !approved.TryRemove(attempt, out Player player))
                {
                    return Results.BadRequest();
                }

                attempts.TryRemove(attempt, out _);
                string token = Guid.NewGuid().ToString("N");
                sessions[token] = player;
                return Results.Json(new { token, player.uuid, player.nickname });
            });

            app.MapGet("/api/me", (HttpRequest request) =>
                sessions.TryGetValue(BearerToken(request), out Player player) ? Results.Json(player) : Results.Unauthorized());

            app.MapPost("/api/logout", (HttpRequest request) =>
                sessions.TryRemove(BearerToken(request), out _) ? Results.Json(new { }) : Results.Unauthorized());

            app.MapGet("/api/players/{uuid}", (string uuid) =>
                players.TryGetValue(uuid, out Player player) ? Results.Json(player) : Results.NotFound());

            return app;
        }

        private static string BearerToken(HttpRequest request)
        {
            string header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7) : string.Empty;
        }

        private sealed record Player(string uuid, string nickname);
    }
}
