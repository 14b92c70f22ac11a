// Stand-in for the Eltavan store (https://eltavanstudio.com/), the sign-in, billing and download
// service the launcher talks to: not the real service. It keeps its state in memory, seeded from
// data/accounts.json and data/catalog.json, and serves HTTPS on 127.0.0.1:443 with the certificate
// that stubs/setup.sh makes. Billing answers unpaid: an order stays pending until a test's or a
// try's own call to /admin/orders/{id}/paid marks it paid. Each request is logged to standard output.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using QRCoder;

var root = AppContext.BaseDirectory;
string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;
var project = Path.GetFullPath(Path.Combine(root, "..", "..", "..", "..", ".."));
var dataFolder = Setting("ELTAVAN_STORE_DATA", Path.Combine(project, "stubs", "store", "data"));
var pki = Setting("ELTAVAN_STORE_PKI", "/var/lib/eltavan-stub");
var state = new StoreState(
    dataFolder,
    Setting("ELTAVAN_STORE_LAUNCHER", Path.Combine(project, "EltavanStudio", "bin", "Release", "net48", "RaldeTix.exe")),
    Setting("ELTAVAN_STORE_GAME", Path.Combine(project, "stubs", "game", "bin", "Release", "net48", "PavilhaoCarmim-Win64-Shipping.exe")));

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, int.Parse(Setting("ELTAVAN_STORE_PORT", "443")), listen =>
    listen.UseHttps(X509Certificate2.CreateFromPemFile(Path.Combine(pki, "eltavanstudio.com.crt"), Path.Combine(pki, "eltavanstudio.com.key")))));
var app = builder.Build();

app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss} {context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
});

IResult Json(object body, int status = 200) => Results.Json(body, statusCode: status);
IResult Refuse(int status, string code, string message) => Json(new { error = code, message }, status);
async Task<JsonObject> Body(HttpRequest request)
{
    try { return await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject(); }
    catch (JsonException) { return new JsonObject(); }
}
string Text(JsonObject body, string name) => body[name] is JsonValue value && value.TryGetValue(out string text) ? text : null;
Account Caller(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) ? state.Session(header.Substring(7)) : null;
}
IResult Unauthorized() => Refuse(401, "unauthorized", "Sessão expirada. Entre novamente.");

app.MapGet("/downloads/RaldeTix.json", () =>
{
    var launcher = state.Launcher();
    return Json(new { version = launcher.Version, sha256 = launcher.Sha, size = launcher.Bytes.Length });
});
app.MapGet("/downloads/RaldeTix.exe", () => Results.Bytes(state.Launcher().Bytes, "application/octet-stream"));

app.MapPost("/api/v1/session/login", async (HttpRequest request) =>
{
    var body = await Body(request);
    var token = state.Login(Text(body, "email"), Text(body, "password"));
    return token == null ? Refuse(401, "invalid_credentials", "E-mail ou senha incorretos.") : Json(new { token });
});
app.MapPost("/api/v1/session/logout", (HttpRequest request) =>
{
    if (Caller(request) == null) return Unauthorized();
    state.Logout(request.Headers.Authorization.ToString().Substring(7));
    return Json(new { });
});

app.MapGet("/api/v1/catalog", () => Json(new { hospzu = state.Catalog() }));

app.MapGet("/api/v1/library", (HttpRequest request) =>
{
    var account = Caller(request);
    return account == null ? Unauthorized() : Json(state.Library(account));
});

app.MapPost("/api/v1/presence", async (HttpRequest request) =>
{
    var account = Caller(request);
    if (account == null) return Unauthorized();
    var presence = Text(await Body(request), "presence");
    if (presence != "online" && presence != "offline") return Refuse(400, "invalid_presence", "Presença inválida.");
    lock (state) account.Presence = presence;
    return Json(new { presence });
});

app.MapPost("/api/v1/checkout", async (HttpRequest request) =>
{
    var account = Caller(request);
    if (account == null) return Unauthorized();
    var body = await Body(request);
    var customer = body["customer"] as JsonObject ?? new JsonObject();
    long expected = body["expected_amount_cents"] is JsonValue amount && amount.TryGetValue(out long cents) ? cents : -1;
    return state.Checkout(account, Text(body, "product"), Text(customer, "full_name"), Text(customer, "cpf"), expected);
});
app.MapGet("/api/v1/checkout/pending", (HttpRequest request) =>
{
    var account = Caller(request);
    if (account == null) return Unauthorized();
    return state.Pending(account, request.Query["order_id"].ToString(), request.Query["status_only"] == "1");
});

