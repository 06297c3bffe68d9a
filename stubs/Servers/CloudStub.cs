// Zastupuje cloud API VelbeVel (api/velbevel-cloud.php), s ktorym hovori VelbeVel.Services.Cloud.
// Ucty sa prihlasia az po overeni kodu z mailu; mail sa neposiela - kod sa vypise a ulozi do <dir>/mail/<email>.txt.
// Bearer tokeny, kvota, nahravanie po castiach, posledne 3 verzie, obnovenie, zdielanie odkazom a e-mailom.
// Stav je v <dir>/state.json, subory v <dir>/files.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelbeVel.Stubs;

sealed class CloudStub
{
    const long Quota = 1L << 30;
    const int ChunkBytes = 1 << 20, KeepVersions = 3;

    public sealed class Account { public string Id = "", Email = "", Name = "", Pass = ""; public string? Code; public bool Verified; }
    public sealed class Version { public string V = "", Created = "", File = "", Name = ""; public string? Aspect; public long Size, DurationUs; }
    public sealed class Item
    {
        public string Id = "", ProjectId = "", Owner = "", Name = "", Updated = "", File = "";
        public string? Aspect, Share;
        public long Size, DurationUs;
        public List<string> SharedWith = new();
        public List<Version> Versions = new();
    }
    public sealed class Upload { public string Id = "", Owner = "", ProjectId = "", Name = ""; public string? Aspect; public long Size, DurationUs; public int Next; }
    public sealed class State
    {
        public List<Account> Accounts = new();
        public Dictionary<string, string> Tokens = new();
        public List<Item> Items = new();
        public Dictionary<string, Upload> Uploads = new();
    }

    static readonly JsonSerializerOptions Opt = new() { IncludeFields = true };
    readonly string _dir;
    readonly State _s;
    string _base = "";

    public CloudStub(string dir)
    {
        _dir = dir;
        Directory.CreateDirectory(Path.Combine(dir, "files"));
        Directory.CreateDirectory(Path.Combine(dir, "mail"));
        var st = Path.Combine(dir, "state.json");
        _s = File.Exists(st) ? JsonSerializer.Deserialize<State>(File.ReadAllText(st), Opt)! : new State();
    }

    public async Task<IResult> Handle(HttpRequest req)
    {
        string action = req.Query["action"].ToString();
        byte[]? raw = null;
        JsonElement b = default;
        if (HttpMethods.IsPost(req.Method))
        {
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            raw = ms.ToArray();
            if (action != "upload_chunk" && raw.Length > 0)
                try { b = JsonDocument.Parse(raw).RootElement; } catch { return Err(400, "Telo nie je JSON."); }
        }
        lock (_s)
        {
            _base = $"{req.Scheme}://{req.Host}/";
            var r = Act(action, req, b, raw ?? []);
            if (raw is not null) File.WriteAllText(Path.Combine(_dir, "state.json"), JsonSerializer.Serialize(_s, Opt));
            return r;
        }
    }

