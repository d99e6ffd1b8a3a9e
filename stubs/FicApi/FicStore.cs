// Stand-in for the Fatture in Cloud API (a working local replacement, not the real service): the in-memory state (seed, tokens, clients, products, documents) and its rules.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FicApi;

/// <summary>An HTTP status with its JSON body.</summary>
public record Reply(int Status, JsonNode Body);

public sealed class FicStore
{
    public static readonly string[] DocumentTypes = ["invoice", "receipt", "credit_note"];
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly Regex Condition = new(@"\G\s*([A-Za-z_][\w.]*)\s*(>=|<=|=|contains)\s*'([^']*)'(?:\s+(and)\s+|\s*$)", RegexOptions.IgnoreCase);

    readonly object _lock = new();
    readonly int _tokenSeconds;
    readonly Dictionary<string, (string Secret, int UserId)> _clientApps = new();
    readonly Dictionary<int, JsonObject> _users = new();
    readonly Dictionary<int, JsonObject> _companies = new();
    readonly Dictionary<string, (int UserId, DateTime? Expires)> _accessTokens = new();
    readonly Dictionary<string, (string ClientId, int UserId)> _refreshTokens = new();
    readonly Dictionary<string, (string ClientId, string RedirectUri, int UserId, DateTime Expires)> _codes = new();
    readonly Dictionary<int, List<JsonObject>> _clients = new(), _products = new(), _documents = new();
    readonly Dictionary<(int Cid, string Type, int Year, string Numeration), int> _numbers = new();
    readonly Dictionary<int, JsonObject> _rejections = new();
    int _nextClientId = 1, _nextProductId = 1, _nextDocumentId = 1, _nextItemId = 1, _nextPaymentId = 1, _nextEiFile = 1;

    public FicStore(string dataPath, int tokenSeconds)
    {
        _tokenSeconds = tokenSeconds;
        var seed = JsonNode.Parse(File.ReadAllText(dataPath)).AsObject();
        foreach (var c in Arr(seed["oauth_clients"]))
            _clientApps[Str(c["client_id"])] = (Str(c["client_secret"]), Int(c["user_id"]) ?? 1);
        foreach (var t in Arr(seed["manual_tokens"]))
            _accessTokens[Str(t["token"])] = (Int(t["user_id"]) ?? 1, null);
        foreach (var u in Arr(seed["users"]))
            _users[Int(u["id"]).Value] = u.AsObject();
        foreach (var c in Arr(seed["companies"]))
        {
            var cid = Int(c["id"]).Value;
            _companies[cid] = c.AsObject();
            _clients[cid] = []; _products[cid] = []; _documents[cid] = [];
            foreach (var (type, years) in c["numerations"]?.AsObject() ?? new JsonObject())
                foreach (var (year, numerations) in years.AsObject())
                    foreach (var (numeration, last) in numerations.AsObject())
                        _numbers[(cid, type, int.Parse(year, Inv), numeration)] = Int(last) ?? 0;
        }
    }

    // ---------- OAuth and tokens ----------

    public bool IsKnownClient(string clientId) => clientId != null && _clientApps.ContainsKey(clientId);

    public string NewCode(string clientId, string redirectUri)
    {
        lock (_lock)
        {
            var code = Random(24);
            _codes[code] = (clientId, redirectUri, _clientApps[clientId].UserId, DateTime.UtcNow.AddMinutes(10));
            return code;
        }
    }

