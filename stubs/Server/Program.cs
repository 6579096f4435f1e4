// A plain stand-in for the video-management server that the app talks to (which can't be had here).
// It serves the 2015 API, or the 2014 one with `--api 2014`, from data.json, computing each answer
// from that data and the request.
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var api2014 = app.Configuration["api"] == "2014";
var db = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), null,
    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!.AsObject();
if (app.Configuration["role"] is string role) db["user"]!["role"] = role;
var video = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "video.flv"));
// The clip's FLV tags (where each begins, its size with the size field after it, its timestamp in ms) and how long one round of it is.
var videoTags = new List<(int At, int Size, int Time)>();
for (var at = (video[5] << 24 | video[6] << 16 | video[7] << 8 | video[8]) + 4; at + 11 <= video.Length; at += videoTags[^1].Size)
    videoTags.Add((at, 11 + (video[at + 1] << 16 | video[at + 2] << 8 | video[at + 3]) + 4, video[at + 7] << 24 | video[at + 4] << 16 | video[at + 5] << 8 | video[at + 6]));
var clipLength = videoTags[^1].Time + videoTags.First(t => t.Time > 0).Time;
var videoKey = Guid.NewGuid().ToString("N");
var output = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var sessions = new ConcurrentDictionary<string, Session>();
var subs = new List<Sub>();
var pushIds = new Dictionary<string, string?>();
var usage = new Dictionary<string, List<JsonNode>>();
// When each camera stream's video link last began ("live/11/0", "archive/11/0"), for the playback websockets.
var linkSince = new ConcurrentDictionary<string, DateTimeOffset>();
var mainSockets = new ConcurrentDictionary<WebSocket, SemaphoreSlim>();
var nextSub = 1;

// Events given by "ago_minutes" happened that long before the start; "repeat" copies follow, each "every_minutes" older.
var started = DateTimeOffset.UtcNow;
foreach (var e in Items("events").Where(e => e["ago_minutes"] != null).ToList())
{
    Arr("events").Remove(e);
    for (var k = 0; k < (e["repeat"]?.GetValue<int>() ?? 1); k++)
    {
        var copy = e.DeepClone().AsObject();
        foreach (var key in new[] { "ago_minutes", "repeat", "every_minutes" }) copy.Remove(key);
        var start = started.AddMinutes(-e["ago_minutes"]!.GetValue<int>() - k * (e["every_minutes"]?.GetValue<int>() ?? 0));
        copy["id"] = k == 0 ? S(e, "id") : $"{S(e, "id")}-{k}";
        (copy["start_time"], copy["end_time"]) = (Iso(start), Iso(start.AddSeconds(5)));
        Arr("events").Add(copy);
    }
}

JsonArray Arr(string name) => db[name]!.AsArray();
IEnumerable<JsonObject> Items(string name) => Arr(name).Select(n => n!.AsObject());
JsonObject? Find(string name, string? id) => Items(name).FirstOrDefault(o => S(o, "id") == id);
IEnumerable<JsonObject> Cams(string? location) => Items("cameras").Where(c => location == null || S(c, "location") == location);
string Topic(string? topic, int lang) => db["topics"]?[topic ?? ""]?[lang]?.ToString() ?? topic ?? "";
string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";
Session Me(HttpContext c) => (Session)c.Items["session"]!;
string? Q(HttpContext c, string key) => c.Request.Query.TryGetValue(key, out var v) ? v.ToString() : null;
HashSet<string>? Set(HttpContext c, string key) => Q(c, key)?.Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
IResult J(JsonNode? node) => Results.Content(node?.ToJsonString(output) ?? "null", "application/json");
JsonArray List(IEnumerable<JsonNode> nodes) => new(nodes.ToArray<JsonNode?>());
IEnumerable<(DateTimeOffset Since, DateTimeOffset Until)> Records(JsonObject cam) =>
    cam["records"]!.AsArray().Select(r => (T(S(r, "since"))!.Value, T(S(r, "until")) ?? DateTimeOffset.UtcNow));
bool Recorded(JsonObject cam, DateTimeOffset t) => Records(cam).Any(r => r.Since <= t && t <= r.Until);
T2 Locked<T2>(Func<T2> read) { lock (db) return read(); }

async Task<JsonObject?> Body(HttpRequest r)
{
    var text = await new StreamReader(r.Body).ReadToEndAsync();
    if (r.ContentType?.StartsWith("application/x-www-form-urlencoded") == true)
    {
        var form = new JsonObject();
        foreach (var pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = pair.IndexOf('=');
            form[Uri.UnescapeDataString(i < 0 ? pair : pair[..i])] = i < 0 ? "" : Uri.UnescapeDataString(pair[(i + 1)..]);
        }
        return form;
    }
    try { return text.Trim() == "" ? new JsonObject() : JsonNode.Parse(text) as JsonObject; }
    catch (JsonException) { return null; }
}

