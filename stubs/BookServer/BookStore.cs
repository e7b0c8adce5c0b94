// Stand-in for the online book store the client talks to: a small working replacement over ASP.NET Core on the
// loopback address. Its catalogue comes from store.json; sessions, devices, shelves, orders, balances, comments and
// feedback live in memory. Sign-in and balances are plain stand-ins (balances start at 0; only SetBalance sets one).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BookServer
{
    /// <summary>
    /// The store server. <c>POST {Url}/api/{MethodName}</c> with a JSON body of lower-case argument names, session in
    /// the <c>X-Token</c> header; replies <c>{"returncode", "message", "data"}</c>. Files under /files/ and /covers/.
    /// </summary>
    public sealed partial class BookStore : IDisposable
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = new LowerCasePolicy(),
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>The API methods: every method of this class taking one Call and returning object.</summary>
        private static readonly Dictionary<string, MethodInfo> Methods = typeof(BookStore)
            .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
            .Where(m => m.ReturnType == typeof(object) && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(Call) }))
            .ToDictionary(m => m.Name, StringComparer.OrdinalIgnoreCase);

        private readonly object gate = new object();
        private readonly StoreData data;
        private readonly Dictionary<string, StoreBook> books;
        /// <summary>Served files by request path.</summary>
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private readonly HashSet<string> userChallenges = new HashSet<string>();
        private readonly HashSet<string> deviceChallenges = new HashSet<string>();
        /// <summary>Issued device certificates by sn.</summary>
        private readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
        private readonly List<string> connections = new List<string>();
        private readonly List<string> feedback = new List<string>();
        private WebApplication app;

        private BookStore(StoreData data)
        {
            this.data = data;
            books = data.Books.ToDictionary(b => b.Key);
            foreach (StoreBook book in data.Books)
            {
                book.Cover = StoreFiles.Cover(book.BookId);
                files["/covers/" + book.Key + ".png"] = book.Cover;
                foreach (StoreChapter chapter in book.Chapters)
                {
                    chapter.DecryptKey = chapter.IsFree ? null : NewToken();
                    chapter.File = StoreFiles.Package(chapter.Text, chapter.DecryptKey);
                    chapter.Sha1 = Convert.ToHexString(SHA1.HashData(chapter.File)).ToLowerInvariant();
                    files[FilePath(book, chapter)] = chapter.File;
                }
            }
        }

        /// <summary>The base address the server listens on, e.g. "http://127.0.0.1:5080".</summary>
        public string Url { get; private set; }

        /// <summary>Starts a store on the address (port 0 picks a free port); storeFile defaults to store.json next to this assembly.</summary>
        public static BookStore Start(string url = "http://127.0.0.1:0", string storeFile = null)
        {
            storeFile = storeFile ?? Path.Combine(Path.GetDirectoryName(typeof(BookStore).Assembly.Location), "store.json");
            var store = new BookStore(StoreData.Load(storeFile));
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(url);
            store.app = builder.Build();
            store.app.Run(store.HandleAsync);
            store.app.StartAsync().GetAwaiter().GetResult();
            store.Url = store.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            return store;
        }

        /// <summary>Sets a store user's balance (the only way a balance changes, besides orders).</summary>
        public void SetBalance(string userName, int balance)
        {
            lock (gate)
            {
                StoreUser user = data.Users.FirstOrDefault(u => u.UserName == userName);
                if (user == null)
                {
                    throw new ArgumentException("no store user " + userName, nameof(userName));
                }
                user.Balance = balance;
            }
        }

        /// <summary>Completes when the server is shut down (Ctrl+C or StopAsync).</summary>
        public Task WaitForShutdownAsync()
        {
            return app.WaitForShutdownAsync();
        }

        /// <summary>Stops the server (again: nothing).</summary>
        public async Task StopAsync()
        {
            WebApplication running = app;
            app = null;
            if (running != null)
            {
                await running.StopAsync();
                await running.DisposeAsync();
            }
        }

        public void Dispose()
        {
            StopAsync().GetAwaiter().GetResult();
        }

        private async Task HandleAsync(HttpContext ctx)
        {
            string path = ctx.Request.Path.Value ?? "";
            if (HttpMethods.IsGet(ctx.Request.Method) && files.TryGetValue(path, out byte[] bytes))
            {
                ctx.Response.ContentType = path.EndsWith(".png") ? "image/png" : "application/octet-stream";
                await ctx.Response.Body.WriteAsync(bytes);
                return;
            }
            if (!HttpMethods.IsPost(ctx.Request.Method) || !path.StartsWith("/api/")
                || !Methods.TryGetValue(path.Substring(5), out MethodInfo method))
            {
                ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            object reply;
            try
            {
                string body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
                using (JsonDocument doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body))
                {
                    var call = new Call
                    {
                        Args = doc.RootElement,
                        BaseUrl = ctx.Request.Scheme + "://" + ctx.Request.Host,
                        Token = ctx.Request.Headers["X-Token"].ToString()
                    };
                    lock (gate)
                    {
                        sessions.TryGetValue(call.Token, out call.Session);
                        reply = method.Invoke(this, new object[] { call });
                    }
                }
            }
            catch (Exception e) when (e is JsonException || e.InnerException is StoreError)
            {
                reply = e.InnerException is StoreError err ? Error(err.Code, err.Message) : Error(4001, "参数错误");
            }
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.Body.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(reply, Json));
        }

        private static Dictionary<string, object> Ok(object data = null)
        {
            return new Dictionary<string, object> { ["returncode"] = 0, ["message"] = "ok", ["data"] = data };
        }

        private static Dictionary<string, object> Error(int code, string message)
        {
            return new Dictionary<string, object> { ["returncode"] = code, ["message"] = message, ["data"] = null };
        }

        private static string NewToken()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }

        private static string FilePath(StoreBook book, StoreChapter chapter)
        {
            return "/files/" + book.Key + "/" + chapter.ChapterId + ".snb";
        }

        /// <summary>One API request: its arguments, session and the base URL for the links it hands out.</summary>
        private sealed class Call
        {
            public JsonElement Args;
            public string BaseUrl;
            public string Token;
            public Session Session;

            /// <summary>The argument as text (numbers and bools as their JSON text), or null when missing.</summary>
            public string Str(string name)
            {
                if (Args.ValueKind == JsonValueKind.Object)
                {
                    foreach (JsonProperty p in Args.EnumerateObject())
                    {
                        if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                        {
                            return p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()
                                : p.Value.ValueKind == JsonValueKind.Null ? null : p.Value.GetRawText();
                        }
                    }
                }
                return null;
            }

            public long Num(string name)
            {
                return long.TryParse(Str(name), out long n) ? n : 0;
            }

            public bool Flag(string name)
            {
                string s = Str(name);
                return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>The signed-in user of the session; 1001 without one.</summary>
            public StoreUser User()
            {
                return Session?.User ?? throw new StoreError(1001, "未登录或会话无效");
            }
        }

        private sealed class Session
        {
            /// <summary>Null for the anonymous (system token) session.</summary>
            public StoreUser User;
            public string Sn;
        }

        private sealed class Device
        {
            public StoreUser User;
            public string DeviceType;
            public string Key;
            public RSA PublicKey;
        }

        private sealed class StoreError : Exception
        {
            public StoreError(int code, string message) : base(message)
            {
                Code = code;
            }

            public int Code { get; }
        }

        private sealed class LowerCasePolicy : JsonNamingPolicy
        {
            public override string ConvertName(string name)
            {
                return name.ToLowerInvariant();
            }
        }
    }
}