    IResult Act(string action, HttpRequest req, JsonElement b, byte[] raw)
    {
        var q = req.Query;
        var email = S(b, "email")?.Trim().ToLowerInvariant();
        var acc = _s.Accounts.Find(a => a.Email == email);
        switch (action)
        {
            case "register":
                if (string.IsNullOrEmpty(email) || (S(b, "password") ?? "").Length < 6) return Err(400, "E-mail a heslo (aspon 6 znakov).");
                if (acc is { Verified: true }) return Err(409, "Ucet s tymto e-mailom uz existuje.");
                if (acc is null) _s.Accounts.Add(acc = new Account { Id = NewId(), Email = email });
                acc.Name = S(b, "name") ?? ""; acc.Pass = Hash(S(b, "password")!);
                Mail(acc);
                return Ok(new { ok = true, email, message = $"Na {email} sme poslali overovaci kod." });
            case "resend":
                if (acc is null or { Verified: true }) return Err(404, "Ziadny ucet necaka na overenie.");
                Mail(acc);
                return Ok(new { ok = true, message = "Kod sme poslali znova." });
            case "verify":
                if (acc?.Code is null || acc.Code != S(b, "code")?.Trim()) return Err(400, "Nespravny kod.");
                acc.Verified = true; acc.Code = null;
                return Session(acc);
            case "login":
                if (acc is null || acc.Pass != Hash(S(b, "password") ?? "")) return Err(401, "Nespravny e-mail alebo heslo.");
                if (!acc.Verified) return Results.Json(new { error = "Ucet nie je overeny - zadaj kod z e-mailu.", pending = true, email = acc.Email }, statusCode: 403);
                return Session(acc);
            case "share_info":
            {
                var it = _s.Items.Find(i => i.Share is not null && i.Share == q["t"]);
                return it is null ? Err(404, "Odkaz neplati.")
                    : Ok(new { it.Name, it.Size, it.DurationUs, it.Aspect, it.Updated, owner = OwnerOf(it) });
            }
            case "download" when q.ContainsKey("share"):
            {
                var it = _s.Items.Find(i => i.Share is not null && i.Share == q["share"]);
                return it is null ? Err(404, "Odkaz neplati.") : Blob(it.File);
            }
        }

        var token = req.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : "";
        var me = _s.Tokens.TryGetValue(token, out var uid) ? _s.Accounts.Find(a => a.Id == uid) : null;
        if (me is null) return Err(401, "Prihlas sa znova.");
        switch (action)
        {
            case "logout":
                _s.Tokens.Remove(token);
                return Ok(new { ok = true });
            case "list":
                return Ok(new
                {
                    mine = _s.Items.Where(i => i.Owner == me.Id).Select(i => View(i, me)),
                    shared = _s.Items.Where(i => i.SharedWith.Contains(me.Email)).Select(i => View(i, me)),
                    quota = Quota, used = Used(me), user = UserOf(me),
                });
            case "upload_begin":
            {
                var size = L(b, "size");
                if (S(b, "id") is not { Length: > 0 } pid || size < 0) return Err(400, "Chyba id alebo velkost.");
                if (Used(me) + size > Quota) return Err(413, "V cloude nie je dost miesta.");
                var u = new Upload
                {
                    Id = NewId(), Owner = me.Id, ProjectId = pid, Name = S(b, "name") ?? pid, Aspect = S(b, "aspect"), Size = size,
                    DurationUs = Math.Max(0, L(b, "durationUs")),
                };
                _s.Uploads[u.Id] = u;
                File.WriteAllBytes(Part(u.Id), []);
                return Ok(new { uploadId = u.Id, chunkBytes = ChunkBytes });
            }
            case "upload_chunk":
            {
                if (!_s.Uploads.TryGetValue(q["upload"].ToString(), out var u) || u.Owner != me.Id) return Err(404, "Nahravanie neexistuje.");
                if (q["index"] != u.Next.ToString()) return Err(400, $"Caka sa cast {u.Next}.");
                using (var f = new FileStream(Part(u.Id), FileMode.Append)) f.Write(raw);
                u.Next++;
                return Ok(new { ok = true });
            }
            case "upload_finish":
            {
                if (!_s.Uploads.Remove(S(b, "uploadId") ?? "", out var u) || u.Owner != me.Id) return Err(404, "Nahravanie neexistuje.");
                if (new FileInfo(Part(u.Id)).Length != u.Size) { File.Delete(Part(u.Id)); return Err(400, "Nahrate data nesedia s velkostou."); }
                var file = NewId();
                File.Move(Part(u.Id), FilePath(file));
                var it = _s.Items.Find(i => i.Owner == me.Id && i.ProjectId == u.ProjectId);
                if (it is null) _s.Items.Add(it = new Item { Id = NewId(), ProjectId = u.ProjectId, Owner = me.Id });
                else Keep(it);
                (it.Name, it.Aspect, it.Size, it.DurationUs, it.File, it.Updated) = (u.Name, u.Aspect, u.Size, u.DurationUs, file, Now());
                return Ok(new { project = View(it, me) });
            }
        }

        var item = _s.Items.Find(i => i.Id == (S(b, "id") ?? q["id"].ToString()));
        if (item is null || item.Owner != me.Id && !(action == "download" && item.SharedWith.Contains(me.Email)))
            return Err(404, "Projekt neexistuje.");
        switch (action)
        {
            case "download":
            {
                if (!q.ContainsKey("v")) return Blob(item.File);
                var v = item.Versions.Find(x => x.V == q["v"]);
                return v is null ? Err(404, "Verzia neexistuje.") : Blob(v.File);
            }
            case "versions":
                return Ok(new { versions = item.Versions.AsEnumerable().Reverse().Select(v => new { v.V, v.Size, v.DurationUs, v.Created }) });
            case "restore":
            {
                var v = item.Versions.Find(x => x.V == S(b, "v"));
                if (v is null) return Err(404, "Verzia neexistuje.");
                item.Versions.Remove(v);
                Keep(item);
                (item.Name, item.Aspect, item.Size, item.DurationUs, item.File, item.Updated) = (v.Name, v.Aspect, v.Size, v.DurationUs, v.File, Now());
                return Ok(new { ok = true, project = View(item, me) });
            }
            case "share":
                if (email is null) item.Share ??= Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                else if (acc is not { Verified: true }) return Err(404, "Cloud ucet s tymto e-mailom neexistuje.");
                else if (!item.SharedWith.Contains(email)) item.SharedWith.Add(email);
                return Ok(new { project = View(item, me) });
            case "unshare":
                if (email is null) item.Share = null; else item.SharedWith.Remove(email);
                return Ok(new { project = View(item, me) });
            case "delete":
                _s.Items.Remove(item);
                foreach (var f in item.Versions.Select(v => v.File).Append(item.File)) File.Delete(FilePath(f));
                return Ok(new { ok = true });
        }
        return Err(400, "Neznama akcia.");
    }