// Tokens come from sign-in; everything but sign-in, the version probe, the demo config and the
// self-authorising links needs one.
string[] open = ["/s7/version", "/s7/mobile/devices", "/devices/register", "/mobile_config.html", "/video/", "/s7/mobile/unsubscribe/"];
app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.Zero });
app.Use(async (c, next) =>
{
    var auth = c.Request.Headers.Authorization.ToString();
    var token = auth.StartsWith("Token token=\"") ? auth[13..].TrimEnd('"') : "";
    if (sessions.TryGetValue(token, out var session)) c.Items["session"] = session;
    else if (!open.Any(p => c.Request.Path.Value!.StartsWith(p))) { c.Response.StatusCode = 401; return; }
    await next(c);
});

IResult SignIn(JsonObject? b, string userKey)
{
    var user = db["user"]!;
    if (b == null || S(b, userKey) != S(user, "username") || S(b, "password") != S(user, "password"))
        return Results.Unauthorized();
    var s = new Session(Guid.NewGuid().ToString("N"), S(b, "device_id") ?? "", S(b, "device_name"), S(b, "source_notification_id"));
    sessions[s.Token] = s;
    return J(new JsonObject { ["access_token"] = s.Token });
}

IResult SignOut(HttpContext c)
{
    var me = Me(c);
    sessions.TryRemove(me.Token, out _);
    lock (db) subs.RemoveAll(x => x.Device == me.Device);
    return Results.NoContent();
}

JsonObject SubJson(HttpContext c, Sub s) => new()
{
    ["id"] = s.Id, ["organization_id"] = s.Organization, ["location_id"] = s.Location, ["zone_id"] = s.Location,
    ["device_notification_id"] = pushIds.GetValueOrDefault(s.Device),
    ["unsubscribe_url"] = $"{Base(c)}/s7/mobile/unsubscribe/{s.Id}?key={s.Key}",
};

IResult Subscriptions(HttpContext c)
{
    lock (db) return J(List(subs.Where(x => x.Device == Me(c).Device).Select(x => SubJson(c, x))));
}

IResult Subscribe(HttpContext c, string? location)
{
    lock (db)
    {
        var loc = Find("locations", location);
        if (loc == null) return Results.NotFound();
        var sub = subs.FirstOrDefault(x => x.Device == Me(c).Device && x.Location == location);
        if (sub == null) subs.Add(sub = new Sub((nextSub++).ToString(), Me(c).Device, S(loc, "organization")!, location!, Guid.NewGuid().ToString("N")));
        return J(SubJson(c, sub));
    }
}

IResult Unsubscribe(Func<Sub, bool> match)
{
    lock (db) return subs.RemoveAll(x => match(x)) > 0 ? Results.NoContent() : Results.NotFound();
}

IResult SetPushId(HttpContext c, JsonObject? b)
{
    lock (db) pushIds[Me(c).Device] = S(b, "device_notification_id");
    return J(new JsonObject { ["device_notification_id"] = pushIds[Me(c).Device] });
}

async Task Send(WebSocket ws, string text)
{
    var gate = mainSockets.GetValueOrDefault(ws) ?? new SemaphoreSlim(1);
    await gate.WaitAsync();
    try { await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default); }
    catch (Exception) { }
    finally { gate.Release(); }
}

// Accepts the upgrade, sends the first messages, then keeps the socket (and, for /s7/ws/main, its
// place among the listeners) until the client goes.
async Task Socket(HttpContext c, IEnumerable<JsonNode>? first, bool listen)
{
    if (!c.WebSockets.IsWebSocketRequest || first == null) { c.Response.StatusCode = first == null ? 404 : 400; return; }
    using var ws = await c.WebSockets.AcceptWebSocketAsync();
    if (listen) mainSockets[ws] = new SemaphoreSlim(1);
    foreach (var m in first) await Send(ws, m.ToJsonString(output));
    try
    {
        var buffer = new byte[1024];
        while ((await ws.ReceiveAsync(buffer, c.RequestAborted)).MessageType != WebSocketMessageType.Close) { }
    }
    catch (Exception) { }
    finally { mainSockets.TryRemove(ws, out _); }
}

JsonNode LocationState(JsonObject l) => new JsonObject
{
    ["event"] = "locations.updated",
    ["data"] = new JsonObject { ["id"] = S(l, "id"), ["armed"] = Armed(l), ["online"] = Cams(S(l, "id")).Any(x => x["online"]!.GetValue<bool>()) ? "true" : "false" },
};

