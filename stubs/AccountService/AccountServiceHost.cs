// Stand-in for the account web service: the endpoints the client's AccountClient, WorldDirectory,
// LeaderboardClient and FeedbackClient call, with just enough behind them for the client to run.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GameCore;
using LiteNetLib;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AccountService
{
    /// <summary>
    /// The account service stand-in, started in-process: accounts (in memory, or in a JSON file when
    /// one is named), tickets signed with the secret the world servers share, the world list with
    /// populations asked of each world by <see cref="WorldQuery"/>, and feedback written to the console.
    /// </summary>
    public sealed class AccountServiceHost
    {
        /// <summary>The secret both stand-ins use when none is set, so they agree out of the box.</summary>
        public const string DevelopmentSecret = "dev-secret";

        private const int PingTimeoutMilliseconds = 500;
        private const int LeaderboardPageSize = 200;

        public sealed record Account(string Username, string Email, byte[] Salt, byte[] Hash);
        public sealed record RegisterRequest(string username, string email, string password);
        public sealed record LoginRequest(string usernameOrEmail, string password);
        public sealed record FeedbackRequest(string title, string description);

        private readonly string _secret;
        private readonly IReadOnlyList<WorldInfo> _worlds;
        private readonly string _accountsFile;
        private readonly List<Account> _accounts;
        private readonly ConcurrentDictionary<uint, TaskCompletionSource<int>> _pings = new();
        private readonly NetManager _pinger;
        private WebApplication _app;
        private int _nextToken;

        private AccountServiceHost(string secret, IReadOnlyList<WorldInfo> worlds, string accountsFile)
        {
            _secret = secret;
            _worlds = worlds;
            _accountsFile = accountsFile;
            _accounts = accountsFile != null && File.Exists(accountsFile)
                ? JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(accountsFile))
                : new List<Account>();

            // Worlds answer a WorldQuery as a LiteNetLib unconnected message, so the ping goes
            // through LiteNetLib too.
            var listener = new EventBasedNetListener();
            listener.NetworkReceiveUnconnectedEvent += (from, reader, type) =>
            {
                if (WorldQuery.TryReadAnswer(reader.RawData, reader.Position, reader.AvailableBytes, out uint token, out int population)
                    && _pings.TryRemove(token, out var answer))
                    answer.TrySetResult(population);
            };
            _pinger = new NetManager(listener) { UnconnectedMessagesEnabled = true, UnsyncedEvents = true };
            _pinger.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0);
        }

        /// <summary>The address it listens on, e.g. http://localhost:8080.</summary>
        public string Url => _app.Urls.First();

        /// <summary>Listens on localhost at <paramref name="port"/>; 0 takes any free port on 127.0.0.1.</summary>
        public static AccountServiceHost Start(int port, string secret, IReadOnlyList<WorldInfo> worlds, string accountsFile = null)
        {
            var host = new AccountServiceHost(secret, worlds, accountsFile);
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            WebApplication app = builder.Build();
            app.Urls.Add(port == 0 ? "http://127.0.0.1:0" : $"http://localhost:{port}");
            app.MapPost("/api/auth/register", host.Register);
            app.MapPost("/api/auth/login", host.Login);
            app.MapGet("/api/worlds", host.ListWorlds);
            app.MapGet("/api/leaderboards", host.Leaderboard);
            app.MapPost("/api/feedback", host.Feedback);
            app.Start();
            host._app = app;
            return host;
        }

        public void Stop()
        {
            _app.StopAsync().GetAwaiter().GetResult();
            _pinger.Stop();
        }

        public void WaitForShutdown()
        {
            _app.WaitForShutdown();
            _pinger.Stop();
        }

        private IResult Register(RegisterRequest request)
        {
            if (!AccountRules.TryValidateRegistration(request.username, request.email, request.password, out string rule))
                return Error(400, rule);
            lock (_accounts)
            {
                if (Find(request.username) != null)
                    return Error(409, "That username is taken.");
                if (Find(request.email) != null)
                    return Error(409, "That email address already has an account.");
                byte[] salt = RandomNumberGenerator.GetBytes(16);
                _accounts.Add(new Account(request.username, request.email, salt, Hash(request.password, salt)));
                if (_accountsFile != null)
                    File.WriteAllText(_accountsFile, JsonSerializer.Serialize(_accounts));
            }
            return SignIn(request.username);
        }

        private IResult Login(LoginRequest request)
        {
            Account account;
            lock (_accounts)
                account = Find(request.usernameOrEmail);
            if (account == null || !CryptographicOperations.FixedTimeEquals(account.Hash, Hash(request.password ?? string.Empty, account.Salt)))
                return Error(401, "Wrong username or password.");
            return SignIn(account.Username);
        }

        private async Task<IResult> ListWorlds()
        {
            int[] populations = await Task.WhenAll(_worlds.Select(Ping));
            return Results.Json(new
            {
                worlds = _worlds.Select((w, i) => new
                {
                    id = w.Id,
                    displayName = w.DisplayName,
                    address = w.Address,
                    port = w.Port,
                    population = Math.Max(0, populations[i]),
                    populationKnown = populations[i] >= 0,
                }),
            });
        }

        /// <summary>Everyone it holds, ranked; it keeps no levels or XP, so those are 0.</summary>
        private IResult Leaderboard(string category, int limit = LeaderboardPageSize)
        {
            bool isSkill = Skill.TryParse(category, out SkillId skill);
            if (!isSkill && category != "overall" && category != "overall-xp")
                return Error(404, $"There is no leaderboard called '{category}'.");
            string[] names;
            lock (_accounts)
                names = _accounts.Select(a => a.Username).ToArray();
            return Results.Json(new
            {
                category = isSkill ? Skill.DisplayName(skill) : category,
                title = isSkill ? Skill.DisplayName(skill) : category == "overall" ? "Total level" : "Total XP",
                kind = isSkill ? "skill" : "overall",
                offset = 0,
                limit,
                totalEntries = names.Length,
                entries = names.Take(limit).Select((name, i) => new
                {
                    rank = i + 1,
                    characterId = 0,
                    characterName = name,
                    level = 0,
                    xp = 0L,
                    maxedSkills = 0,
                }),
            });
        }

        private IResult Feedback(HttpRequest http, FeedbackRequest request)
        {
            string authorization = http.Headers.Authorization.ToString();
            if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal)
                || !AuthTicket.TryValidate(_secret, authorization.Substring("Bearer ".Length), out string username))
                return Error(401, "Your sign-in has expired. Sign in again to send feedback.");
            Console.WriteLine($"Feedback from {username}: {request.title}");
            return Results.Json(new { });
        }

        private IResult SignIn(string username)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            return Results.Json(new
            {
                username,
                ticket = AuthTicket.Issue(_secret, username, now, AuthTicket.DefaultLifetime),
                expiresAtUnixSeconds = (now + AuthTicket.DefaultLifetime).ToUnixTimeSeconds(),
            });
        }

        /// <summary>The population a world reports, or -1 when it does not answer in time.</summary>
        private async Task<int> Ping(WorldInfo world)
        {
            if (!IPAddress.TryParse(world.Address, out IPAddress address))
                return -1;
            uint token = (uint)Interlocked.Increment(ref _nextToken);
            var answer = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pings[token] = answer;
            byte[] query = new byte[WorldQuery.QueryBytes];
            WorldQuery.WriteQuery(query, token);
            _pinger.SendUnconnectedMessage(query, new IPEndPoint(address, world.Port));
            Task first = await Task.WhenAny(answer.Task, Task.Delay(PingTimeoutMilliseconds));
            _pings.TryRemove(token, out _);
            return first == answer.Task ? answer.Task.Result : -1;
        }

        private Account Find(string usernameOrEmail) => _accounts.FirstOrDefault(a =>
            string.Equals(a.Username, usernameOrEmail, StringComparison.OrdinalIgnoreCase)
            || string.Equals(a.Email, usernameOrEmail, StringComparison.OrdinalIgnoreCase));

        private static byte[] Hash(string password, byte[] salt)
            => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

        private static IResult Error(int status, string message)
            => Results.Json(new { error = message }, statusCode: status);
    }
}