    /// <summary>Sucasny subor polozky ide medzi verzie; drzia sa posledne 3.</summary>
    void Keep(Item it)
    {
        it.Versions.Add(new Version { V = NewId()[..8], Name = it.Name, Aspect = it.Aspect, Size = it.Size, DurationUs = it.DurationUs, Created = it.Updated, File = it.File });
        for (; it.Versions.Count > KeepVersions; it.Versions.RemoveAt(0)) File.Delete(FilePath(it.Versions[0].File));
    }

    void Mail(Account a)
    {
        a.Code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        File.WriteAllText(Path.Combine(_dir, "mail", a.Email + ".txt"), a.Code);
        Console.WriteLine($"[cloud] overovaci kod pre {a.Email}: {a.Code}");
    }

    IResult Session(Account a)
    {
        var t = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        _s.Tokens[t] = a.Id;
        return Ok(new { token = t, user = UserOf(a) });
    }

    object View(Item i, Account me) => new
    {
        i.Id, i.ProjectId, i.Name, i.Size, i.DurationUs, i.Aspect, i.Updated, mine = i.Owner == me.Id, owner = OwnerOf(i),
        link = i.Share is null ? null : $"{_base}api/velbevel-cloud.php?action=download&share={i.Share}",
        sharedWith = i.SharedWith, versions = i.Versions.Count,
    };

    static object UserOf(Account a) => new { a.Id, a.Email, a.Name, tier = "free" };
    string? OwnerOf(Item i) => _s.Accounts.Find(a => a.Id == i.Owner)?.Email;
    long Used(Account me) => _s.Items.Where(i => i.Owner == me.Id).Sum(i => i.Size + i.Versions.Sum(v => v.Size));
    string Part(string uploadId) => Path.Combine(_dir, "files", uploadId + ".part");
    string FilePath(string file) => Path.Combine(_dir, "files", file);
    IResult Blob(string file) => Results.File(FilePath(file), "application/octet-stream");
    static IResult Ok(object o) => Results.Json(o);
    static IResult Err(int status, string msg) => Results.Json(new { error = msg }, statusCode: status);
    static string? S(JsonElement b, string n) =>
        b.ValueKind == JsonValueKind.Object && b.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    static long L(JsonElement b, string n) =>
        b.ValueKind == JsonValueKind.Object && b.TryGetProperty(n, out var v) && v.TryGetInt64(out var l) ? l : -1;
    static string Hash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
    static string NewId() => Guid.NewGuid().ToString("N");
    static string Now() => DateTimeOffset.UtcNow.ToString("o");
}