IResult Arm(string id, bool on)
{
    JsonNode message;
    lock (db)
    {
        var l = Find("locations", id);
        if (l == null) return Results.NotFound();
        if (l["armed"]!.GetValue<bool>() != on)
        {
            l["armed"] = on;
            Arr("incidents").Add(new JsonObject { ["location_id"] = id, ["type"] = on ? "LOCATION_ARMED" : "LOCATION_DISARMED", ["created_at"] = Iso(DateTimeOffset.UtcNow) });
        }
        message = LocationState(l);
    }
    foreach (var ws in mainSockets.Keys) _ = Send(ws, message.ToJsonString(output));
    return J(message["data"]!.DeepClone());
}

// Events of the cameras in scope, filtered by the query, ordered and cut to count.
IEnumerable<JsonObject> Events(HttpContext c)
{
    var camera = Q(c, "camera_id") ?? Q(c, "channel");
    var cams = (camera != null ? Cams(null).Where(x => S(x, "id") == camera) : Cams(Q(c, "location_id"))).Select(x => S(x, "id")).ToHashSet();
    var since = T(Q(c, "since"));
    var until = T(Q(c, "until"));
    var levels = Set(c, "priority")?.Select(p => Array.IndexOf(new[] { "Low", "Middle", "High", "Critical" }, p)).ToHashSet();
    var topics = Set(c, "topics");
    var objects = Set(c, "objects");
    var faces = Set(c, "facelist_id");
    var plates = Set(c, "platelist_id");
    var text = Q(c, "text") ?? "";
    // since and until are exclusive: the app asks from a second before to a second after an event to take it in,
    // and the timeline asks for the gap after its newest marker from that marker's start.
    var found = Items("events").Where(e => cams.Contains(S(e, "camera_id"))
        && (since == null || Start(e) > since) && (until == null || Start(e) < until)
        && (levels == null || levels.Contains(e["level"]!.GetValue<int>()))
        && (topics == null || topics.Contains(S(e, "topic")!))
        && (objects == null || objects.Contains(ObjectKind(e) ?? ""))
        && (faces == null || faces.Overlaps(ListIds(e["params"])))
        && (plates == null || plates.Overlaps(ListIds(e["params"])))
        && (text == "" || Strings(e).Append(Topic(S(e, "topic"), 0)).Append(Topic(S(e, "topic"), 1)).Any(s => s.Contains(text, StringComparison.OrdinalIgnoreCase))));
    found = Q(c, "order_type") == "asc" ? found.OrderBy(Start) : found.OrderByDescending(Start);
    return found.Take(int.TryParse(Q(c, "count"), out var n) ? Math.Clamp(n, 1, 500) : 20).ToList();
}

JsonObject Event2015(JsonObject e)
{
    var o = e.DeepClone().AsObject();
    var id = S(e, "id");
    o["name"] ??= Topic(S(e, "topic"), 0);
    var full = new JsonObject { ["path"] = $"/images/event/{id}", ["tag"] = "best_view", ["type"] = "FULLSCREEN" };
    if (Box(e) is double[] b)
    {
        full["metadata"] = new JsonObject { ["bounding_box"] = e["params"]!["object"]!["bounding_box"]!.DeepClone() };
        var (l, t, r, btm) = ((int)(b[0] * 1000), (int)(b[1] * 1000), (int)(b[2] * 1000), (int)(b[3] * 1000));
        full["annotation"] = $"<svg viewBox=\"0 0 1000 1000\"><rect x=\"{l}\" y=\"{t}\" width=\"{r - l}\" height=\"{btm - t}\" stroke=\"#ff0000\" stroke-width=\"3\" fill=\"none\"/></svg>";
    }
    o["snapshots"] = new JsonArray(full, new JsonObject { ["path"] = $"/images/event/{id}?thumbnail=1", ["tag"] = "initial", ["type"] = "THUMBNAIL" });
    return o;
}

JsonObject Event2014(JsonObject e) => new()
{
    ["id"] = S(e, "id"), ["name"] = S(e, "name") ?? Topic(S(e, "topic"), 0), ["rule"] = S(e, "topic"),
    ["start_time"] = S(e, "start_time"), ["end_time"] = S(e, "end_time"),
    ["miniature_uri"] = $"/images/event/{S(e, "id")}?thumbnail=1", ["snapshot_uri"] = $"/images/event/{S(e, "id")}",
    ["bounding_box"] = e["params"]?["object"]?["bounding_box"]?.DeepClone(),
};

