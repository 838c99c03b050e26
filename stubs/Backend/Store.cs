/*
 * Holds the backend's data as in-memory lists of JSON objects, keyed by tenant and collection
 * name, and supplies the JSON helpers, token signing and query language that work on them. Db.Load
 * fills the lists from a seed file after turning its day and time placeholders into dates. Each
 * document enters a list through Put, which stamps _ts and moves it to the end, so list order is
 * write order. The J helpers match field names regardless of case and underscores, and Sql relies
 * on them when it follows dotted paths into documents. A Sql object parses its text once in the
 * constructor into a TOP count, an ORDER BY field and a compiled WHERE predicate. Run then filters
 * the documents, sorts them with their original position as the tie-breaker and takes the top
 * rows, while Tokens signs claims with a key fixed in code and gives null for a token whose
 * signature, parsing or expiry check fails.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Backend;

/// <summary>An error that leaves the request with a status and a JSON body.</summary>
sealed class HttpError(int status, string message, JsonObject? body = null) : Exception(message)
{
    public int Status { get; } = status;
    public JsonObject Body { get; } = body ?? new JsonObject { ["error"] = message };
}

/// <summary>Field access on JSON documents that ignores case and underscores, so
/// "storeId", "StoreId" and "store_id" name the same field.</summary>
static class J
{
    public static string Norm(string k) => k.Replace("_", "").ToLowerInvariant();

    public static string? KeyOf(this JsonObject o, string key)
    {
        if (o.ContainsKey(key)) return key;
        var n = Norm(key);
        foreach (var kv in o) if (Norm(kv.Key) == n) return kv.Key;
        return null;
    }

    public static JsonNode? G(this JsonObject o, string key) => o.KeyOf(key) is { } k ? o[k] : null;

    public static JsonNode? Path(this JsonObject o, string dotted)
    {
        JsonNode? cur = o;
        foreach (var part in dotted.Split('.'))
            cur = cur is JsonObject co ? co.G(part) : null;
        return cur;
    }

    public static string? S(this JsonObject o, string key) => Str(o.G(key));

    public static string? Str(JsonNode? n) => n switch
    {
        null => null,
        JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(),
        JsonValue v when v.GetValueKind() == JsonValueKind.Null => null,
        _ => n.ToJsonString(),
    };

    /// <summary>Sets a field under the name the document already uses for it, else under <paramref name="key"/>.</summary>
    public static JsonObject Set(this JsonObject o, string key, JsonNode? value)
    {
        o[o.KeyOf(key) ?? key] = value;
        return o;
    }

    public static JsonObject Merge(this JsonObject target, JsonObject patch)
    {
        foreach (var kv in patch) target.Set(kv.Key, kv.Value?.DeepClone());
        return target;
    }

    public static JsonObject Without(this JsonObject o, params string[] keys)
    {
        var c = (JsonObject)o.DeepClone();
        foreach (var k in keys) if (c.KeyOf(k) is { } real) c.Remove(real);
        return c;
    }

    /// <summary>snake_case keys to camelCase, recursively.</summary>
    public static JsonNode? Camel(JsonNode? n)
    {
        switch (n)
        {
            case JsonObject o:
                var r = new JsonObject();
                foreach (var kv in o)
                {
                    var k = kv.Key.Contains('_')
                        ? string.Concat(kv.Key.Split('_', StringSplitOptions.RemoveEmptyEntries)
                            .Select((p, i) => i == 0 ? p : char.ToUpperInvariant(p[0]) + p[1..]))
                        : kv.Key;
                    r[k] = Camel(kv.Value);
                }
                return r;
            case JsonArray a:
                return new JsonArray(a.Select(Camel).ToArray());
            default:
                return n?.DeepClone();
        }
    }

    public static readonly JsonSerializerOptions Out = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public static string Json(this JsonNode n) => n.ToJsonString(Out);

    public static string Now() => DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
    public static string NewId(string prefix) => $"{prefix}-{Guid.NewGuid().ToString("N")[..10]}";
    public static JsonArray Arr(IEnumerable<JsonNode?> items) => new(items.Select(i => i?.DeepClone()).ToArray());
    public static JsonArray Strings(IEnumerable<string> items) => new(items.Select(i => (JsonNode?)JsonValue.Create(i)).ToArray());
    public static List<string> StrList(JsonNode? n) =>
        n is JsonArray a ? a.Select(Str).Where(s => s != null).Select(s => s!).ToList() : [];
    public static bool Bool(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.True;
    public static double? Num(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture)
        : double.TryParse(Str(n), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
}

/// <summary>The in-memory data: lists of JSON documents, one list per tenant and collection
/// ("*" holds what belongs to no tenant). Every request runs under <see cref="Gate"/>.</summary>
static class Db
{
    public static readonly object Gate = new();
    static readonly Dictionary<string, List<JsonObject>> Colls = new();
    public static JsonObject Seed = new();

    public static List<JsonObject> C(string tenant, string name)
    {
        var key = tenant + "|" + name;
        if (!Colls.TryGetValue(key, out var list)) Colls[key] = list = [];
        return list;
    }

    public static List<JsonObject> Global(string name) => C("*", name);

    public static bool Exists(string tenant, string name) => Colls.ContainsKey(tenant + "|" + name);

    /// <summary>The tenants that hold a collection of this name.</summary>
    public static IEnumerable<string> Tenants(string name) =>
        Colls.Keys.Where(k => k.EndsWith("|" + name) && !k.StartsWith("*|")).Select(k => k[..k.IndexOf('|')]).ToList();

    public static JsonObject? Find(this List<JsonObject> list, string? id, string idKey = "id") =>
        id == null ? null : list.FirstOrDefault(d => d.S(idKey) == id);

    /// <summary>Stamps the server timestamp and moves the document to the end (most recent write).</summary>
    public static JsonObject Put(this List<JsonObject> list, JsonObject doc)
    {
        list.Remove(doc);
        doc["_ts"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        list.Add(doc);
        return doc;
    }

    public static void Load(string path)
    {
        // "{{day:N}}" is the date N days from today, "{{time:N}}" the moment N hours from now.
        var text = System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(path), @"\{\{(day|time):(-?\d+)\}\}", m =>
            m.Groups[1].Value == "day" ? DateTime.UtcNow.AddDays(int.Parse(m.Groups[2].Value)).ToString("yyyy-MM-dd")
            : DateTime.UtcNow.AddHours(int.Parse(m.Groups[2].Value)).ToString("O", CultureInfo.InvariantCulture));
        Seed = JsonNode.Parse(text)!.AsObject();
        foreach (var (tenant, node) in Seed["tenants"]!.AsObject())
            foreach (var (name, docs) in node!.AsObject())
                foreach (var d in docs!.AsArray()) C(tenant, name).Put((JsonObject)d!.DeepClone());
        foreach (var (name, docs) in Seed["global"]!.AsObject())
            foreach (var d in docs!.AsArray()) Global(name).Put((JsonObject)d!.DeepClone());
        foreach (var name in new[] { "organizations", "users" })
            foreach (var d in Seed[name]!.AsArray()) Global(name).Put((JsonObject)d!.DeepClone());
    }
}

/// <summary>HS256 JSON web tokens: the ID, access and refresh tokens and the hub token.</summary>
static class Tokens
{
    // A fixed key, so tokens (and a cached sign-in) outlive a restart of this stand-in.
    static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("UniversalApp backend stand-in"));

    public static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static byte[] UnB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    public static string Make(JsonObject claims)
    {
        var head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        var body = B64(Encoding.UTF8.GetBytes(claims.Json()));
        return $"{head}.{body}.{B64(HMACSHA256.HashData(Key, Encoding.ASCII.GetBytes(head + "." + body)))}";
    }

    /// <summary>The claims of a token this server signed and that has not expired, else null.</summary>
    public static JsonObject? Read(string? token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 }) return null;
        try
        {
            var sig = B64(HMACSHA256.HashData(Key, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1])));
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(sig), Encoding.ASCII.GetBytes(parts[2]))) return null;
            var claims = JsonNode.Parse(UnB64(parts[1]))!.AsObject();
            return J.Num(claims["exp"]) is { } exp && exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60 ? null : claims;
        }
        catch (Exception) { return null; }
    }
}

/// <summary>The Cosmos-style SQL the generic-data API accepts:
/// SELECT [TOP n] * FROM c [WHERE …] [ORDER BY c.f [ASC|DESC]], with =, !=, &lt;, &gt;, AND, OR,
/// NOT, parentheses, CONTAINS/STARTSWITH/ENDSWITH(c.f, 'x'[, true]), ARRAY_CONTAINS, IS_DEFINED
/// and @parameters.</summary>
sealed class Sql
{
    readonly List<string> _t = [];
    int _p;
    readonly Dictionary<string, JsonNode?> _params;
    public int? Top;
    public string? OrderField;
    public bool Desc;
    Func<JsonObject, bool> _where = _ => true;

    public Sql(string text, Dictionary<string, JsonNode?>? parameters = null)
    {
        _params = parameters ?? new();
        Lex(text);
        Expect("SELECT");
        if (Peek("TOP")) { _p++; Top = int.TryParse(Next(), out var n) ? n : throw new HttpError(400, "TOP needs a number"); }
        Expect("*"); Expect("FROM"); Next();
        if (Peek("WHERE")) { _p++; _where = Or(); }
        if (Peek("ORDER")) { _p++; Expect("BY"); OrderField = Field(Next()); if (Peek("DESC") || Peek("ASC")) Desc = Next().Equals("DESC", StringComparison.OrdinalIgnoreCase); }
        if (_p < _t.Count) throw new HttpError(400, $"Unexpected '{_t[_p]}' in query");
    }

    public IEnumerable<JsonObject> Run(IEnumerable<JsonObject> docs)
    {
        var hits = docs.Select((d, i) => (d, i)).Where(x => _where(x.d));
        if (OrderField != null)
        {
            var f = OrderField;
            hits = Desc ? hits.OrderByDescending(x => x.d.Path(f), Cmp.Instance).ThenByDescending(x => x.i)
                        : hits.OrderBy(x => x.d.Path(f), Cmp.Instance).ThenBy(x => x.i);
        }
        var r = hits.Select(x => x.d);
        return Top is { } n ? r.Take(n) : r;
    }

    void Lex(string s)
    {
        for (var i = 0; i < s.Length;)
        {
            var c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '\'' || c == '"')
            {
                var sb = new StringBuilder("'");
                for (i++; i < s.Length; i++)
                {
                    if (s[i] == '\\' && i + 1 < s.Length) { sb.Append(s[++i]); continue; }
                    if (s[i] == c) { if (i + 1 < s.Length && s[i + 1] == c) { sb.Append(c); i++; continue; } break; }
                    sb.Append(s[i]);
                }
                i++;
                _t.Add(sb.ToString());
                continue;
            }
            if (char.IsLetterOrDigit(c) || c is '_' or '@' || (c == '-' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
            {
                var st = i++;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '.')) i++;
                _t.Add(s[st..i]);
                continue;
            }
            var two = i + 1 < s.Length ? s.Substring(i, 2) : "";
            if (two is "!=" or "<>" or "<=" or ">=") { _t.Add(two); i += 2; continue; }
            _t.Add(c.ToString()); i++;
        }
    }

    bool Peek(string w) => _p < _t.Count && _t[_p].Equals(w, StringComparison.OrdinalIgnoreCase);
    string Next() => _p < _t.Count ? _t[_p++] : throw new HttpError(400, "Query ends too early");
    void Expect(string w) { if (!Peek(w)) throw new HttpError(400, $"Expected {w} in query"); _p++; }
    static string Field(string aliased) => aliased.Contains('.') ? aliased[(aliased.IndexOf('.') + 1)..] : aliased;

    Func<JsonObject, bool> Or()
    {
        var l = And();
        while (Peek("OR")) { _p++; var a = l; var b = And(); l = d => a(d) || b(d); }
        return l;
    }

    Func<JsonObject, bool> And()
    {
        var l = Unary();
        while (Peek("AND")) { _p++; var a = l; var b = Unary(); l = d => a(d) && b(d); }
        return l;
    }

    Func<JsonObject, bool> Unary()
    {
        if (Peek("NOT")) { _p++; var inner = Unary(); return d => !inner(d); }
        if (Peek("(")) { _p++; var e = Or(); Expect(")"); return e; }
        var word = Next();
        var fn = word.ToUpperInvariant();
        if (fn is "CONTAINS" or "STARTSWITH" or "ENDSWITH" or "ARRAY_CONTAINS" or "IS_DEFINED")
        {
            Expect("(");
            var field = Field(Next());
            JsonNode? arg = null; var ci = false;
            if (Peek(",")) { _p++; arg = Literal(Next()); }
            if (Peek(",")) { _p++; ci = Next().Equals("true", StringComparison.OrdinalIgnoreCase); }
            Expect(")");
            var cmp = ci ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var want = J.Str(arg) ?? "";
            return fn switch
            {
                "IS_DEFINED" => d => d.Path(field) != null,
                "ARRAY_CONTAINS" => d => d.Path(field) is JsonArray a && a.Any(x => JsonNode.DeepEquals(x, arg)),
                _ => d => J.Str(d.Path(field)) is { } v && (fn == "CONTAINS" ? v.Contains(want, cmp)
                    : fn == "STARTSWITH" ? v.StartsWith(want, cmp) : v.EndsWith(want, cmp)),
            };
        }
        var left = Field(word);
        var op = Next();
        var right = Literal(Next());
        return op switch
        {
            "=" => d => Cmp.Instance.Compare(d.Path(left), right) == 0 && (d.Path(left) != null || right == null),
            "!=" or "<>" => d => Cmp.Instance.Compare(d.Path(left), right) != 0,
            "<" => d => d.Path(left) != null && Cmp.Instance.Compare(d.Path(left), right) < 0,
            ">" => d => Cmp.Instance.Compare(d.Path(left), right) > 0,
            "<=" => d => d.Path(left) != null && Cmp.Instance.Compare(d.Path(left), right) <= 0,
            ">=" => d => Cmp.Instance.Compare(d.Path(left), right) >= 0,
            _ => throw new HttpError(400, $"Unknown operator '{op}'"),
        };
    }

    JsonNode? Literal(string tok)
    {
        if (tok.StartsWith('\'')) return JsonValue.Create(tok[1..]);
        if (tok.StartsWith('@')) return _params.TryGetValue(tok, out var v) ? v?.DeepClone() : throw new HttpError(400, $"No value for {tok}");
        if (tok.Equals("true", StringComparison.OrdinalIgnoreCase)) return JsonValue.Create(true);
        if (tok.Equals("false", StringComparison.OrdinalIgnoreCase)) return JsonValue.Create(false);
        if (tok.Equals("null", StringComparison.OrdinalIgnoreCase)) return null;
        return double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
            ? JsonValue.Create(n) : throw new HttpError(400, $"Bad value '{tok}' in query");
    }

    /// <summary>Orders JSON values: undefined/null, then numbers and booleans, then strings.</summary>
    sealed class Cmp : IComparer<JsonNode?>
    {
        public static readonly Cmp Instance = new();
        public int Compare(JsonNode? a, JsonNode? b)
        {
            if (a == null || b == null) return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            if (a.GetValueKind() == JsonValueKind.Number && b.GetValueKind() == JsonValueKind.Number)
                return J.Num(a)!.Value.CompareTo(J.Num(b)!.Value);
            return string.CompareOrdinal(J.Str(a), J.Str(b));
        }
    }
}