    public Reply Token(Func<string, string> field)
    {
        static Reply Fail(string error, string description) => new(400, new JsonObject { ["error"] = error, ["error_description"] = description });
        var clientId = field("client_id");
        lock (_lock)
        {
            if (clientId == null || !_clientApps.TryGetValue(clientId, out var app) || app.Secret != field("client_secret"))
                return Fail("invalid_client", "Client authentication failed.");
            int userId;
            switch (field("grant_type"))
            {
                case "authorization_code":
                    var code = field("code") ?? "";
                    if (!_codes.Remove(code, out var grant) || grant.ClientId != clientId || grant.Expires < DateTime.UtcNow)
                        return Fail("invalid_grant", "The authorization code is invalid, expired or already used.");
                    if (grant.RedirectUri != field("redirect_uri"))
                        return Fail("invalid_grant", "The redirect_uri does not match the one of the authorization request.");
                    userId = grant.UserId;
                    break;
                case "refresh_token":
                    if (!_refreshTokens.TryGetValue(field("refresh_token") ?? "", out var refresh) || refresh.ClientId != clientId)
                        return Fail("invalid_grant", "The refresh token is invalid.");
                    _refreshTokens.Remove(field("refresh_token"));
                    userId = refresh.UserId;
                    break;
                default:
                    return Fail("unsupported_grant_type", "grant_type must be authorization_code or refresh_token.");
            }
            var access = "a/" + Random(32);
            var refreshToken = "r/" + Random(32);
            _accessTokens[access] = (userId, DateTime.UtcNow.AddSeconds(_tokenSeconds));
            _refreshTokens[refreshToken] = (clientId, userId);
            return new(200, new JsonObject { ["token_type"] = "bearer", ["access_token"] = access, ["refresh_token"] = refreshToken, ["expires_in"] = _tokenSeconds });
        }
    }

    /// <summary>The user owning a valid access token, or null.</summary>
    public int? UserOf(string token)
    {
        lock (_lock)
            return token != null && _accessTokens.TryGetValue(token, out var t) && (t.Expires == null || t.Expires > DateTime.UtcNow) ? t.UserId : null;
    }

    public bool CanAccess(int userId, int cid)
    {
        lock (_lock)
            return _users.TryGetValue(userId, out var user) && Arr(user["companies"]).Select(Int).Any(top => top is { } id && Reaches(id, cid, 0));
    }

    bool Reaches(int from, int cid, int depth) => from == cid || depth < 10 && _companies.TryGetValue(from, out var c)
        && Arr(c["controlled_companies"]).Select(Int).Any(sub => sub is { } id && Reaches(id, cid, depth + 1));

    // ---------- Company data ----------

    public JsonObject UserCompanies(int userId)
    {
        JsonObject Describe(int cid, int depth)
        {
            var c = _companies[cid];
            var result = new JsonObject();
            foreach (var key in new[] { "id", "name", "type", "tax_code", "vat_number", "fic_plan", "fic_license_expire" })
                result[key] = c[key]?.DeepClone();
            var controlled = Arr(c["controlled_companies"]).Select(Int).Where(id => id != null && _companies.ContainsKey(id.Value) && depth < 10).ToList();
            result["controlled_companies"] = new JsonArray(controlled.Select(id => (JsonNode)Describe(id.Value, depth + 1)).ToArray());
            return result;
        }
        lock (_lock)
        {
            var ids = Arr(_users[userId]["companies"]).Select(Int).Where(id => id != null && _companies.ContainsKey(id.Value));
            return new JsonObject { ["companies"] = new JsonArray(ids.Select(id => (JsonNode)Describe(id.Value, 0)).ToArray()) };
        }
    }

    public JsonObject CompanyInfo(int cid)
    {
        lock (_lock)
        {
            var c = _companies[cid];
            var info = c["info"]?.DeepClone().AsObject() ?? new JsonObject();
            foreach (var key in new[] { "tax_code", "vat_number", "fic_license_expire", "name", "id" })
                info.Insert(0, key, c[key]?.DeepClone());
            return info;
        }
    }

    public JsonArray CompanyList(int cid, string key)
    {
        lock (_lock)
            return (JsonArray)(_companies[cid][key]?.DeepClone() ?? new JsonArray());
    }

    public Reply PreCreate(int cid, string type)
    {
        if (!DocumentTypes.Contains(type))
            return Error(422, "The given data was invalid.", new() { ["type"] = "The selected type is invalid." });
        lock (_lock)
        {
            var numerations = new JsonObject();
            foreach (var year in _numbers.Keys.Where(k => k.Cid == cid && k.Type == type).Select(k => k.Year).Distinct().Order())
                numerations[year.ToString(Inv)] = new JsonObject(_numbers.Where(n => n.Key.Cid == cid && n.Key.Type == type && n.Key.Year == year)
                    .OrderBy(n => n.Key.Numeration, StringComparer.Ordinal).Select(n => KeyValuePair.Create(n.Key.Numeration, (JsonNode)n.Value)));
            var templates = CompanyList(cid, "templates");
            templates.RemoveAll(t => Str(t?["type"]) != type);
            return new(200, Data(new JsonObject
            {
                ["numerations"] = numerations,
                ["templates_list"] = templates,
                ["payment_methods_list"] = CompanyList(cid, "payment_methods"),
                ["payment_accounts_list"] = CompanyList(cid, "payment_accounts"),
                ["vat_types_list"] = CompanyList(cid, "vat_types"),
                ["languages_list"] = new JsonArray(new JsonObject { ["code"] = "it", ["name"] = "Italiano" }, new JsonObject { ["code"] = "en", ["name"] = "English" })
            }));
        }
    }