JsonObject Camera2015(HttpContext c, JsonObject cam, bool links)
{
    var id = S(cam, "id");
    var o = new JsonObject
    {
        ["id"] = id, ["name"] = S(cam, "name"), ["ptz"] = cam["ptz"]?.GetValue<bool>() == true ? "true" : "false",
        ["snapshot"] = $"/images/camera/{id}", ["trajectories"] = $"/s7/cameras/{id}/trajectories", ["abandoned"] = $"/s7/cameras/{id}/abandoned",
        ["bypassed_until"] = S(cam, "bypassed_until"), ["ptz_position"] = cam["ptz_position"]?.DeepClone(),
        ["modules"] = List(cam["modules"]!.AsArray().Select(m => new JsonObject { ["name"] = m!.ToString(), ["topics"] = db["modules"]![m.ToString()]!.DeepClone() })),
        ["streams"] = List(cam["streams"]!.AsArray().Select((s, i) =>
        {
            var so = new JsonObject { ["width"] = s!["width"]!.DeepClone(), ["height"] = s["height"]!.DeepClone(), ["snapshot"] = $"/images/camera/{id}?stream={i}", ["timeline"] = $"/s7/cameras/{id}/timeline" };
            if (links)
            {
                so["live"] = $"{Base(c)}/video/{id}/{i}/live.flv?key={videoKey}";
                so["archive"] = $"{Base(c)}/video/{id}/{i}/archive.flv?key={videoKey}";
                so["live_ws"] = $"/s7/ws/live?camera_id={id}&stream={i}";
                so["archive_ws"] = $"/s7/ws/archive?camera_id={id}&stream={i}";
            }
            return so;
        })),
    };
    return o;
}

JsonObject Location2015(JsonObject l)
{
    var o = l.DeepClone().AsObject();
    o.Remove("organization");
    o["armed"] = Armed(l);
    o["modules"] = new JsonObject(Cams(S(l, "id")).SelectMany(x => x["modules"]!.AsArray().Select(m => m!.ToString())).Distinct()
        .Select(m => KeyValuePair.Create(m, (JsonNode?)new JsonObject
        {
            ["topics"] = new JsonObject(db["modules"]![m]!.AsArray().Select(t => KeyValuePair.Create(t!.ToString(),
                (JsonNode?)new JsonObject { ["en"] = Topic(t.ToString(), 0), ["ru"] = Topic(t.ToString(), 1) }))),
        })));
    return o;
}

JsonObject Location2014(JsonObject l) => new()
{
    ["id"] = S(l, "id"), ["name"] = S(l["kp_zone"], "name") ?? S(l, "name"), ["security_enabled"] = Armed(l),
    ["time_zone_minutes"] = l["time_zone_minutes"]?.DeepClone(),
};

IResult Locations(HttpContext c, Func<JsonObject, JsonObject> shape)
{
    lock (db) return J(List(Items("locations").Where(l => S(l, "organization") == Q(c, "organization")).Select(shape)));
}

// Moves the camera's recorded PTZ position: x, y in 0..1 of the full view, zoom >= 1.
IResult Ptz(string id, string op, JsonObject? b)
{
    lock (db)
    {
        var cam = Find("cameras", id);
        if (cam == null || cam["ptz"]?.GetValue<bool>() != true) return Results.NotFound();
        var p = cam["ptz_position"]?.AsObject() ?? new JsonObject { ["x"] = 0.5, ["y"] = 0.5, ["zoom"] = 1.0, ["commands"] = 0 };
        double D(string k) => double.TryParse(S(b, k), CultureInfo.InvariantCulture, out var v) ? v : 0;
        double x = D2(p, "x"), y = D2(p, "y"), zoom = D2(p, "zoom");
        switch (op)
        {
            case "center_point": x += (D("x") - 0.5) / zoom; y += (D("y") - 0.5) / zoom; break;
            case "zoom": zoom *= 1 + D("factor"); break;
            case "zoom_rect":
                x += ((D("x1") + D("x2")) / 2 - 0.5) / zoom; y += ((D("y1") + D("y2")) / 2 - 0.5) / zoom;
                zoom /= Math.Max(0.05, Math.Max(D("x2") - D("x1"), D("y2") - D("y1"))); break;
            case "go_home_pos": (x, y, zoom) = (0.5, 0.5, 1); break;
            default: return Results.NotFound();
        }
        p["x"] = Math.Round(Math.Clamp(x, 0, 1), 4);
        p["y"] = Math.Round(Math.Clamp(y, 0, 1), 4);
        p["zoom"] = Math.Round(Math.Clamp(zoom, 1, 20), 4);
        p["commands"] = p["commands"]!.GetValue<int>() + 1;
        p["last"] = op;
        if (p.Parent == null) cam["ptz_position"] = p;
        return J(p.DeepClone());
    }
}

