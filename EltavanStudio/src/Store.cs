/*
 * Talks to the store's JSON API over HTTPS and turns its replies into launcher state: session
 * token, catalog, account library state, orders, refunds, play activity, release manifests and
 * package downloads. Every request is built by CreateRequest, which checks scheme, host and port,
 * turns off redirects and sets TLS, certificate and timeout rules. API calls then go through Open,
 * which adds the bearer token and maps HTTP failures to StoreError, and through Json/ReadJson,
 * which cap the body size and parse it into a dictionary. The instance keeps the token set by
 * Login, so a call made before Login with no explicit session sends no Authorization header.
 * Parsed results go into small holder classes, and Release checks a manifest and its per-file hash
 * index, which Download and SameContents then rely on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Eltavan.Studio
{
    /// <summary>
    /// Failure the UI can show as is: the message is already user-facing.
    /// </summary>
    sealed class StoreError : Exception
    {
        /// <summary>
        /// HTTP status of the failed reply, or 0 when no HTTP response arrived at all (connection,
        /// DNS or TLS failure).
        /// </summary>
        internal readonly int Status;
        /// <summary>
        /// Machine-readable "error" field from a structured error body; null when the route's body
        /// is not read or has no such string.
        /// </summary>
        internal readonly string Code;
        internal StoreError(int status, string message, string code = null) : base(message) { Status = status; Code = code; }
    }

    sealed class Store
    {
        internal const string Home = "https://eltavanstudio.com/";
        /// <summary>
        /// Built once from the assembly's file version, so every request carries the same agent
        /// string.
        /// </summary>
        static readonly string UserAgent = "RaldeTix/" + FileVersionInfo.GetVersionInfo(typeof(Store).Assembly.Location).FileVersion;
        readonly Uri host = new Uri(Home);
        /// <summary>
        /// Bearer token from the last successful Login; empty means Open sends no Authorization
        /// header unless a session is passed in.
        /// </summary>
        internal string Token = "";

        /// <summary>
        /// Runs once before the first use of Store and changes process-wide ServicePointManager
        /// settings, so every HttpWebRequest in the process gets TLS 1.2 and certificate revocation
        /// checks, not just store calls.
        /// </summary>
        static Store()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.CheckCertificateRevocationList = true;
        }

        /// <summary>
        /// Only HTTPS to the store's own host on the default port (443) passes; user info or a
        /// fragment in the URI is rejected too, so even a malformed route cannot be sent elsewhere.
        /// </summary>
        static HttpWebRequest CreateRequest(Uri endpoint)
        {
            var trusted = endpoint.Scheme == Uri.UriSchemeHttps && endpoint.IsDefaultPort && string.Equals(endpoint.Host, "eltavanstudio.com", StringComparison.OrdinalIgnoreCase);
            if (!trusted || endpoint.UserInfo.Length != 0 || endpoint.Fragment.Length != 0) throw new InvalidDataException("Destino da loja inválido.");
            var request = (HttpWebRequest)WebRequest.Create(endpoint);
            if (endpoint.IsLoopback) request.Proxy = null; // a loopback address never needs a proxy
            // With redirects off, a 3xx reply is returned rather than followed, and the callers'
            // status checks then reject it as unexpected.
            request.AllowAutoRedirect = false;
            // The handshake is accepted only when the certificate is present and the platform
            // reports no policy error at all (no name mismatch, no broken chain).
            request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
            {
                return cert != null && errors == SslPolicyErrors.None;
            };
            // Timeout (20 s) bounds getting the response; ReadWriteTimeout (45 s) bounds each read
            // or write on the streams, which matters for long package downloads.
            request.Timeout = 20000;
            request.ReadWriteTimeout = 45000;
            request.UserAgent = UserAgent;
            return request;
        }

        // The launcher's own update channel: manifest and binary live on the
        // site's static origin (/downloads/).
        internal static HttpWebResponse OpenLauncherUpdate(bool manifest)
        {
            // The name is fixed by the flag, so only two URLs are possible; they sit outside
            // api/v1 and skip Open's bearer token and error mapping.
            var endpoint = new Uri(Home + "downloads/" + (manifest ? "RaldeTix.json" : "RaldeTix.exe"));
            var response = (HttpWebResponse)CreateRequest(endpoint).GetResponse();
            // Any other success code, such as 204, is disposed and treated as an error; only a
            // plain 200 is handed to the caller, who must dispose it.
            if (response.StatusCode == HttpStatusCode.OK) return response;
            response.Dispose();
            throw new InvalidDataException("Resposta inesperada na atualização do launcher.");
        }

        /// <summary>
        /// Shared HTTP path for every API call: GET when payload is null, POST with a JSON body
        /// otherwise, even for an empty object. Returns an open 2xx response that the caller
        /// disposes.
        /// </summary>
        HttpWebResponse Open(string path, object payload, string session = null)
        {
            var apiRoot = new Uri(host, "api/v1/");
            var endpoint = new Uri(apiRoot, path);
            // Relative resolution could climb out of api/v1/ (for example "../x" or an absolute
            // URI); IsBaseOf turns that into an error before any request is built.
            if (!apiRoot.IsBaseOf(endpoint)) throw new InvalidDataException("Rota da loja inválida.");
            var request = CreateRequest(endpoint);
            request.Method = payload == null ? "GET" : "POST";
            request.Headers["X-Eltavan-Client"] = "launcher";
            // An explicit session wins over the stored Token, which lets callers act on another
            // session without touching the instance's login state.
            var authentication = session ?? Token;
            if (!string.IsNullOrEmpty(authentication)) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + authentication;
            try
            {
                if (payload != null)
                {
                    var body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload));
                    request.ContentType = "application/json; charset=utf-8";
                    request.ContentLength = body.Length;
                    using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                }
                var response = (HttpWebResponse)request.GetResponse();
                if ((int)response.StatusCode >= 200 && (int)response.StatusCode < 300) return response;
                response.Dispose();
                throw new InvalidDataException("A loja devolveu uma resposta inesperada.");
            }
            catch (WebException ex)
            {
                using (var response = ex.Response as HttpWebResponse)
                {
                    // A WebException with no HTTP response means nothing came back from the
                    // server, hence status 0.
                    if (response == null) throw new StoreError(0, "Não foi possível conectar à Eltavan Studio. Confira a conexão e tente novamente.");
                    var status = (int)response.StatusCode;
                    // Status picks a default message: 401 asks for a new login, 403 means no
                    // active access, 429 asks to wait, 404 and 409 report the download not yet
                    // available, anything else is a generic outage.
                    var message = status == 401 ? "Entre novamente com o e-mail e a senha da loja." : status == 403 ? "Esta conta não tem acesso ativo ao HOSPZU." : status == 429 ? "Muitas tentativas. Aguarde um pouco antes de tentar novamente." : status == 404 || status == 409 ? "O download ainda não está disponível para esta conta." : "A loja está temporariamente indisponível. Tente novamente em instantes.";
                    string code = null;
                    // On the refund, support, checkout and registration routes, 400 and 409 bodies are structured
                    // errors — show the server's own message. 404 bodies are read on the refund and support routes
                    // alone. Responses are bounded; every field falls back to the generic message.
                    var support = path == "refunds" || path == "support/tickets" || path == "support/reply";
                    // checkout also covers the support routes, so those routes get 400/409
                    // handling as well as 404; PendingPix's query form is matched through the
                    // "checkout/pending?" prefix.
                    var checkout = support || path == "checkout" || path == "checkout/pending" || path.StartsWith("checkout/pending?", StringComparison.Ordinal) || path == "session/register";
                    if (checkout && (status == 400 || status == 409 || (support && status == 404)))
                    {
                        using (var raw = response.GetResponseStream()) using (var reader = new StreamReader(raw, Encoding.UTF8))
                        {
                            // The buffer is one char larger than the accepted size: a body of up
                            // to 2048 chars gives length < 2049 and is parsed, while a larger one
                            // fills the buffer and is ignored, keeping the default message.
                            var buffer = new char[2049]; var length = reader.ReadBlock(buffer, 0, buffer.Length);
                            if (length < buffer.Length)
                            {
                                // A body that is not JSON, such as a proxy's error page, reads as no body.
                                Dictionary<string, object> body = null;
                                try { body = new JavaScriptSerializer().DeserializeObject(new string(buffer, 0, length)) as Dictionary<string, object>; } catch (ArgumentException) { }
                                // code can be set even when the server message is rejected below,
                                // so callers may get a server code with the generic text.
                                code = body == null ? null : Text(body, "error");
                                var server = body == null ? null : Text(body, "message");
                                // A server message is used only when it has visible text and is at
                                // most MessageLimit (200) chars; longer text keeps the default.
                                if (!string.IsNullOrWhiteSpace(server) && server.Length <= MessageLimit) message = server;
                            }
                        }
                    }
                    throw new StoreError(status, message, code);
                }
            }
        }

        /// <summary>
        /// Standard entry point with a 256 KiB (262144-byte) cap on the reply; Manifest calls
        /// ReadJson directly with a larger cap.
        /// </summary>
        internal Dictionary<string, object> Json(string path, object body, string session = null) { return ReadJson(path, body, session, 262144); }

        Dictionary<string, object> ReadJson(string path, object body, string session, int limit)
        {
            using (var response = Open(path, body, session)) using (var stream = response.GetResponseStream()) using (var buffer = new MemoryStream())
            {
                // Open accepts any 2xx, but a JSON reply must be exactly 200, so 204 and similar
                // fail here.
                if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("Resposta inesperada da loja.");
                var chunk = new byte[8192]; int count;
                // The cap is checked before each chunk is added: with the 262144 limit, 32 full 8
                // KiB chunks fit exactly and one more byte throws.
                while ((count = stream.Read(chunk, 0, chunk.Length)) > 0) { if (buffer.Length + count > limit) throw new InvalidDataException("A resposta da loja é grande demais."); buffer.Write(chunk, 0, count); }
                // MaxJsonLength is raised to the same limit so a body that passed the byte cap is
                // not rejected again by the serializer's own default.
                var serializer = new JavaScriptSerializer { MaxJsonLength = limit };
                // The decoder throws on invalid UTF-8 instead of replacing bytes; a top-level
                // value that is not an object (array, string, number) gives null and fails below.
                var data = serializer.DeserializeObject(new UTF8Encoding(false, true).GetString(buffer.ToArray())) as Dictionary<string, object>;
                if (data == null) throw new InvalidDataException("A loja enviou uma resposta de formato inesperado."); return data;
            }
        }

        /// <summary>
        /// Bounds for tokens and tickets accepted by Credential.
        /// </summary>
        const int CredentialLimit = 4096;
        /// <summary>
        /// Largest server error message shown in place of the default text.
        /// </summary>
        const int MessageLimit = 200;

        internal static string Text(Dictionary<string, object> obj, string name)
        {
            object value;
            // Returns null both when the key is absent and when the value is not a string, so
            // callers cannot tell the two apart.
            return obj.TryGetValue(name, out value) ? value as string : null;
        }

        internal static bool Flag(Dictionary<string, object> obj, string name)
        {
            object value;
            // Only a real JSON true counts; "true" as a string, 1 or a missing key all read as
            // false.
            return obj.TryGetValue(name, out value) && value is bool && (bool)value;
        }

        /// <summary>
        /// Reads a token or ticket that is later sent back (the token as a Bearer header); blank
        /// values, values over 4096 chars and ones containing CR, LF or NUL are refused.
        /// </summary>
        static string Credential(Dictionary<string, object> obj, string field)
        {
            var value = Text(obj, field);
            if (string.IsNullOrWhiteSpace(value) || value.Length > CredentialLimit || value.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) throw new InvalidDataException("A loja não confirmou a autorização.");
            return value;
        }

        internal void Login(string email, string password)
        {
            // Clearing first means a failed login leaves no old token in place, and the login
            // request itself goes out without an Authorization header.
            Token = "";
            Token = Credential(Json("session/login", new { email = email, password = password }), "token");
        }

        internal void Logout()
        {
            // The empty object forces a POST; Token is not cleared here, so the caller decides
            // what happens to it.
            if (!string.IsNullOrEmpty(Token)) using (Open("session/logout", new { })) { }
        }

        internal List<string> Expansions() { return Catalog().Expansions; }

        /// <summary>
        /// Reads the single product entry under "hospzu" and its "dlc" array; a missing or wrongly
        /// typed entry or array fails, while single malformed rows are just skipped.
        /// </summary>
        internal CatalogInfo Catalog()
        {
            var data = Json("catalog", null);
            object hospzuObject, rows;
            if (!data.TryGetValue("hospzu", out hospzuObject) || !(hospzuObject is Dictionary<string, object>) || !((Dictionary<string, object>)hospzuObject).TryGetValue("dlc", out rows) || !(rows is object[]))
                throw new InvalidDataException("O catálogo de expansões está indisponível.");
            var identifiers = new HashSet<string>(StringComparer.Ordinal);
            var info = new CatalogInfo();
            var catalog = (Dictionary<string, object>)hospzuObject;
            info.OnSale = Flag(catalog, "on_sale");
            object gate;
            // Stays true (the field default) unless the server sends a real boolean.
            if (catalog.TryGetValue("checkout_requires_buyer", out gate) && gate is bool) info.CheckoutRequiresBuyer = (bool)gate;
            // PriceCents is kept only for BRL; any other or missing currency gives 0.
            info.PriceCents = Text(catalog, "currency") == "BRL" ? Number(catalog, "price_cents", 0) : 0;
            info.PromotionEndsAt = Number(catalog, "promotion_ends_at", 0);
            // Money returns empty strings for a missing amount or a non-BRL currency, so both
            // labels may be blank.
            info.Price = Money(catalog, "price_cents"); info.ListPrice = Money(catalog, "list_cents");
            foreach (var item in (object[])rows)
            {
                var row = item as Dictionary<string, object>;
                if (row == null || Text(row, "parent") != "hospzu" || Text(row, "status") != "coming_soon") continue;
                var product = Text(row, "product");
                var title = (Text(row, "title") ?? "").Trim();
                // Only the two known expansion ids are listed, whatever else the catalog contains.
                if (product != "o-vigia" && product != "vilarem") continue;
                // Titles must be 1 to 80 chars after trimming with no CR, LF or NUL;
                // identifiers.Add rejects a second row for the same product, so Expansions and
                // Products stay parallel lists with one entry per product.
                if (title.Length == 0 || title.Length > 80 || title.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0 || !identifiers.Add(product)) continue;
                info.Expansions.Add(title);
                info.Products.Add(product);
            }
            return info;
        }

        static long Number(Dictionary<string, object> data, string key, long fallback)
        {
            object value;
            // JavaScriptSerializer gives int or long for whole numbers; anything else, such as a
            // string or a fractional number, falls back.
            return data.TryGetValue(key, out value) && (value is int || value is long) ? Convert.ToInt64(value) : fallback;
        }

        static string Money(Dictionary<string, object> row, string field)
        {
            // -1 marks a missing amount, so 0 still prints as "R$ 0,00".
            var cents = Number(row, field, -1);
            // pt-BR uses a dot for thousands and a comma for decimals: 123456 cents becomes "R$
            // 1.234,56", 1999 becomes "R$ 19,99".
            return cents >= 0 && Text(row, "currency") == "BRL" ? "R$ " + (cents / 100m).ToString("N2", CultureInfo.GetCultureInfo("pt-BR")) : "";
        }

        /// <summary>
        /// Fetches the whole library reply and keeps only the state.
        /// </summary>
        internal LibraryState Library()
        {
            return Account().State;
        }

        internal Dictionary<string, object> PendingPix(string id, bool statusOnly, string session = null)
        {
            // The order id is escaped so it cannot add query fields; Open's "checkout/pending?"
            // prefix match still gets structured 400/409 errors for this route.
            var route = "checkout/pending?order_id=" + Uri.EscapeDataString(id);
            return Json(statusOnly ? route + "&status_only=1" : route, null, session);
        }

        internal AccountInfo Account()
        {
            var data = Json("library", null);
            // Playtime is clamped so a negative server value shows as 0.
            var account = new AccountInfo { State = ReadState(data), Email = Text(data, "email") ?? "", Presence = Text(data, "presence"), Seconds = Math.Max(0, Number(data, "playtime_seconds", 0)) };
            object itemsObject;
            if (data.TryGetValue("items", out itemsObject) && itemsObject is object[])
                foreach (var value in (object[])itemsObject)
            {
                var row = value as Dictionary<string, object>;
                // An expansion counts as owned only when it is active, released, available and its
                // licence status is "active"; any missing flag reads as false.
                if (row != null && Flag(row, "active") && Flag(row, "released") && Flag(row, "available") && Text(row, "license_status") == "active")
                {
                    var product = Text(row, "product");
                    if (product == "o-vigia" || product == "vilarem") account.OwnedExpansions.Add(product);
                }
            }
            object ordersObject;
            if (data.TryGetValue("orders", out ordersObject) && ordersObject is object[])
            foreach (var value in (object[])ordersObject)
            {
                var row = value as Dictionary<string, object>;
                if (row != null)
                {
                    string id = Text(row, "id"), product = Text(row, "product");
                    // Orders without an id are skipped; other fields may stay null, and
                    // RefundStatus/RefundId are dropped when malformed.
                    if (!string.IsNullOrEmpty(id))
                        account.Orders.Add(new StoreOrder
                        {
                            Id = id,
                            Product = product,
                            Status = Text(row, "status") ?? "",
                            License = Text(row, "license_status"),
                            AsaasPaymentId = Text(row, "asaas_payment_id"),
                            RefundStatus = RefundState(Text(row, "refund_status")),
                            RefundId = RefundReference(Text(row, "refund_id")),
                            Available = Flag(row, "available"),
                            Date = Text(row, "release_date"),
                            Price = Money(row, "amount"),
                            Created = Number(row, "created_at", 0)
                        });
                }
            }
            return account;
        }

        // Values that do not have the expected shape are dropped (null).
        static string RefundState(string value) { return value == null || !Regex.IsMatch(value, @"\A[a-z_]{1,32}\z") ? null : value; }
        /// <summary>
        /// Accepts exactly "REE-" plus eight uppercase hex digits; lowercase hex or extra text
        /// gives null.
        /// </summary>
        static string RefundReference(string value) { return value == null || !Regex.IsMatch(value, @"\AREE-[0-9A-F]{8}\z") ? null : value; }

        internal Dictionary<string, object> RequestRefund(string orderId, string reason, string details)
        {
            // details is cleaned by Paragraphs before sending; a rejected refund comes back as
            // StoreError with the server's message when it fits.
            return Json("refunds", new { order_id = orderId, reason = reason, details = Paragraphs(details) });
        }

        // Normalizes \r\n and bare \r to \n, turns tabs into spaces, drops
        // other control characters and trailing blanks, keeps at most two
        // consecutive blank lines and trims the result.
        internal static string Paragraphs(string text)
        {
            // Null and empty both give an empty string.
            if (string.IsNullOrEmpty(text)) return "";
            var cleaned = new StringBuilder(text.Length);
            var blanks = 0;
            foreach (var rawLine in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                var measured = new StringBuilder(rawLine.Length);
                foreach (var character in rawLine)
                    if (character == '\t') measured.Append(' ');
                    else if (!char.IsControl(character)) measured.Append(character);
                var line = measured.ToString().TrimEnd();
                // blanks counts empty lines in a row: the first two are kept and the third onward
                // skipped. Example: "a\tb  \r\n\r\n\r\n\r\nc" becomes "a b\n\n\nc".
                if (line.Length == 0) { if (++blanks > 2) continue; }
                else blanks = 0;
                cleaned.Append(line).Append('\n');
            }
            return cleaned.ToString().Trim();
        }

        /// <summary>
        /// Counts UTF-16 code units but skips low surrogates, so a surrogate pair counts once: "a"
        /// plus an emoji gives 2; combining marks still count on their own. Null counts as 0.
        /// </summary>
        internal static int Characters(string text)
        {
            var count = 0;
            foreach (var character in (text ?? ""))
                if (!char.IsLowSurrogate(character)) count++;
            return count;
        }

        /// <summary>
        /// Decision order: account-level licence status, then the first game row that settles it,
        /// then the first game order with a known status, and last whether any game row was seen. A
        /// missing "items" array fails, but missing "orders" does not.
        /// </summary>
        static LibraryState ReadState(Dictionary<string, object> response)
        {
            object itemsObject;
            if (!response.TryGetValue("items", out itemsObject) || !(itemsObject is object[]))
                throw new InvalidDataException("A biblioteca da loja tem formato inesperado.");
            // Revocation is a definitive account state, independent of the (possibly absent) game row.
            var accountState = Text(response, "hospzu_license_status");
            if (accountState == "suspended") return LibraryState.Suspended;
            // Checked before the rows, so a suspended or revoked account wins even over an active,
            // available game row.
            if (accountState == "revoked") return LibraryState.Revoked;
            var hasGame = false;
            foreach (var value in (object[])itemsObject)
            {
                var row = value as Dictionary<string, object>;
                if (row == null || Text(row, "product") != "hospzu") continue;
                var license = Text(row, "license_status");
                if (license == "suspended") return LibraryState.Suspended;
                if (license == "revoked") return LibraryState.Revoked;
                // Example: a game row with no license_status, active true, available true and no
                // "released" key gives Available; the same row with released false gives Inactive.
                if ((!row.ContainsKey("license_status") || license == "active") && Flag(row, "active")) return Flag(row, "available") && (!row.ContainsKey("released") || Flag(row, "released")) ? LibraryState.Available : LibraryState.Inactive;
                // A game row reaches here only when it is not active, or its licence is neither
                // absent nor "active"; it still marks the game as present for the fallback.
                hasGame = true;
            }
            object ordersObject;
            if (response.TryGetValue("orders", out ordersObject) && ordersObject is object[])
                foreach (var value in (object[])ordersObject)
            {
                var row = value as Dictionary<string, object>;
                if (row == null || Text(row, "product") != "hospzu") continue;
                if (Text(row, "license_status") == "suspended") return LibraryState.Suspended;
                if (Text(row, "license_status") == "revoked") return LibraryState.Revoked;
                // An order with an unknown status falls through, and the loop moves on to the next
                // game order.
                switch (Text(row, "status"))
                {
                    // A paid order whose licence is active but not available reads as Inactive
                    // rather than Coming.
                    case "paid": return Text(row, "license_status") == "active" && !Flag(row, "available") ? LibraryState.Inactive : LibraryState.Coming;
                    case "pending": return LibraryState.Pending;
                    case "refunded": return LibraryState.Refunded;
                    case "contested": return LibraryState.Contested;
                    case "canceled": return LibraryState.Canceled;
                }
            }
            // No game row and no deciding order means the account does not have the game.
            return hasGame ? LibraryState.Inactive : LibraryState.Missing;
        }

        static string ProductRoute(string path, string product)
        {
            // The base game uses the bare route; each expansion adds a product query, and any
            // other product throws.
            if (product == "hospzu") return path;
            if (product != "o-vigia" && product != "vilarem") throw new InvalidDataException("Produto indisponível.");
            return path + "?product=" + product;
        }

        internal Release Manifest(string product = "hospzu")
        {
            // Appends integrity=1 after whatever query ProductRoute left, e.g.
            // "game/manifest?integrity=1" or "game/manifest?product=vilarem&integrity=1".
            var route = ProductRoute("game/manifest", product) + (product == "hospzu" ? "?" : "&") + "integrity=1";
            // The larger 16 MiB cap leaves room for a files index of up to 100000 entries, which
            // Release then checks.
            return new Release(ReadJson(route, null, null, 16 * 1024 * 1024), product);
        }

        internal string LaunchTicket(string releaseSha256 = null)
        {
            // With no hash the body is an empty object, so this is still a POST.
            var body = releaseSha256 == null ? (object)new { } : new { release_sha256 = releaseSha256 };
            return Credential(Json("game/launch", body), "ticket");
        }

        internal void SetPresence(string state)
        {
            // The reply is discarded, but it must still be a 200 JSON object or this throws.
            Json("presence", new { presence = state });
        }

        internal long Activity(string ticket, int elapsed, string session = null)
        {
            // Returns the server's total playtime, or 0 when the reply has none.
            return Number(Json("game/activity", new { ticket = ticket, elapsed_seconds = elapsed }, session), "playtime_seconds", 0);
        }

        internal void Download(Release release, string file, Action<long> progress)
        {
            // CreateNew fails if the file already exists, so callers must pass a fresh path;
            // FileShare.None locks it while writing.
            using (var response = Open(ProductRoute("game/package", release.Product), null)) using (var stream = response.GetResponseStream()) using (var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None)) using (var sha256 = SHA256.Create())
            {
                // ContentLength is -1 when the server sends none, which skips this early check and
                // leaves size checking to the loop.
                if (response.StatusCode != HttpStatusCode.OK || (response.ContentLength >= 0 && response.ContentLength != release.Size)) throw new InvalidDataException("O pacote mudou durante o download. Atualize a biblioteca.");
                var bytes = new byte[128 * 1024]; int count; long total = 0;
                while ((count = stream.Read(bytes, 0, bytes.Length)) > 0)
                {
                    // Stops as soon as the stream passes the manifest size instead of writing the
                    // excess.
                    total += count; if (total > release.Size) throw new InvalidDataException("Tamanho de download incorreto.");
                    // progress gets the running byte total after each chunk, on the calling
                    // thread.
                    sha256.TransformBlock(bytes, 0, count, bytes, 0); output.Write(bytes, 0, count); progress(total);
                }
                sha256.TransformFinalBlock(new byte[0], 0, 0);
                // BitConverter gives uppercase hex with dashes; removing dashes and comparing
                // case-insensitively matches the lowercase Sha from Release.
                var hash = BitConverter.ToString(sha256.Hash).Replace("-", "");
                // Both the exact size and the SHA-256 must match; a short stream is caught here
                // even when Content-Length was missing.
                if (total != release.Size || !string.Equals(hash, release.Sha, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Falha na verificação de integridade. Baixe o pacote novamente.");
            }
        }
    }

    /// <summary>
    /// One order row from the library reply; string fields may be null except Status, which
    /// defaults to empty.
    /// </summary>
    sealed class StoreOrder
    {
        internal string Id, Product, Status, Price, License;
        internal string Date;
        internal string AsaasPaymentId;
        internal string RefundStatus;
        internal string RefundId;
        internal long Created;
        internal bool Available;
    }

    /// <summary>
    /// Account view built by Store.Account; OwnedExpansions holds product ids, not titles.
    /// </summary>
    sealed class AccountInfo
    {
        internal LibraryState State;
        internal string Email;
        internal string Presence;
        internal long Seconds;
        internal readonly HashSet<string> OwnedExpansions = new HashSet<string>();
        internal readonly List<StoreOrder> Orders = new List<StoreOrder>();
    }

    /// <summary>
    /// Catalog view; Expansions (titles) and Products (ids) are filled together and share indexes.
    /// </summary>
    sealed class CatalogInfo
    {
        internal bool OnSale;
        /// <summary>
        /// Defaults to true when the server omits the flag.
        /// </summary>
        internal bool CheckoutRequiresBuyer = true;
        internal long PriceCents;
        internal long PromotionEndsAt;
        internal string Price, ListPrice;
        internal readonly List<string> Expansions = new List<string>();
        internal readonly List<string> Products = new List<string>();
    }

    sealed class Release
    {
        internal readonly string Version, Sha, Executable, Product;
        internal readonly long Size;
        /// <summary>
        /// Identifies a build by version and content hash together, so a rebuilt package under the
        /// same version gets a different key.
        /// </summary>
        internal string Key { get { return Version + "-" + Sha; } }
        /// <summary>
        /// Keys compare case-insensitively, so two paths differing only in case count as one, and a
        /// manifest listing both is rejected.
        /// </summary>
        internal readonly Dictionary<string, string> Files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal Release(Dictionary<string, object> data, string product = "hospzu")
        {
            if (product != "hospzu" && product != "o-vigia" && product != "vilarem") throw new InvalidDataException("Produto indisponível.");
            Product = product;
            Version = Store.Text(data, "version") ?? "";
            Sha = (Store.Text(data, "sha256") ?? "").ToLowerInvariant();
            Executable = Store.Text(data, "executable") ?? "";
            object sizeObject;
            // The manifest must give a version of 1 to 64 safe chars, a 64-char hex SHA-256
            // (lowercased first), an executable ending in .exe, and an integer size from 1 byte to
            // 128 GiB.
            if (!Regex.IsMatch(Version, @"\A[0-9A-Za-z][0-9A-Za-z._-]{0,63}\z") || !Regex.IsMatch(Sha, @"\A[a-f0-9]{64}\z") ||
                !Executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !data.TryGetValue("size", out sizeObject) ||
                !((sizeObject is int || sizeObject is long) && long.TryParse(Convert.ToString(sizeObject, CultureInfo.InvariantCulture), out Size) && Size > 0 && Size <= 128L * 1024 * 1024 * 1024))
                throw new InvalidDataException("Manifesto de instalação inválido.");
            // The executable goes through the same Installation.Relative normalization as the
            // index keys, so the lookup at the end compares like with like.
            var executable = Installation.Relative(Executable);
            object filesObject;
            var files = data.TryGetValue("files", out filesObject) ? filesObject as Dictionary<string, object> : null;
            // An index is required and capped at 100000 entries; an empty or missing one fails.
            if (files == null || files.Count == 0 || files.Count > 100000) throw new InvalidDataException("A loja não forneceu o índice de integridade da versão.");
            foreach (var entry in files)
            {
                var path = Installation.Relative(entry.Key); var hash = entry.Value as string;
                // Raw keys with a backslash, duplicate keys after normalization, and hashes that
                // are not lowercase 64-char hex are all rejected; unlike Sha, these hashes are not
                // lowercased first.
                if (entry.Key.Contains("\\") || Files.ContainsKey(path) || hash == null || !Regex.IsMatch(hash, @"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant)) throw new InvalidDataException("Índice de integridade inválido.");
                Files.Add(path, hash);
            }
            if (!Files.ContainsKey(executable)) throw new InvalidDataException("O executável está ausente no índice de integridade.");
        }

        internal bool SameContents(Release other)
        {
            // Two releases match only when key, size, product, executable (ignoring case) and
            // every file hash agree; equal counts plus each entry being found in the other prove
            // the indexes are the same.
            return Key == other.Key && Size == other.Size && Product == other.Product && string.Equals(Executable, other.Executable, StringComparison.OrdinalIgnoreCase) &&
                Files.Count == other.Files.Count && Files.All(entry => { string value; return other.Files.TryGetValue(entry.Key, out value) && value == entry.Value; });
        }
    }
}