app.MapPost("/api/v1/refunds", async (HttpRequest request) =>
{
    var account = Caller(request);
    if (account == null) return Unauthorized();
    var body = await Body(request);
    return state.Refund(account, Text(body, "order_id"), Text(body, "reason"), Text(body, "details"));
});

app.MapGet("/api/v1/game/manifest", (HttpRequest request) =>
{
    var account = Caller(request);
    if (account == null) return Unauthorized();
    var release = state.Release(account, request.Query["product"].ToString());
    return release == null ? Refuse(403, "forbidden", "Esta conta não tem acesso a este produto.") : Json(release.Manifest());
});
app.MapGet("/api/v1/game/package", (HttpRequest request) =>
{
    var account = Caller(request);
    if (account == null) return Unauthorized();
    var release = state.Release(account, request.Query["product"].ToString());
    return release == null ? Refuse(403, "forbidden", "Esta conta não tem acesso a este produto.") : Results.Bytes(release.Zip, "application/zip");
});
app.MapPost("/api/v1/game/launch", async (HttpRequest request) =>
{
    var account = Caller(request);
    if (account == null) return Unauthorized();
    return state.Launch(account, Text(await Body(request), "release_sha256"));
});
app.MapPost("/api/v1/game/activity", async (HttpRequest request) =>
{
    var account = Caller(request);
    if (account == null) return Unauthorized();
    var body = await Body(request);
    int elapsed = body["elapsed_seconds"] is JsonValue value && value.TryGetValue(out int seconds) ? seconds : -1;
    return state.Activity(account, Text(body, "ticket"), elapsed);
});

// Used only by tests and by tries, never by the launcher.
app.MapPost("/admin/reset", () => { state.Reset(); return Json(new { reset = true }); });
app.MapPost("/admin/orders/{id}/paid", (string id) => state.MarkPaid(id) ? Json(new { id, status = "paid" }) : Refuse(404, "order_not_found", "Pedido não encontrado."));
app.MapPost("/admin/grant", async (HttpRequest request) =>
{
    var body = await Body(request);
    return state.Grant(Text(body, "email"), Text(body, "product")) ? Json(new { granted = true }) : Refuse(404, "not_found", "Conta ou produto não encontrado.");
});
app.MapPost("/admin/release", async (HttpRequest request) => Json(new { version = state.Publish(Text(await Body(request), "version")) }));
app.MapPost("/admin/price", async (HttpRequest request) =>
{
    var body = await Body(request);
    state.SetPrice(body["price_cents"]?.GetValue<long>() ?? 0);
    return Json(new { price_cents = body["price_cents"]?.GetValue<long>() });
});
app.MapPost("/admin/launcher", async (HttpRequest request) =>
{
    var body = await Body(request);
    state.ServeLauncher(Text(body, "path"), Text(body, "version"));
    var launcher = state.Launcher();
    return Json(new { version = launcher.Version, sha256 = launcher.Sha, size = launcher.Bytes.Length });
});

Console.WriteLine("Loja substituta da Eltavan em https://eltavanstudio.com/ (127.0.0.1)");
app.Run();

sealed class Account
{
    internal string Email, Password, Presence;
    internal long Playtime;
    internal readonly HashSet<string> Owned = new();
    internal readonly List<Order> Orders = new();
}

sealed class Order
{
    internal string Id, Product, Status, PixCode, Qr, PaymentId, RefundStatus, RefundId, Email;
    internal long Amount, Created, Expires, Confirmed;
}

sealed class LauncherFile
{
    internal string Version, Sha;
    internal byte[] Bytes;
}

sealed class GameRelease
{
    internal string Product, Version, Executable, Sha;
    internal byte[] Zip;
    internal readonly SortedDictionary<string, string> Files = new(StringComparer.Ordinal);

    internal object Manifest() => new { version = Version, sha256 = Sha, executable = Executable, size = Zip.Length, files = Files };
}

