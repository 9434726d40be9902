// Replacement for the tenant's web service (a stand-in, not the real service), which can't be had
// here. It answers every call of src/Services/Bd2Api/RemoteService.cs from the data in seed.json
// beside it and does the work itself: users and sessions (cookie "sid"), log-in checks, password
// reset with a one-time code written to this console (in place of an SMS or e-mail), trucks and
// their data, upserts, deletes and the read-updates diff. Everything but the sessions is kept in memory.
// Start: dotnet run --project stubs/Bd2ApiServer [--urls http://127.0.0.1:5080] [--Seed file]
//        [--MinAppVersion 1.0] [--MinOsVersions:Android 8.0]
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("http://127.0.0.1:5080");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var cfg = builder.Configuration;
var app = builder.Build();
app.Use(async (c, next) => { await next(); Console.WriteLine($"{c.Request.Method} {c.Request.Path} -> {c.Response.StatusCode}"); });

var db = (JsonObject)Resolve(JsonNode.Parse(File.ReadAllText(cfg["Seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"))))!;
JsonObject[] Objs(string name) => db[name]!.AsArray().Select(a => a!.AsObject()).ToArray();
var users = Objs("Users");
var trucks = Objs("Trucks");
var lobs = Objs("Lobs");
var rules = db["PasswordRequirement"]!;
// The seed lists the statuses once; every line of business and job type has them all.
JsonObject[] Statuses(string name) => (
    from lob in lobs from jobType in db["JobTypeCodes"]!.AsArray() from s in Objs(name)
    select new JsonObject { ["Code"] = s["Code"]!.DeepClone(), ["JobTypeCode"] = jobType!.DeepClone(), ["LobId"] = lob["Id"]!.DeepClone(),
        ["Description"] = s["Description"]!.DeepClone(), ["Order"] = s["Order"]!.DeepClone() }).ToArray();
var statuses = Statuses("RunStatuses");
var subStatuses = Statuses("RunSubStatuses");
var items = new[] { "run", "docket", "cleaning", "inspection" }.ToDictionary(k => k, k => Objs(char.ToUpper(k[0]) + k[1..] + "s").ToList());
// Sessions outlive a restart, as the real service's do: each log-in is kept as "sid username" in a file beside it.
var sessionsFile = Path.Combine(AppContext.BaseDirectory, "sessions.txt");
var sessions = new Dictionary<string, JsonObject>();
foreach (var line in File.Exists(sessionsFile) ? File.ReadAllLines(sessionsFile) : [])
    if (users.FirstOrDefault(a => (string?)a["Username"] == line[41..]) is { } known) sessions[line[..40]] = known;
var lastUpdatedOn = DateTimeOffset.MinValue;
foreach (var item in items.Values.SelectMany(a => a)) item["UpdatedOn"] = NextUpdatedOn();
foreach (var docket in items["docket"]) Photos(docket, null);
var jsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
string[] hidden = ["LobIds", "StatusHistory", "PaperPhoto", "CargoPhotos"];

// Every call is /{tenant}/..., runs under one lock, and but for log-in and reset needs a session.
void Api(string method, string pattern, Func<HttpContext, JsonNode?, JsonObject, IResult> handle, bool open = false) =>
    app.MapMethods("/{tenant}/" + pattern, [method], async (HttpContext c, string tenant) =>
    {
        var text = await new StreamReader(c.Request.Body).ReadToEndAsync();
        var body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
        lock (db)
        {
            var user = c.Request.Cookies.TryGetValue("sid", out var sid) ? sessions.GetValueOrDefault(sid) : null;
            if (!tenant.Equals((string?)db["TenantCode"], StringComparison.OrdinalIgnoreCase) || !open && user == null)
                return Results.Unauthorized();
            return handle(c, body, user!);
        }
    });