    // ---------- Clients and products ----------

    public Reply ListEntities(int cid, bool products, Func<string, string> query, string pageUrl)
    {
        lock (_lock)
            return Page(Filter(products ? _products[cid] : _clients[cid], query("q"), query("sort")), query, pageUrl);
    }

    public Reply CreateEntity(int cid, bool product, JsonNode body)
    {
        if (body?["data"] is not JsonObject data)
            return Error(422, "The given data was invalid.", new() { ["data"] = "The data field is required." });
        if (!product && string.IsNullOrWhiteSpace(Str(data["name"])))
            return Error(422, "The given data was invalid.", new() { ["data.name"] = "The name field is required." });
        var entity = Clean(data.DeepClone()).AsObject();
        lock (_lock)
        {
            entity.Remove("id");
            entity.Insert(0, "id", product ? _nextProductId++ : _nextClientId++);
            if (!product)
                entity["created_at"] = Now(); entity["updated_at"] = Now();
            (product ? _products : _clients)[cid].Add(entity);
            return new(200, Data(entity.DeepClone()));
        }
    }

    // ---------- Issued documents ----------

    /// <summary>Computes the totals of a document body; fills the items (ids, full VAT types) when enrich is set.</summary>
    public (JsonObject Totals, Dictionary<string, string> Errors) Compute(int cid, JsonObject doc, bool enrich)
    {
        var errors = new Dictionary<string, string>();
        var vatTypes = Arr(_companies[cid]["vat_types"]).ToDictionary(v => Int(v["id"]) ?? -1);
        var useGross = doc["use_gross_prices"]?.GetValueKind() == System.Text.Json.JsonValueKind.True;
        var groups = new SortedDictionary<decimal, decimal>(Comparer<decimal>.Create((a, b) => b.CompareTo(a)));
        var items = Arr(doc["items_list"]).ToList();
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i] as JsonObject;
            var vatId = Int(item?["vat"]?["id"]);
            if (vatId == null || !vatTypes.TryGetValue(vatId.Value, out var vat))
            {
                errors[$"items_list.{i}.vat.id"] = vatId == null ? "The VAT type is required." : $"The VAT type {vatId} does not exist.";
                continue;
            }
            var rate = Num(vat["value"]) ?? 0;
            var qty = Num(item["qty"]) ?? 1;
            var discount = Num(item["discount"]) ?? 0;
            var price = useGross ? Num(item["gross_price"]) ?? (Num(item["net_price"]) ?? 0) * (100 + rate) / 100
                : Num(item["net_price"]) ?? (Num(item["gross_price"]) ?? 0) * 100 / (100 + rate);
            groups[rate] = groups.GetValueOrDefault(rate) + Round2(price * qty * (100 - discount) / 100);
            if (enrich)
            {
                item["id"] = _nextItemId++;
                item["vat"] = vat.DeepClone();
            }
        }
        var vatList = new JsonObject();
        decimal net = 0, tax = 0;
        foreach (var (rate, amount) in groups)
        {
            var groupNet = useGross ? Round2(amount * 100 / (100 + rate)) : amount;
            var groupVat = useGross ? amount - groupNet : Round2(amount * rate / 100);
            net += groupNet; tax += groupVat;
            vatList[rate.ToString("0.##", Inv)] = new JsonObject { ["amount_net"] = groupNet, ["amount_vat"] = groupVat };
        }
        var stamp = Round2(Num(doc["stamp_duty"]) ?? 0);
        var totals = new JsonObject
        {
            ["amount_net"] = net, ["amount_vat"] = tax, ["amount_gross"] = net + tax + stamp, ["amount_due"] = net + tax + stamp,
            ["stamp_duty"] = stamp, ["payments_sum"] = Round2(Arr(doc["payments_list"]).Sum(p => Num(p?["amount"]) ?? 0)), ["vat_list"] = vatList
        };
        return (totals, errors);
    }

    public Reply Totals(int cid, JsonNode body)
    {
        if (body?["data"] is not JsonObject data)
            return Error(422, "The given data was invalid.", new() { ["data"] = "The data field is required." });
        lock (_lock)
        {
            var (totals, errors) = Compute(cid, data, false);
            return errors.Count > 0 ? Error(422, "The given data was invalid.", errors) : new(200, Data(totals));
        }
    }

    public Reply CreateDocument(int cid, JsonNode body, string baseUrl)
    {
        if (body?["data"] is not JsonObject data)
            return Error(422, "The given data was invalid.", new() { ["data"] = "The data field is required." });
        var doc = Clean(data.DeepClone()).AsObject();
        var fixPayments = body["options"]?["fix_payments"]?.GetValueKind() == System.Text.Json.JsonValueKind.True;
        var errors = new Dictionary<string, string>();
        var type = Str(doc["type"]);
        if (!DocumentTypes.Contains(type))
            errors["type"] = "The type must be one of: invoice, receipt, credit_note.";
        if (doc["entity"] is not JsonObject entity || string.IsNullOrWhiteSpace(Str(entity["name"])) && Int(entity["id"]) == null)
            errors["entity"] = "The entity (with a name or an id) is required.";
        if (Arr(doc["items_list"]).Count() == 0)
            errors["items_list"] = "At least one item is required.";
        var date = Str(doc["date"]) ?? ItalyNow().ToString("yyyy-MM-dd", Inv);
        if (!DateTime.TryParseExact(date, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var day))
            errors["date"] = "The date must be in the format yyyy-MM-dd.";
        lock (_lock)
        {
            if (Int(doc["payment_method"]?["id"]) is { } methodId && !Arr(_companies[cid]["payment_methods"]).Any(m => Int(m["id"]) == methodId))
                errors["payment_method.id"] = $"The payment method {methodId} does not exist.";
            var (totals, vatErrors) = Compute(cid, doc, errors.Count == 0);
            foreach (var (field, message) in vatErrors)
                errors[field] = message;
            var due = (decimal)totals["amount_due"];
            var payments = Arr(doc["payments_list"]).OfType<JsonObject>().ToList();
            if (errors.Count == 0 && payments.Count > 0)
            {
                if (fixPayments)
                    payments[^1]["amount"] = due - payments.Take(payments.Count - 1).Sum(p => Round2(Num(p["amount"]) ?? 0));
                else if (Round2(payments.Sum(p => Num(p["amount"]) ?? 0)) != due)
                    errors["payments_list"] = $"The sum of the payments must be equal to the amount due ({due.ToString(Inv)}).";
            }
            if (errors.Count > 0)
                return Error(422, "The given data was invalid.", errors);
            foreach (var payment in payments)
            {
                payment["id"] = _nextPaymentId++;
                payment["status"] ??= "not_paid";
            }
            var numeration = Str(doc["numeration"]) ?? "";
            var key = (cid, type, day.Year, numeration);
            var number = Int(doc["number"]) is > 0 and var given ? given : _numbers.GetValueOrDefault(key) + 1;
            _numbers[key] = Math.Max(number, _numbers.GetValueOrDefault(key));
            doc.Remove("id");
            doc.Insert(0, "id", _nextDocumentId++);
            doc["number"] = number;
            doc["numeration"] = numeration;
            doc["date"] = date;
            doc["year"] = day.Year;
            doc["e_invoice"] = doc["e_invoice"]?.GetValueKind() == System.Text.Json.JsonValueKind.True;
            doc["stamp_duty"] = totals["stamp_duty"].DeepClone();
            foreach (var field in new[] { "amount_net", "amount_vat", "amount_gross", "amount_due" })
                doc[field] = totals[field].DeepClone();
            doc.Remove("ei_status");
            doc.Remove("url");
            doc["locked"] = false;
            doc["created_at"] = Now(); doc["updated_at"] = Now();
            _documents[cid].Add(doc);
            return new(200, Data(Present(cid, doc, baseUrl)));
        }
    }

    public Reply GetDocument(int cid, int id, string baseUrl)
    {
        lock (_lock)
            return Find(cid, id) is { } doc ? new(200, Data(Present(cid, doc, baseUrl))) : NotFound();
    }

    public Reply ListDocuments(int cid, Func<string, string> query, string pageUrl, string baseUrl)
    {
        var type = query("type");
        if (!DocumentTypes.Contains(type))
            return Error(422, "The given data was invalid.", new() { ["type"] = "The selected type is invalid." });
        lock (_lock)
        {
            var reply = Page(Filter(_documents[cid].Where(d => Str(d["type"]) == type), query("q"), query("sort")), query, pageUrl);
            if (reply.Status == 200)
                foreach (var doc in reply.Body["data"].AsArray().OfType<JsonObject>())
                    doc["url"] = PdfUrl(baseUrl, cid, Int(doc["id"]).Value);
            return reply;
        }
    }

    /// <summary>The company name and the document, for the PDF (any company).</summary>
    public (string CompanyName, JsonObject Document)? ForPdf(int cid, int id)
    {
        lock (_lock)
            return _companies.TryGetValue(cid, out var c) && Find(cid, id) is { } doc ? (Str(c["name"]), doc.DeepClone().AsObject()) : null;
    }

    // ---------- Electronic invoice ----------

    Reply Verify(int cid, JsonObject doc)
    {
        // This stub checks only the client's identifiers, address, country and SDI code or PEC,
        // the nature of zero-rate lines and the e-invoice payment method; Fatture in Cloud
        // validates the whole e-invoice XML it generates.
        if (doc["e_invoice"]?.GetValueKind() != System.Text.Json.JsonValueKind.True)
            return Error(422, "The document is not an electronic invoice.", new() { ["e_invoice"] = "The document is not flagged as an electronic invoice." });
        if (_companies[cid]["info"]?["plan_info"]?["functions"]?["e_invoice"]?.GetValueKind() != System.Text.Json.JsonValueKind.True)
            return Error(422, "The electronic invoice function is not available in the company's plan.", new() { ["e_invoice"] = "Not available in the current plan." });
        var errors = new Dictionary<string, string>();
        var entity = doc["entity"];
        bool Missing(string field) => string.IsNullOrWhiteSpace(Str(entity?[field]));
        if (Missing("vat_number") && Missing("tax_code"))
            errors["entity.vat_number"] = "The VAT number or the tax code of the client is required.";
        foreach (var field in new[] { "address_street", "address_postal_code", "address_city" })
            if (Missing(field))
                errors["entity." + field] = $"The client's {field} is required.";
        if (Missing("country") && Missing("country_iso"))
            errors["entity.country"] = "The client's country is required.";
        if (Missing("ei_code") && Missing("certified_email"))
            errors["entity.ei_code"] = "The SDI code or the PEC of the client is required.";
        var vatTypes = Arr(_companies[cid]["vat_types"]).ToDictionary(v => Int(v["id"]) ?? -1);
        var items = Arr(doc["items_list"]).ToList();
        for (var i = 0; i < items.Count; i++)
            if (vatTypes.GetValueOrDefault(Int(items[i]?["vat"]?["id"]) ?? -1) is { } vat && (Num(vat["value"]) ?? 0) == 0
                && string.IsNullOrWhiteSpace(Str(vat["ei_type"])) && string.IsNullOrWhiteSpace(Str(items[i]["vat"]["ei_type"])))
                errors[$"items_list.{i}.vat.ei_type"] = "A line without VAT needs the nature (N1-N7) of its VAT type.";
        if (string.IsNullOrWhiteSpace(Str(doc["ei_data"]?["payment_method"])))
            errors["ei_data.payment_method"] = "The electronic invoice payment method (MPxx) is required.";
        return errors.Count > 0 ? Error(422, "The electronic invoice XML is not valid.", errors) : new(200, Data(new JsonObject { ["success"] = true }));
    }

    public Reply VerifyEInvoice(int cid, int id)
    {
        lock (_lock)
            return Find(cid, id) is { } doc ? Verify(cid, doc) : NotFound();
    }

    public Reply SendEInvoice(int cid, int id, JsonNode body)
    {
        lock (_lock)
        {
            if (Find(cid, id) is not { } doc)
                return NotFound();
            var verified = Verify(cid, doc);
            if (verified.Status != 200)
                return verified;
            if (Str(doc["ei_status"]) is { } status && status != "rejected" && status != "not_sent")
                return Error(422, $"The electronic invoice was already sent (status {status}).");
            if (body?["options"]?["dry_run"]?.GetValueKind() == System.Text.Json.JsonValueKind.True)
                return new(200, Data(new JsonObject()));
            var vat = new string((Str(_companies[cid]["vat_number"]) ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            var name = (vat.StartsWith("IT") ? vat : "IT" + vat) + "_" + ToBase36(_nextEiFile++).PadLeft(5, '0') + ".xml";
            // Here the document turns sent and locked at once, and nothing reaches SdI; Fatture in
            // Cloud transmits the XML to SdI, whose outcome later moves the status on.
            doc["ei_status"] = "sent";
            doc["locked"] = true;
            doc["updated_at"] = Now();
            _rejections.Remove(id);
            return new(200, Data(new JsonObject { ["name"] = name, ["date"] = Now() }));
        }
    }

    public Reply RejectionReason(int cid, int id)
    {
        lock (_lock)
        {
            if (Find(cid, id) is not { } doc)
                return NotFound();
            return Str(doc["ei_status"]) == "rejected" && _rejections.TryGetValue(id, out var rejection)
                ? new(200, Data(rejection.DeepClone()))
                : Error(404, "No rejection reason: the electronic invoice was not rejected.");
        }
    }

    // ---------- Stand-in only: simulate what happens outside (SdI outcome, payment received) ----------

    public Reply StubSetEiStatus(int cid, int id, string status, string reason, string solution, string code, string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(status))
            return Error(422, "The status is required.", new() { ["status"] = "The status is required." });
        lock (_lock)
        {
            if (Find(cid, id) is not { } doc)
                return NotFound();
            doc["ei_status"] = status;
            doc["updated_at"] = Now();
            if (status == "rejected")
                _rejections[id] = new JsonObject
                {
                    ["reason"] = reason ?? "00404: Fattura duplicata (stand-in rejection)",
                    ["solution"] = solution ?? "Correggere i dati e reinviare il documento.",
                    ["code"] = code ?? "00404",
                    ["date"] = Now()
                };
            return new(200, Data(Present(cid, doc, baseUrl)));
        }
    }

    public Reply StubMarkPaid(int cid, int id, string paidDate, string baseUrl)
    {
        lock (_lock)
        {
            if (Find(cid, id) is not { } doc)
                return NotFound();
            var account = Arr(_companies[cid]["payment_accounts"]).FirstOrDefault();
            foreach (var payment in Arr(doc["payments_list"]).OfType<JsonObject>().Where(p => Str(p["status"]) != "paid"))
            {
                payment["status"] = "paid";
                payment["paid_date"] = paidDate ?? ItalyNow().ToString("yyyy-MM-dd", Inv);
                if (payment["payment_account"] == null && account != null)
                    payment["payment_account"] = account.DeepClone();
            }
            doc["updated_at"] = Now();
            return new(200, Data(Present(cid, doc, baseUrl)));
        }
    }

    // ---------- Helpers ----------

    JsonObject Find(int cid, int id) => _documents.TryGetValue(cid, out var docs) ? docs.FirstOrDefault(d => Int(d["id"]) == id) : null;

    static JsonObject Present(int cid, JsonObject doc, string baseUrl)
    {
        var copy = doc.DeepClone().AsObject();
        copy["url"] = PdfUrl(baseUrl, cid, Int(doc["id"]).Value);
        return copy;
    }

    public static string PdfUrl(string baseUrl, int cid, int id) => $"{baseUrl}/pdf/{cid}/{id}";

    /// <summary>Applies q (`field op 'value'` joined by ` and `) and sort (`field` or `-field`, comma separated); null when q cannot be parsed.</summary>
    static List<JsonObject> Filter(IEnumerable<JsonObject> source, string q, string sort)
    {
        var conditions = new List<(string Field, string Op, string Value)>();
        for (var pos = 0; !string.IsNullOrWhiteSpace(q);)
        {
            var m = Condition.Match(q, pos);
            if (!m.Success)
                return null;
            conditions.Add((m.Groups[1].Value, m.Groups[2].Value.ToLowerInvariant(), m.Groups[3].Value));
            pos = m.Index + m.Length;
            if (!m.Groups[4].Success)
                break;
        }
        var list = source.Where(item => conditions.All(c => Str(Path(item, c.Field)) is { } value && c.Op switch
        {
            "=" => Compare(value, c.Value) == 0,
            ">=" => Compare(value, c.Value) >= 0,
            "<=" => Compare(value, c.Value) <= 0,
            _ => value.Contains(c.Value, StringComparison.OrdinalIgnoreCase)
        })).ToList();
        foreach (var key in (sort ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Reverse())
        {
            var field = key.TrimStart('-');
            var ordered = key.StartsWith('-')
                ? list.OrderByDescending(item => Str(Path(item, field)), Comparer<string>.Create(Compare))
                : list.OrderBy(item => Str(Path(item, field)), Comparer<string>.Create(Compare));
            list = ordered.ToList();
        }
        return list;
    }

    static Reply Page(List<JsonObject> items, Func<string, string> query, string pageUrl)
    {
        if (items == null)
            return Error(400, "The q parameter is not a valid filter.");
        var perPage = int.TryParse(query("per_page"), out var pp) && pp > 0 ? Math.Min(pp, 100) : 50;
        var page = int.TryParse(query("page"), out var p) && p > 0 ? p : 1;
        var lastPage = Math.Max(1, (items.Count + perPage - 1) / perPage);
        return new(200, new JsonObject
        {
            ["data"] = new JsonArray(items.Skip((page - 1) * perPage).Take(perPage).Select(i => (JsonNode)i.DeepClone()).ToArray()),
            ["current_page"] = page, ["last_page"] = lastPage, ["per_page"] = perPage, ["total"] = items.Count,
            ["next_page_url"] = page < lastPage ? pageUrl.Replace("{page}", (page + 1).ToString(Inv)) : null
        });
    }

    static JsonNode Path(JsonNode node, string path)
    {
        foreach (var part in path.Split('.'))
            node = node is JsonObject o ? o[part] : null;
        return node;
    }

    static int Compare(string a, string b)
    {
        if (a == null || b == null)
            return a == null ? (b == null ? 0 : -1) : 1;
        return decimal.TryParse(a, NumberStyles.Number, Inv, out var x) && decimal.TryParse(b, NumberStyles.Number, Inv, out var y)
            ? x.CompareTo(y) : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public static Reply Error(int status, string message, Dictionary<string, string> fields = null)
    {
        var error = new JsonObject { ["message"] = message, ["error_code"] = status };
        if (fields != null)
            error["fields_errors"] = new JsonObject(fields.Select(f => KeyValuePair.Create(f.Key, (JsonNode)new JsonArray(f.Value))));
        return new(status, new JsonObject { ["error"] = error });
    }

    public static Reply NotFound() => Error(404, "Not found.");

    public static JsonObject Data(JsonNode data) => new() { ["data"] = data };

    /// <summary>Removes null members, recursively (responses omit nulls).</summary>
    public static JsonNode Clean(JsonNode node)
    {
        if (node is JsonObject o)
            foreach (var (key, value) in o.ToList())
            {
                if (value == null) o.Remove(key);
                else Clean(value);
            }
        else if (node is JsonArray a)
            foreach (var item in a)
                Clean(item);
        return node;
    }

    public static IEnumerable<JsonNode> Arr(JsonNode node) => node as JsonArray ?? (IEnumerable<JsonNode>)[];

    public static string Str(JsonNode node) => node is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : node?.ToJsonString();

    public static decimal? Num(JsonNode node) => node is JsonValue v
        ? v.TryGetValue<decimal>(out var d) ? d : decimal.TryParse(Str(v), NumberStyles.Number, Inv, out d) ? d : null
        : null;

    public static int? Int(JsonNode node) => Num(node) is { } d ? (int)d : null;

    public static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    public static DateTime ItalyNow()
    {
        try { return TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Europe/Rome"); }
        catch (TimeZoneNotFoundException) { return DateTime.UtcNow; }
    }

    static string Now() => ItalyNow().ToString("yyyy-MM-dd HH:mm:ss", Inv);

    static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    static string ToBase36(int value)
    {
        var text = "";
        do { text = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[value % 36] + text; value /= 36; } while (value > 0);
        return text;
    }
}