sealed class StoreState
{
    const string Executable = "PavilhaoCarmim/Binaries/Win64/PavilhaoCarmim-Win64-Shipping.exe";
    readonly string data, launcherPath, gamePath;
    readonly ConcurrentDictionary<string, Account> sessions = new();
    readonly ConcurrentDictionary<string, (Account Account, string Sha)> tickets = new();
    readonly ConcurrentDictionary<string, int> reported = new();
    readonly Dictionary<string, GameRelease> releases = new();
    List<Account> accounts;
    JsonObject catalog;
    LauncherFile launcher;

    internal StoreState(string dataFolder, string launcherFile, string gameFile)
    {
        data = dataFolder;
        launcherPath = launcherFile;
        gamePath = gameFile;
        Reset();
    }

    internal void Reset()
    {
        lock (this)
        {
            accounts = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "accounts.json")))!.AsArray()
                .Select(row => new Account { Email = (string)row["email"], Password = (string)row["password"], Presence = (string)row["presence"] }).ToList();
            catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "catalog.json")))!.AsObject();
            sessions.Clear();
            tickets.Clear();
            reported.Clear();
            releases.Clear();
            releases["hospzu"] = Build("hospzu", (string)catalog["game_version"]);
            foreach (var product in new[] { "o-vigia", "vilarem" }) releases[product] = Build(product, "1.0.0");
            launcher = null;
        }
    }

    static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
    static string Sha(byte[] bytes) => Hex(SHA256.HashData(bytes));
    static string Random(int bytes) => Hex(RandomNumberGenerator.GetBytes(bytes));

    GameRelease Build(string product, string version)
    {
        var contents = new SortedDictionary<string, byte[]>(StringComparer.Ordinal)
        {
            [Executable] = File.ReadAllBytes(gamePath),
            [product == "hospzu" ? "PavilhaoCarmim/Content/Paks/pakchunk0.txt" : $"PavilhaoCarmim/Content/DLC/{product}.txt"] =
                Encoding.UTF8.GetBytes($"{product} {version}\n"),
        };
        var release = new GameRelease { Product = product, Version = version, Executable = Executable };
        using (var buffer = new MemoryStream())
        {
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                foreach (var (name, bytes) in contents)
                {
                    var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                    entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    using var stream = entry.Open();
                    stream.Write(bytes);
                    release.Files[name] = Sha(bytes);
                }
            release.Zip = buffer.ToArray();
        }
        release.Sha = Sha(release.Zip);
        return release;
    }

    /// <summary>The launcher file served, with its file version unless another is given.</summary>
    static LauncherFile ReadLauncher(string path, string version)
    {
        var bytes = File.ReadAllBytes(path);
        var info = FileVersionInfo.GetVersionInfo(path);
        return new LauncherFile { Bytes = bytes, Sha = Sha(bytes), Version = version ?? $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}.{info.FilePrivatePart}" };
    }

    internal LauncherFile Launcher()
    {
        lock (this) return launcher ??= ReadLauncher(launcherPath, null);
    }

    internal void ServeLauncher(string path, string version)
    {
        lock (this) launcher = ReadLauncher(path ?? launcherPath, version);
    }

    internal string Login(string email, string password)
    {
        var account = accounts.FirstOrDefault(item => string.Equals(item.Email, email, StringComparison.OrdinalIgnoreCase));
        if (account == null || password == null || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(account.Password), Encoding.UTF8.GetBytes(password))) return null;
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        sessions[token] = account;
        return token;
    }

    internal Account Session(string token) => sessions.TryGetValue(token, out var account) ? account : null;
    internal void Logout(string token) => sessions.TryRemove(token, out _);

    internal object Catalog()
    {
        lock (this)
        {
            var copy = catalog.DeepClone().AsObject();
            copy.Remove("game_version");
            return copy;
        }
    }

    internal object Library(Account account)
    {
        lock (this)
        {
            return new
            {
                email = account.Email,
                presence = account.Presence,
                playtime_seconds = account.Playtime,
                items = account.Owned.Select(product => new { product, license_status = "active", active = true, available = true, released = true }).ToArray(),
                orders = account.Orders.OrderByDescending(order => order.Created).Select(order => new
                {
                    id = order.Id,
                    product = order.Product,
                    status = order.Status,
                    license_status = order.Status == "paid" ? "active" : null,
                    asaas_payment_id = order.PaymentId,
                    refund_status = order.RefundStatus,
                    refund_id = order.RefundId,
                    available = order.Status == "paid",
                    release_date = (string)null,
                    amount = order.Amount,
                    currency = "BRL",
                    created_at = order.Created,
                }).ToArray(),
            };
        }
    }

    object PixAnswer(Order order, bool statusOnly)
    {
        if (order.Status == "paid")
            return new { owned = true, id = order.Id, order_id = order.Id, status = "paid", amount = order.Amount, currency = "BRL", email = order.Email, asaas_payment_id = order.PaymentId, confirmed_at = order.Confirmed };
        return new
        {
            id = order.Id,
            mode = "pix",
            provider = "asaas",
            status = order.Status,
            pix_code = statusOnly ? null : order.PixCode,
            qr_base64 = statusOnly ? null : order.Qr,
            amount = order.Amount,
            currency = "BRL",
            expires_at = order.Expires,
            email = order.Email,
        };
    }

    static bool ValidCpf(string value)
    {
        var digits = new string((value ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length != 11 || digits.Distinct().Count() == 1) return false;
        for (int length = 9; length <= 10; length++)
        {
            int sum = 0;
            for (int index = 0; index < length; index++) sum += (digits[index] - '0') * (length + 1 - index);
            int check = sum * 10 % 11 % 10;
            if (check != digits[length] - '0') return false;
        }
        return true;
    }

    // A Pix "copia e cola" code in the EMV layout the Brazilian central bank publishes, closed by its CRC16.
    static string PixCode(Order order)
    {
        static string Field(string id, string value) => id + value.Length.ToString("00") + value;
        var account = Field("00", "br.gov.bcb.pix") + Field("01", "pix@eltavanstudio.com");
        var payload = Field("00", "01") + Field("26", account) + Field("52", "0000") + Field("53", "986") +
            Field("54", (order.Amount / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)) + Field("58", "BR") +
            Field("59", "ELTAVAN STUDIO") + Field("60", "ALAGOINHAS") + Field("62", Field("05", order.Id.Substring(3, 25))) + "6304";
        ushort crc = 0xFFFF;
        foreach (var character in Encoding.ASCII.GetBytes(payload))
        {
            crc ^= (ushort)(character << 8);
            for (int bit = 0; bit < 8; bit++) crc = (ushort)((crc & 0x8000) != 0 ? (crc << 1) ^ 0x1021 : crc << 1);
        }
        return payload + crc.ToString("X4");
    }

    internal IResult Checkout(Account account, string product, string name, string cpf, long expected)
    {
        lock (this)
        {
            if (product != "hospzu") return Results.Json(new { error = "invalid_product", message = "Produto indisponível." }, statusCode: 400);
            if (account.Owned.Contains("hospzu"))
            {
                var paid = account.Orders.FirstOrDefault(order => order.Status == "paid" && order.Product == "hospzu");
                return Results.Json(paid != null ? PixAnswer(paid, true) : new { owned = true, status = "paid" });
            }
            var price = (long)catalog["price_cents"];
            if (!(bool)catalog["on_sale"]) return Results.Json(new { error = "not_on_sale", message = "As vendas ainda não estão disponíveis." }, statusCode: 409);
            if (expected != price) return Results.Json(new { error = "price_changed", message = "O preço de HOSPZU mudou." }, statusCode: 409);
            if ((bool)catalog["checkout_requires_buyer"] && (string.IsNullOrWhiteSpace(name) || name.Trim().Length < 3 || !ValidCpf(cpf)))
                return Results.Json(new { error = "invalid_customer", message = "Confira o nome completo e o CPF." }, statusCode: 400);
            foreach (var earlier in account.Orders.Where(order => order.Status == "pending")) earlier.Status = "canceled";
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var created = new Order { Id = "cs_" + Random(16), Product = "hospzu", Status = "pending", Amount = price, Created = now, Expires = now + 1800, Email = account.Email };
            created.PixCode = PixCode(created);
            using (var generator = new QRCodeGenerator())
            using (var code = generator.CreateQrCode(created.PixCode, QRCodeGenerator.ECCLevel.M))
                created.Qr = Convert.ToBase64String(new PngByteQRCode(code).GetGraphic(6));
            account.Orders.Add(created);
            return Results.Json(PixAnswer(created, false));
        }
    }

    internal IResult Pending(Account account, string id, bool statusOnly)
    {
        lock (this)
        {
            var order = string.IsNullOrEmpty(id)
                ? account.Orders.Where(item => item.Status == "pending").OrderByDescending(item => item.Created).FirstOrDefault()
                : account.Orders.FirstOrDefault(item => item.Id == id);
            if (order == null)
                return Results.Json(new { error = "order_not_found", message = "Nenhum pedido Pix pendente nesta conta." }, statusCode: 409);
            if (order.Status == "pending" && order.Expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) order.Status = "canceled";
            return Results.Json(PixAnswer(order, statusOnly));
        }
    }

    internal IResult Refund(Account account, string id, string reason, string details)
    {
        lock (this)
        {
            var order = account.Orders.FirstOrDefault(item => item.Id == id);
            if (order == null) return Results.Json(new { error = "order_not_found", message = "Pedido não encontrado nesta conta." }, statusCode: 404);
            if (order.RefundStatus != null) return Results.Json(new { error = "refund_exists", message = "Já existe uma solicitação de reembolso para este pedido." }, statusCode: 409);
            if (order.Status != "paid" || order.Product != "hospzu") return Results.Json(new { error = "not_refundable", message = "Este pedido não pode ser reembolsado." }, statusCode: 409);
            var length = (details ?? "").EnumerateRunes().Count();
            if (!new[] { "desempenho", "nao_esperado", "tecnico", "engano", "duplicada", "outro" }.Contains(reason) || length < 10 || length > 2000)
                return Results.Json(new { error = "invalid_request", message = "Escolha um motivo e explique com 10 a 2.000 caracteres." }, statusCode: 400);
            order.RefundStatus = "pending";
            order.RefundId = "REE-" + Random(4).ToUpperInvariant();
            return Results.Json(new { id = order.RefundId, order_id = order.Id, refund_status = order.RefundStatus });
        }
    }

    internal GameRelease Release(Account account, string product)
    {
        lock (this)
        {
            product = string.IsNullOrEmpty(product) ? "hospzu" : product;
            return account.Owned.Contains(product) && releases.TryGetValue(product, out var release) ? release : null;
        }
    }

    internal IResult Launch(Account account, string sha)
    {
        var release = Release(account, "hospzu");
        if (release == null) return Results.Json(new { error = "forbidden", message = "Esta conta não tem acesso ao HOSPZU." }, statusCode: 403);
        if (sha != null && sha != release.Sha) return Results.Json(new { error = "release_changed", message = "Há uma nova versão de HOSPZU." }, statusCode: 409);
        var ticket = Random(24);
        tickets[ticket] = (account, release.Sha);
        return Results.Json(new { ticket });
    }

    internal IResult Activity(Account account, string ticket, int elapsed)
    {
        if (ticket == null || !tickets.TryGetValue(ticket, out var session) || session.Account != account || elapsed < 0)
            return Results.Json(new { error = "forbidden", message = "Sessão de jogo desconhecida." }, statusCode: 403);
        lock (this)
        {
            var before = reported.GetValueOrDefault(ticket);
            if (elapsed > before)
            {
                account.Playtime += elapsed - before;
                reported[ticket] = elapsed;
            }
            return Results.Json(new { playtime_seconds = account.Playtime });
        }
    }

    internal bool MarkPaid(string id)
    {
        lock (this)
        {
            foreach (var account in accounts)
            {
                var order = account.Orders.FirstOrDefault(item => item.Id == id);
                if (order == null) continue;
                order.Status = "paid";
                order.PaymentId = "pay_" + Random(8);
                order.Confirmed = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                account.Owned.Add(order.Product);
                return true;
            }
            return false;
        }
    }

    internal bool Grant(string email, string product)
    {
        lock (this)
        {
            var account = accounts.FirstOrDefault(item => string.Equals(item.Email, email, StringComparison.OrdinalIgnoreCase));
            if (account == null || !releases.ContainsKey(product ?? "")) return false;
            account.Owned.Add(product);
            return true;
        }
    }

    internal string Publish(string version)
    {
        lock (this)
        {
            var current = Version.Parse(releases["hospzu"].Version);
            version ??= new Version(current.Major, current.Minor, current.Build + 1).ToString();
            releases["hospzu"] = Build("hospzu", version);
            return version;
        }
    }

    internal void SetPrice(long cents)
    {
        lock (this) catalog["price_cents"] = cents;
    }
}