IResult Image(HttpContext c, string kind, string id)
{
    var size = (Q(c, "size") ?? "").Split('x');
    var (w, h) = (640, 360);
    lock (db)
    {
        if (kind == "camera" && Find("cameras", id) is JsonObject cam)
        {
            if (int.TryParse(Q(c, "stream"), out var i) && cam["streams"]!.AsArray().ElementAtOrDefault(i) is JsonNode s)
                (w, h) = (s["width"]!.GetValue<int>(), s["height"]!.GetValue<int>());
            if (T(Q(c, "timestamp")) is DateTimeOffset t && !Recorded(cam, t)) return Results.NotFound();
        }
        else if (kind == "event" && Find("events", id) != null) { if (Q(c, "thumbnail") != null) (w, h) = (160, 90); }
        else if (kind == "plan" && Find("plans", id) != null) (w, h) = (800, 600);
        else if (kind == "logo" && Find("organizations", id)?["logo"] != null) (w, h) = (128, 128);
        else return Results.NotFound();
    }
    if (size.Length == 2 && int.TryParse(size[0], out var sw) && int.TryParse(size[1], out var sh) && sw > 0 && sh > 0) (w, h) = (sw, sh);
    return Results.Bytes(Png(Math.Min(w, 1920), Math.Min(h, 1080), $"{kind}/{id}/{Q(c, "timestamp")}".Aggregate(2166136261u, (a, ch) => (a ^ ch) * 16777619u)), "image/png");
}

app.MapGet("/mobile_config.html", (HttpContext c) =>
{
    var demo = new JsonObject { ["server_addr"] = Base(c), ["username"] = S(db["user"], "username"), ["password"] = S(db["user"], "password") };
    return J(new JsonObject { ["demo_server_en"] = demo, ["demo_server_ru"] = demo.DeepClone() });
});
app.MapGet("/images/{kind}/{id}", Image);
app.MapDelete("/s7/mobile/unsubscribe/{id}", (string id, string? key) => Unsubscribe(x => x.Id == id && x.Key == key));
app.MapGet("/video/{id}/{stream:int}/{kind}", (HttpContext c, string id, int stream, string kind) =>
{
    lock (db)
    {
        var cam = Find("cameras", id);
        if (Q(c, "key") != videoKey || cam == null || stream >= cam["streams"]!.AsArray().Count) return Results.NotFound();
        if (kind == "archive.flv")
        {
            if (T(Q(c, "since")) is not DateTimeOffset since || !Recorded(cam, since)) return Results.NotFound();
            linkSince[$"archive/{id}/{stream}"] = since;
        }
        else if (kind != "live.flv" || cam["online"]!.GetValue<bool>() != true) return Results.NotFound();
        else linkSince[$"live/{id}/{stream}"] = DateTimeOffset.UtcNow;
    }
    return Results.Stream(body => Play(body, c.RequestAborted), "video/x-flv");
});

// Sends the FLV as a server's live or archive stream goes: the header at once, then each tag when its
// timestamp is due, 5 s ahead as a server's buffer is, the clip over and over (its script tag once, the
// timestamps going on) until the client goes.
async Task Play(Stream body, CancellationToken token)
{
    await body.WriteAsync(video.AsMemory(0, videoTags[0].At), token);
    var start = DateTime.UtcNow;
    for (var loop = 0; ; loop++)
        foreach (var (at, size, time) in videoTags.Where(t => loop == 0 || video[t.At] != 18))
        {
            var tag = video[at..(at + size)];
            var t = time + loop * clipLength;
            (tag[4], tag[5], tag[6], tag[7]) = ((byte)(t >> 16), (byte)(t >> 8), (byte)t, (byte)(t >> 24));
            var due = start.AddMilliseconds(t - 5000) - DateTime.UtcNow;
            if (due > TimeSpan.Zero) await Task.Delay(due, token);
            await body.WriteAsync(tag, token);
            await body.FlushAsync(token);
        }
}