Api("POST", "login", (c, b, _) =>
{
    if (ClientIssue((string?)b?["Client"]) is { } issue) return Plain(issue);
    string? password = (string?)b?["Password"], tag = (string?)b?["NfcTag"];
    var u = UserNamed(b);
    if (u == null || (password != null ? password != (string?)u["Password"] : tag == null || !tag.Equals((string?)u["Tag"], StringComparison.OrdinalIgnoreCase)))
        return Results.Unauthorized();
    var left = u["PasswordExpires"]!.GetValue<DateTimeOffset>() - DateTimeOffset.Now;
    if (password != null && left <= TimeSpan.Zero) return Plain("EXPIRED");
    var sid = Convert.ToHexString(RandomNumberGenerator.GetBytes(20));
    sessions[sid] = u;
    File.AppendAllText(sessionsFile, $"{sid} {u["Username"]}\n");
    c.Response.Headers.SetCookie = $"sid={sid}; path=/";
    Console.WriteLine($"{u["Username"]} logged in by {(password != null ? "password" : "tag")}");
    return Json(new JsonObject
    {
        ["Id"] = u["Id"]!.DeepClone(), ["Username"] = u["Username"]!.DeepClone(), ["TenantName"] = db["TenantName"]!.DeepClone(),
        ["ClusterName"] = db["ClusterName"]!.DeepClone(), ["ClusterDetails"] = db["ClusterDetails"]!.DeepClone(),
        ["ApiVersion"] = db["ApiVersion"]!.DeepClone(), ["ByPassword"] = password != null,
        ["PasswordIssueCode"] = password == null ? null : Breaks(password) != null ? "WEAK" : left.TotalDays < (int)db["PasswordWarningDays"]! ? "WILL_EXPIRE" : null,
        ["OverrideSettings"] = db["OverrideSettings"]?.DeepClone(), ["MessageTitle"] = null, ["MessageBody"] = null,
    });
}, open: true);

Api("POST", "passwordreset/begin", (c, b, _) =>
{
    if (ClientIssue((string?)b?["Client"]) is { } issue) return Plain(issue);
    if (UserNamed(b) is not { } u) return Results.Unauthorized();
    var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    u["ResetCode"] = code;
    u["ResetKey"] = null;
    u["ResetUntil"] = DateTimeOffset.Now.AddMinutes((int)db["OneTimeCodeMinutes"]!);
    Console.WriteLine($"[SMS to {u["Username"]}] Your password reset code is {code}");
    return Results.Ok();
}, open: true);

Api("POST", "passwordreset/continue", (c, b, _) =>
{
    if (UserNamed(b) is not { } u || u["ResetCode"] == null) return Results.Unauthorized();
    if (DateTimeOffset.Now > u["ResetUntil"]!.GetValue<DateTimeOffset>()) return Plain("EXPIRED");
    if ((string?)b!["OneTimePassword"] != (string?)u["ResetCode"]) return Plain("is incorrect");
    u["ResetCode"] = null;
    u["ResetKey"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(20));
    u["ResetUntil"] = DateTimeOffset.Now.AddMinutes((int)db["OneTimeCodeMinutes"]!);
    return Json(Requirement((string?)u["ResetKey"]));
}, open: true);

Api("POST", "passwordreset/commit", (c, b, _) =>
{
    if (UserNamed(b) is not { } u || u["ResetKey"] == null || (string?)b!["AuthenticationKey"] != (string?)u["ResetKey"])
        return Results.Unauthorized();
    if (DateTimeOffset.Now > u["ResetUntil"]!.GetValue<DateTimeOffset>()) return Plain("EXPIRED");
    if (SetPassword(u, (string?)b["NewPassword"]) is { } why) return Plain(why);
    u["ResetKey"] = null;
    return Results.Ok();
}, open: true);

Api("PUT", "user/nfctag", (c, b, u) =>
{
    if (!IsPassword(u, b)) return Results.Unauthorized();
    var tag = ((string?)b!["NewValue"])?.ToUpperInvariant();
    if (tag != null && users.Any(a => a != u && tag.Equals((string?)a["Tag"], StringComparison.OrdinalIgnoreCase)))
        return Plain("is used by another user");
    u["Tag"] = tag;
    Console.WriteLine($"Tag of {u["Username"]} set to {tag ?? "(none)"}");
    return Results.Ok();
});
Api("POST", "user/beginupdatepassword", (c, b, u) => IsPassword(u, b) ? Json(Requirement(null)) : Results.Unauthorized());
Api("PUT", "user/commitupdatepassword", (c, b, u) =>
    !IsPassword(u, b) ? Results.Unauthorized() : SetPassword(u, (string?)b!["NewValue"]) is { } why ? Plain(why) : Results.Ok());
Api("PUT", "user/notificationtoken", (c, b, u) => Token($"user {u["Username"]}", b));
Api("PUT", "truck/{truckId}/notificationtoken", (c, b, u) => Token($"truck {RouteId(c, "truckId")}", b));