if (!api2014)
{
    app.MapGet("/s7/version", () => J(new JsonObject { ["version"] = "4.0", ["server_id"] = S(db, "server_id") }));
    app.MapPost("/s7/mobile/devices", async (HttpRequest r) => SignIn(await Body(r), "username"));
    app.MapDelete("/s7/mobile/me", SignOut);
    app.MapPut("/s7/mobile/me", async Task<IResult> (HttpContext c) => SetPushId(c, await Body(c.Request)));
    app.MapGet("/s7/users/me", () => J(new JsonObject { ["username"] = S(db["user"], "username"), ["role"] = S(db["user"], "role") }));
    app.MapPost("/s7/mobile/me/events", async Task<IResult> (HttpContext c) =>
    {
        var b = await Body(c.Request);
        if (b?["event"] == null) return Results.BadRequest();
        lock (db)
        {
            var log = usage.TryGetValue(Me(c).Device, out var l) ? l : usage[Me(c).Device] = [];
            log.Add(b);
            return J(new JsonObject { ["logged"] = log.Count });
        }
    });
    app.MapGet("/s7/organizations", () =>
    {
        lock (db) return J(List(Items("organizations").Select(o => new JsonObject
        {
            ["id"] = S(o, "id"), ["name"] = S(o, "name"), ["devices_level"] = o["devices_level"]?.DeepClone(),
            ["logo"] = o["logo"] != null ? $"/images/logo/{S(o, "id")}" : null,
        })));
    });
    app.MapGet("/s7/locations", (HttpContext c) => Locations(c, Location2015));
    app.MapPost("/s7/locations/{id}/arm", (string id) => Arm(id, true));
    app.MapPost("/s7/locations/{id}/disarm", (string id) => Arm(id, false));
    app.MapGet("/s7/incidents", (HttpContext c) =>
    {
        var types = Set(c, "type");
        lock (db)
        {
            var found = Items("incidents").Where(i => (Q(c, "location_id") is not string l || S(i, "location_id") == l) && (types == null || types.Contains(S(i, "type")!)));
            found = Q(c, "order_type") == "asc" ? found.OrderBy(i => T(S(i, "created_at"))) : found.OrderByDescending(i => T(S(i, "created_at")));
            return J(List(found.Select(i => i.DeepClone())));
        }
    });
    app.MapGet("/s7/cameras", (HttpContext c) =>
    {
        var offset = int.TryParse(Q(c, "offset"), out var o) ? o : 0;
        var limit = int.TryParse(Q(c, "limit"), out var l) ? l : 32;
        lock (db) return J(List(Cams(Q(c, "location_id")).Skip(offset).Take(limit).Select(x => Camera2015(c, x, Q(c, "include_player_links") == "true"))));
    });
    app.MapGet("/s7/cameras/{id}", (HttpContext c, string id) =>
    {
        lock (db) return Find("cameras", id) is JsonObject cam && (Q(c, "location_id") is not string l || S(cam, "location") == l)
            ? J(Camera2015(c, cam, Q(c, "include_player_links") == "true")) : Results.NotFound();
    });
    app.MapPut("/s7/cameras/{id}/bypass", async (HttpContext c, string id) =>
    {
        var b = await Body(c.Request);
        lock (db)
        {
            if (Find("cameras", id) is not JsonObject cam) return Results.NotFound();
            cam["bypassed_until"] = T(S(b, "until")) is DateTimeOffset t ? Iso(t) : null;
            return J(Camera2015(c, cam, false));
        }
    });
    app.MapPost("/s7/cameras/{id}/ptz/{op}", async (HttpContext c, string id, string op) => Ptz(id, op, await Body(c.Request)));
    app.MapGet("/s7/cameras/{id}/timeline", (string id) =>
    {
        lock (db) return Find("cameras", id) is JsonObject cam
            ? J(List(Records(cam).Select(r => new JsonObject { ["since"] = Iso(r.Since), ["until"] = Iso(r.Until) }))) : Results.NotFound();
    });
    app.MapGet("/s7/cameras/{id}/trajectories", (HttpContext c, string id) =>
    {
        var region = Region(Q(c, "line") ?? Q(c, "polygon"));
        var (since, until) = (T(Q(c, "since")), T(Q(c, "until")));
        lock (db) return J(List(Items("events").Where(e => S(e, "camera_id") == id && Box(e) is double[] b && Overlap(b, region)
                && (since == null || Start(e) >= since) && (until == null || Start(e) <= until)).OrderBy(Start)
            .Select(e => new JsonArray(new JsonObject { ["start_time"] = S(e, "start_time"), ["end_time"] = S(e, "end_time") }))));
    });
    app.MapGet("/s7/cameras/{id}/abandoned", (HttpContext c, string id) =>
    {
        var region = Region(Q(c, "polygon"));
        var (since, until) = (T(Q(c, "since")), T(Q(c, "until")));
        lock (db)
        {
            var found = Items("events").Where(e => S(e, "camera_id") == id && S(e, "topic") == "AbandonedItem" && Box(e) is double[] b && Overlap(b, region)
                && (since == null || Start(e) >= since) && (until == null || Start(e) <= until));
            found = since != null && until == null ? found.OrderBy(Start) : found.OrderByDescending(Start);
            return J(List(found.Take(int.TryParse(Q(c, "count"), out var n) ? Math.Max(n, 1) : 20).Select(e => new JsonObject
            {
                ["bounding_box"] = e["params"]!["object"]!["bounding_box"]!.DeepClone(),
                ["detection_time"] = S(e, "start_time"), ["absence_time"] = Iso(Start(e).AddMinutes(-10)),
            })));
        }
    });
    app.MapGet("/s7/events", (HttpContext c) => { lock (db) return J(List(Events(c).Select(Event2015))); });
    app.MapGet("/s7/events/context", (HttpContext c) =>
    {
        lock (db)
        {
            if (Find("cameras", Q(c, "camera_id")) is not JsonObject cam || T(Q(c, "timestamp")) is not DateTimeOffset t) return Results.NotFound();
            return J(List(Cams(S(cam, "location")).Where(x => x != cam && Recorded(x, t)).Select(x => new JsonObject { ["camera_id"] = S(x, "id"), ["timestamp"] = Iso(t) })));
        }
    });
    app.MapGet("/s7/events/{id}", (string id) => { lock (db) return Find("events", id) is JsonObject e ? J(Event2015(e)) : Results.NotFound(); });
    app.MapGet("/s7/plans", (HttpContext c) =>
    {
        lock (db) return J(List(Items("plans").Where(p => S(p, "location") == Q(c, "location_id")).Select(p =>
        {
            var o = p.DeepClone().AsObject();
            o.Remove("location");
            o["image"] = $"/images/plan/{S(p, "id")}";
            return o;
        })));
    });
    app.MapGet("/s7/facelists", () => J(Arr("facelists").DeepClone()));
    app.MapGet("/s7/platelists", () => J(Arr("platelists").DeepClone()));
    app.MapGet("/s7/mobile/me/subscriptions", Subscriptions);
    app.MapPost("/s7/mobile/me/subscriptions", async Task<IResult> (HttpContext c) => Subscribe(c, S(await Body(c.Request), "location_id")));
    app.MapDelete("/s7/mobile/me/subscriptions/{id}", (HttpContext c, string id) => Unsubscribe(x => x.Id == id && x.Device == Me(c).Device));
    app.Map("/s7/ws/main", (HttpContext c) => Socket(c, Locked(() => Items("locations").Select(LocationState).ToList()), true));
    app.Map("/s7/ws/cameras_monitor", (HttpContext c) => Socket(c, Locked(() => Find("locations", Q(c, "location_id")) == null ? null : new List<JsonNode>
        { new JsonObject { ["event"] = "syncpoint", ["data"] = List(Cams(Q(c, "location_id")).Select(x => new JsonObject { ["camera_id"] = S(x, "id"), ["online"] = x["online"]!.GetValue<bool>() ? "true" : "false" })) } }), false));
    app.Map("/s7/ws/{kind}", (HttpContext c, string kind) => Socket(c, Locked(() =>
    {
        var cam = Find("cameras", Q(c, "camera_id"));
        DateTimeOffset? link = linkSince.TryGetValue($"{kind}/{S(cam, "id")}/{Q(c, "stream")}", out var l) ? l : null;
        DateTimeOffset? since = kind == "live" ? link ?? DateTimeOffset.UtcNow : kind == "archive" && cam != null ? link ?? Records(cam).First().Since : null;
        return cam == null || since == null ? null : new List<JsonNode> { new JsonObject { ["data"] = new JsonObject { ["playback_since"] = Iso(since.Value) } } };
    }), false));
}
else
{
    app.MapPost("/devices/register", async (HttpRequest r) => SignIn(await Body(r), "email"));
    app.MapDelete("/me/unlink", SignOut);
    app.MapPut("/me", async Task<IResult> (HttpContext c) => SetPushId(c, await Body(c.Request)));
    app.MapGet("/me/organizations", () =>
    {
        lock (db) return J(List(Items("organizations").Select(o =>
        {
            var item = new JsonObject { ["id"] = S(o, "id"), ["title"] = S(o, "name") };
            if (o["logo"] != null) item["logo_uri"] = $"/images/logo/{S(o, "id")}";
            return item;
        })));
    });
    app.MapGet("/me/locations", (HttpContext c) => Locations(c, Location2014));
    app.MapGet("/me/zones", (HttpContext c) => Locations(c, Location2014));
    // An organization listed with only its id and title (no logo) is on the older API, which has its sites under zones.
    bool OldApi(string id) => Find("organizations", S(Find("locations", id), "organization"))?["logo"] == null;
    app.MapPut("/me/locations/{id}/security/{state}", (string id, string state) => state is "on" or "off" && !OldApi(id) ? Arm(id, state == "on") : Results.NotFound());
    app.MapPut("/me/zones/{id}/security/{state}", (string id, string state) => state is "on" or "off" && OldApi(id) ? Arm(id, state == "on") : Results.NotFound());
    app.MapGet("/me/channels", (HttpContext c) =>
    {
        lock (db) return J(List(Cams(Q(c, "location") ?? Q(c, "zone")).Select(x => new JsonObject
        {
            ["id"] = S(x, "id"), ["name"] = S(x, "name"), ["snapshot_uri"] = $"/images/camera/{S(x, "id")}", ["online"] = x["online"]!.DeepClone(),
            ["rtmp_live"] = $"{Base(c)}/video/{S(x, "id")}/0/live.flv?key={videoKey}&uid={{uid}}",
            ["rtmp_archive"] = $"{Base(c)}/video/{S(x, "id")}/0/archive.flv?key={videoKey}&since={{since}}&until={{until}}&uid={{uid}}",
        })));
    });
    app.MapGet("/me/channels/{id}/records_timeline", (string id) =>
    {
        lock (db) return Find("cameras", id) is JsonObject cam
            ? J(List(Records(cam).Select(r => new JsonObject { ["since"] = Iso(r.Since), ["until"] = Iso(r.Until) }))) : Results.NotFound();
    });
    app.MapGet("/me/events", (HttpContext c) => { lock (db) return J(List(Events(c).Select(Event2014))); });
    app.MapGet("/me/events/{id}", (string id) => { lock (db) return Find("events", id) is JsonObject e ? J(Event2014(e)) : Results.NotFound(); });
    app.MapGet("/me/subscriptions", Subscriptions);
    app.MapPost("/me/subscriptions", async Task<IResult> (HttpContext c) => Subscribe(c, S(await Body(c.Request), "subscription[location_id]")));
    app.MapDelete("/me/subscriptions/{id}", (HttpContext c, string id) => Unsubscribe(x => x.Id == id && x.Device == Me(c).Device));
}

app.Run();

static string? S(JsonNode? n, string key) => n is JsonObject o ? o[key]?.ToString() : null;
static double D2(JsonNode n, string key) => n[key]!.GetValue<double>();
static string Armed(JsonObject l) => l["armed"]!.GetValue<bool>() ? "true" : "false";
static DateTimeOffset? T(string? s) => DateTimeOffset.TryParse(s?.Replace(' ', '+'), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : null;
static string Iso(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ", CultureInfo.InvariantCulture);
static DateTimeOffset Start(JsonObject e) => T(e["start_time"]!.ToString())!.Value;
static double[]? Box(JsonObject e) => e["params"]?["object"]?["bounding_box"] is JsonObject b
    ? new[] { "left", "top", "right", "bottom" }.Select(k => b[k]!.GetValue<double>()).ToArray() : null;
static bool Overlap(double[] a, double[] b) => a[0] <= b[2] && a[2] >= b[0] && a[1] <= b[3] && a[3] >= b[1];
static string? ObjectKind(JsonObject e) => e["params"]?["object"] is JsonObject o
    ? o["classes"]?[0]?["class"]?.ToString() is "Human" or "Vehicle" ? o["classes"]![0]!["class"]!.ToString() : "Unknown" : null;

// The ids of the face and plate lists an event names, wherever its params name them.
static IEnumerable<string> ListIds(JsonNode? n, bool inList = false) => n switch
{
    JsonObject o => (inList && o["id"] != null ? [o["id"]!.ToString()] : Array.Empty<string>())
        .Concat(o.SelectMany(kv => ListIds(kv.Value, kv.Key is "list" or "lists"))),
    JsonArray a => a.SelectMany(x => ListIds(x, inList)),
    _ => [],
};

static IEnumerable<string> Strings(JsonNode? n) => n switch
{
    JsonObject o => o.SelectMany(kv => Strings(kv.Value)),
    JsonArray a => a.SelectMany(Strings),
    JsonValue v when v.GetValueKind() == JsonValueKind.String => [v.ToString()],
    _ => [],
};

// The bounding rectangle of {"points":[{"x","y"},..]}; the whole frame when there is none.
static double[] Region(string? json)
{
    try
    {
        var points = JsonNode.Parse(json!)!["points"]!.AsArray().Select(p => (X: p!["x"]!.GetValue<double>(), Y: p["y"]!.GetValue<double>())).ToList();
        return [points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y)];
    }
    catch (Exception) { return [0, 0, 1, 1]; }
}

// A w x h RGB PNG of two shades checkered 8 x 6, the colour taken from the seed.
static byte[] Png(int w, int h, uint seed)
{
    var raw = new MemoryStream();
    using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
    {
        var row = new byte[w * 3 + 1];
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var shade = (x * 8 / w + y * 6 / h) % 2 == 0 ? 0 : 64;
                for (var k = 0; k < 3; k++) row[1 + x * 3 + k] = (byte)Math.Min(255, (seed >> (8 * k) & 0x9f) + shade);
            }
            z.Write(row);
        }
    }
    var png = new MemoryStream();
    png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
    void Chunk(string type, byte[] data)
    {
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        png.Write(BigEndian(data.Length));
        png.Write(body);
        uint crc = ~0u;
        foreach (var b in body)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
        }
        png.Write(BigEndian((int)~crc));
    }
    Chunk("IHDR", [.. BigEndian(w), .. BigEndian(h), 8, 2, 0, 0, 0]);
    Chunk("IDAT", raw.ToArray());
    Chunk("IEND", []);
    return png.ToArray();
}

static byte[] BigEndian(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

record Session(string Token, string Device, string? DeviceName, string? Source);
record Sub(string Id, string Device, string Organization, string Location, string Key);