Api("POST", "diagnostics/email", (c, b, u) =>
{
    // Kept as files in place of a mailbox.
    var file = Path.Combine(AppContext.BaseDirectory, "mail", $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{u["Username"]}.txt");
    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
    File.WriteAllText(file, $"Subject: {b?["Subject"]}\n\n{b?["Body"]}");
    Console.WriteLine($"Diagnostics e-mail from {u["Username"]} '{b?["Subject"]}' kept in {file}");
    return Results.Ok();
});

Api("GET", "truck", (c, b, u) => List(trucks));
Api("GET", "lineofbusiness/truck/{truckId}", (c, b, u) => List(lobs.Where(a => TruckLobs(c).Contains(G(a, "Id") ?? default)).Select(a =>
{
    var lob = a.DeepClone().AsObject();
    lob["Roles"] = u["Roles"]?.DeepClone();
    return lob;
})));
Api("GET", "runstatus/truck/{truckId}", (c, b, u) => List(InTruckLobs(c, statuses)));
Api("GET", "runsubstatus/truck/{truckId}", (c, b, u) => List(InTruckLobs(c, subStatuses)));
Api("GET", "location/truck/{truckId}", (c, b, u) => List(InTruckLobs(c, Objs("Locations"))));
Api("GET", "trailerlob/truck/{truckId}", (c, b, u) => List(InTruckLobs(c, Objs("TrailerLobs"))));
Api("GET", "truckmarker/truck/{truckId}", (c, b, u) => List(Objs("TruckMarkers")));

foreach (var (kind, list) in items)
{
    Api("GET", kind + "/truck/{truckId}", (c, b, u) => List(list.Where(a => G(a, "TruckId") == RouteId(c, "truckId"))));
    Api("POST", kind + "/truckupdates/{truckId}", (c, b, u) =>
    {
        var since = b?["LastUpdatedOn"]?.GetValue<DateTimeOffset>() ?? DateTimeOffset.MinValue;
        var known = b?["KnownItemIds"]?.AsArray().ToArray() ?? [];
        var knownKeys = known.Select(Key).ToHashSet();
        var mine = list.Where(a => G(a, "TruckId") == RouteId(c, "truckId")).ToList();
        var mineKeys = mine.Select(Key).ToHashSet();
        return Json(new JsonObject
        {
            ["UpdatedItems"] = new JsonArray(mine.Where(a => a["UpdatedOn"]!.GetValue<DateTimeOffset>() > since || !knownKeys.Contains(Key(a))).Select(Out).ToArray()),
            // Known items gone from this truck; one made on the device and never received is not.
            ["DeletedItemIds"] = new JsonArray(known.Where(k => !mineKeys.Contains(Key(k)) && (G(k, "Id") is { } id && id != Guid.Empty || list.Any(a => Key(a) == Key(k))))
                .Select(k => k!.DeepClone()).ToArray()),
        });
    });
    Api("PUT", kind, (c, b, u) => Upsert(kind, list, b!.AsObject()));
    if (kind != "run")
        Api("DELETE", kind + "/{lobId}/{id}", (c, b, u) =>
        {
            if (list.RemoveAll(a => G(a, "Id") == RouteId(c, "id") && G(a, "LobId") == RouteId(c, "lobId")) > 0)
                Console.WriteLine($"{kind} {RouteId(c, "id")} deleted");
            return Results.Ok();
        });
}

app.Run();

// Upsert by Id when set, else by MireVelId and LobId; the server owns Id, MireVelId and UpdatedOn.
IResult Upsert(string kind, List<JsonObject> list, JsonObject item)
{
    Guid lobId = G(item, "LobId") ?? default, id = G(item, "Id") ?? default;
    var mireVelId = G(item, "MireVelId");
    if (lobs.FirstOrDefault(a => G(a, "Id") == lobId) is not { } lob) return Errors("Unknown line of business.");
    var old = list.FirstOrDefault(a => id != Guid.Empty ? G(a, "Id") == id : mireVelId != null && G(a, "MireVelId") == mireVelId && G(a, "LobId") == lobId);
    if (old == null && id != Guid.Empty) return Errors($"This {kind} no longer exists.");
    if (kind == "docket")
    {
        var runId = G(item, "RunId") ?? default;
        var runMireVelId = G(item, "RunMireVelId");
        var run = items["run"].FirstOrDefault(a => runId != Guid.Empty ? G(a, "Id") == runId : runMireVelId != null && G(a, "MireVelId") == runMireVelId && G(a, "LobId") == lobId);
        if (run == null) return Errors("The docket's run was not found.");
        item["RunId"] = run["Id"]!.DeepClone();
        Photos(item, old);
    }
    if (kind == "cleaning")
    {
        var type = lob["CleaningTypes"]!.AsArray().FirstOrDefault(a => (string?)a!["Code"] == (string?)item["TypeCode"]);
        if (type == null) return Errors($"The cleaning type is not one of {lob["Name"]}.");
        if ((bool)type["IsChemicalRequired"]! && item["ChemicalCode"] == null) return Errors($"{type["Name"]} needs a chemical.");
        if ((bool)type["IsTemperatureRequired"]! && item["TemperatureC"] == null) return Errors($"{type["Name"]} needs a temperature.");
    }
    if (kind == "run")
    {
        // StatusChanges holds the history not yet uploaded: append it, dropping exact repeats.
        var history = old?["StatusHistory"]?.DeepClone().AsArray() ?? new JsonArray();
        foreach (var change in item["StatusChanges"]?.AsArray() ?? new JsonArray())
            if (!history.Any(h => JsonNode.DeepEquals(h, change))) history.Add(change!.DeepClone());
        item["StatusHistory"] = history;
        item["StatusChanges"] = null;
    }
    item["Id"] = old?["Id"]!.DeepClone() ?? Guid.NewGuid().ToString();
    if (old != null) item["MireVelId"] = old["MireVelId"]?.DeepClone();
    item["UpdatedOn"] = NextUpdatedOn();
    item["PendingRemoteAction"] = null;
    if (old != null) list[list.IndexOf(old)] = item;
    else list.Add(item);
    Console.WriteLine($"{kind} {item["Id"]} stored");
    return Json(Out(item));
}

// Docket photos: PaperPhotoChange null keeps, "" deletes, "thumb,photo" sets; CargoPhotoChanges
// null keeps all, else per slot null clears, "0".."3" takes that stored slot, "thumb,photo" is new.
static void Photos(JsonObject docket, JsonObject? old)
{
    var paper = (string?)docket["PaperPhotoChange"];
    string?[] paperParts = paper == null ? [(string?)old?["PaperThumb"], (string?)old?["PaperPhoto"]] : paper == "" ? [null, null] : [.. paper.Split(',', 2), null];
    var changes = docket["CargoPhotoChanges"]?.AsArray();
    JsonArray thumbs = [], photos = [];
    for (var i = 0; i < 4; i++)
    {
        var change = changes == null ? i.ToString() : (string?)changes[i];
        string?[] parts = change == null ? [null, null]
            : change.Length == 1 && int.TryParse(change, out var slot) ? [(string?)old?["CargoThumbs"]?[slot], (string?)old?["CargoPhotos"]?[slot]]
            : [.. change.Split(',', 2), null];
        thumbs.Add(parts[0]);
        photos.Add(parts[1]);
    }
    docket["PaperThumb"] = paperParts[0];
    docket["PaperPhoto"] = paperParts[1];
    docket["CargoThumbs"] = thumbs;
    docket["CargoPhotos"] = photos;
    docket["PaperPhotoChange"] = null;
    docket["CargoPhotoChanges"] = null;
}

// "OBSOLETE" or "OS_OBSOLETE" when the Client string's app or OS version is below the minimum.
string? ClientIssue(string? client)
{
    var p = (client ?? "").Split('|');
    if (p.Length < 4 || !(Ver(p[1]) >= Ver(cfg["MinAppVersion"] ?? (string?)db["MinAppVersion"]))) return "OBSOLETE";
    var minOs = Ver(cfg[$"MinOsVersions:{p[2]}"] ?? (string?)db["MinOsVersions"]?[p[2]]);
    return minOs != null && !(Ver(p[3]) >= minOs) ? "OS_OBSOLETE" : null;
}

// The first rule of the password requirement that the password breaks, as the app shows it.
string? Breaks(string? password)
{
    password ??= "";
    var broken = new (string Count, string What, Func<char, bool> Is)[]
        {
            ("UpperCaseCount", "upper-case letter", char.IsUpper), ("LowerCaseCount", "lower-case letter", char.IsLower),
            ("DigitCount", "digit", char.IsDigit), ("SymbolCount", "symbol", a => !char.IsLetterOrDigit(a)),
        }
        .Select(a => (a.What, Need: (int)rules[a.Count]!, Has: password.Count(a.Is))).FirstOrDefault(a => a.Has < a.Need);
    return broken.What == null ? null : $"must contain at least {broken.Need} {broken.What}{(broken.Need > 1 ? "s" : "")}";
}

string? SetPassword(JsonObject u, string? password)
{
    var why = password == (string?)u["Password"] ? "must differ from the current password" : Breaks(password);
    if (why != null) return why;
    u["Password"] = password;
    u["PasswordExpires"] = DateTimeOffset.Now.AddDays((int)db["PasswordLifetimeDays"]!);
    Console.WriteLine($"Password of {u["Username"]} changed");
    return null;
}

JsonObject Requirement(string? key)
{
    var requirement = rules.DeepClone().AsObject();
    requirement["AuthenticationKey"] = key;
    return requirement;
}

IResult Token(string owner, JsonNode? token)
{
    Console.WriteLine($"Notification token of {owner}: {(string?)token ?? "(none)"}");
    return Results.Ok();
}

JsonObject? UserNamed(JsonNode? body) =>
    users.FirstOrDefault(a => string.Equals((string?)a["Username"], (string?)body?["Username"], StringComparison.OrdinalIgnoreCase));
bool IsPassword(JsonObject u, JsonNode? body) => (string?)body?["Password"] == (string?)u["Password"];
Guid[] TruckLobs(HttpContext c) =>
    trucks.FirstOrDefault(a => G(a, "Id") == RouteId(c, "truckId"))?["LobIds"]?.AsArray().Select(a => Guid.Parse((string)a!)).ToArray() ?? [];
IEnumerable<JsonObject> InTruckLobs(HttpContext c, IEnumerable<JsonObject> list) { var ids = TruckLobs(c); return list.Where(a => ids.Contains(G(a, "LobId") ?? default)); }
DateTimeOffset NextUpdatedOn() => lastUpdatedOn = DateTimeOffset.Now > lastUpdatedOn ? DateTimeOffset.Now : lastUpdatedOn.AddTicks(1);
JsonNode Out(JsonNode item)
{
    var copy = item.DeepClone();
    foreach (var name in hidden) (copy as JsonObject)?.Remove(name);
    return copy;
}
IResult Json(JsonNode? node) => Results.Text(node?.ToJsonString(jsonOptions) ?? "null", "application/json");
IResult List(IEnumerable<JsonObject> list) => Json(new JsonArray(list.Select(Out).ToArray()));
IResult Errors(string error) => Json(new JsonObject { ["errors"] = new JsonArray(error) });
static IResult Plain(string text) => Results.Text(text, "text/plain", statusCode: 400);
static Guid RouteId(HttpContext c, string name) => Guid.TryParse(c.Request.RouteValues[name] as string, out var id) ? id : Guid.Empty;
static Guid? G(JsonNode? item, string name) => Guid.TryParse(item?[name] is JsonValue v && v.TryGetValue(out string? s) ? s : null, out var id) ? id : null;
static string Key(JsonNode? item) => $"{G(item, "MireVelId") ?? G(item, "Id")}/{G(item, "LobId")}";
static Version? Ver(string? text) => Version.TryParse(text?.Contains('.') == false ? text + ".0" : text, out var v) ? v : null;

// Seed dates "@{days}d[ HH:mm]" (from today's midnight) and "@{minutes}m" (from now) keep the data fresh.
static JsonNode? Resolve(JsonNode? node)
{
    switch (node)
    {
        case JsonObject o:
            foreach (var (k, v) in o.ToList()) if (Resolve(v) is var r && r != v) o[k] = r;
            break;
        case JsonArray arr:
            for (var i = 0; i < arr.Count; i++) if (Resolve(arr[i]) is var r && r != arr[i]) arr[i] = r;
            break;
        case JsonValue val when val.TryGetValue(out string? s) && Regex.Match(s, @"^@(-?\d+)([dm])(?: (\d\d):(\d\d))?$") is { Success: true } m:
            var n = int.Parse(m.Groups[1].Value);
            return m.Groups[2].Value == "m" ? DateTimeOffset.Now.AddMinutes(n)
                : new DateTimeOffset(DateTime.Today.AddDays(n)).Add(m.Groups[3].Success ? new TimeSpan(int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value), 0) : TimeSpan.Zero);
    }
    return node;
}
