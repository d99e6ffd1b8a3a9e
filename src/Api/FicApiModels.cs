/*
 * Data-transfer classes that Newtonsoft.Json maps to and from the JSON of the Fatture in Cloud
 * REST API, with each JsonProperty attribute binding a C# property to its snake_case JSON key. Two
 * generic envelopes carry the payloads: FicDataResponse wraps a single object and FicListResponse
 * wraps a list plus paging fields, with the caller choosing T. Numbers and flags are nullable, so
 * a key missing from the JSON stays null instead of becoming 0 or false. Parts whose shape is not
 * modelled are held as JToken and read by whoever consumes them.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.FattureInCloud.Api;

/// <summary>
/// Envelope for endpoints that return one object under "data"; T decides what that object is
/// deserialized into.
/// </summary>
public class FicDataResponse<T>
{
    [JsonProperty("data")]
    public T Data { get; set; }
}

/// <summary>
/// Envelope for list endpoints; the paging fields stay null when a response carries no paging
/// information, so callers must not treat null as page 0.
/// </summary>
public class FicListResponse<T>
{
    [JsonProperty("data")]
    public List<T> Data { get; set; }

    [JsonProperty("current_page")]
    public int? CurrentPage { get; set; }

    [JsonProperty("last_page")]
    public int? LastPage { get; set; }

    [JsonProperty("per_page")]
    public int? PerPage { get; set; }

    [JsonProperty("total")]
    public int? Total { get; set; }

    /// <summary>
    /// Null when the key is absent; a caller walking pages can use it, or CurrentPage and LastPage,
    /// to decide whether more pages exist.
    /// </summary>
    [JsonProperty("next_page_url")]
    public string NextPageUrl { get; set; }
}

/// <summary>
/// Error and Extra are JToken so any JSON shape (string, object or array) deserializes without a
/// fixed type being assumed.
/// </summary>
public class FicApiError
{
    [JsonProperty("error")]
    public JToken Error { get; set; }

    [JsonProperty("error_description")]
    public string ErrorDescription { get; set; }

    [JsonProperty("extra")]
    public JToken Extra { get; set; }
}

/// <summary>
/// ExpiresIn is a nullable count of seconds, as in an OAuth 2.0 token response; null means the
/// response gave no lifetime.
/// </summary>
public class FicTokenResponse
{
    [JsonProperty("token_type")]
    public string TokenType { get; set; }

    [JsonProperty("access_token")]
    public string AccessToken { get; set; }

    [JsonProperty("refresh_token")]
    public string RefreshToken { get; set; }

    [JsonProperty("expires_in")]
    public int? ExpiresIn { get; set; }
}

/// <summary>
/// One class covers both OAuth 2.0 token exchanges: Code goes with the authorization_code grant and
/// RefreshToken with the refresh_token grant, so which fields are filled depends on GrantType.
/// </summary>
public class FicTokenRequest
{
    [JsonProperty("grant_type")]
    public string GrantType { get; set; }

    [JsonProperty("client_id")]
    public string ClientId { get; set; }

    [JsonProperty("client_secret")]
    public string ClientSecret { get; set; }

    [JsonProperty("redirect_uri")]
    public string RedirectUri { get; set; }

    [JsonProperty("code")]
    public string Code { get; set; }

    [JsonProperty("refresh_token")]
    public string RefreshToken { get; set; }
}

public class FicUserCompanies
{
    [JsonProperty("companies")]
    public List<FicCompany> Companies { get; set; }
}

/// <summary>
/// ControlledCompanies uses the same type, so one company can nest others and form a tree of any
/// depth.
/// </summary>
public class FicCompany
{
    [JsonProperty("id")]
    public int? Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("tax_code")]
    public string TaxCode { get; set; }

    [JsonProperty("vat_number")]
    public string VatNumber { get; set; }

    [JsonProperty("fic_plan")]
    public string FicPlan { get; set; }

    /// <summary>
    /// The expiry is kept as the raw string; no date parsing happens during deserialization.
    /// </summary>
    [JsonProperty("fic_license_expire")]
    public string FicLicenseExpire { get; set; }

    [JsonProperty("controlled_companies")]
    public List<FicCompany> ControlledCompanies { get; set; }
}

public class FicCompanyInfo
{
    [JsonProperty("id")]
    public int? Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("email")]
    public string Email { get; set; }

    [JsonProperty("vat_number")]
    public string VatNumber { get; set; }

    [JsonProperty("fic_plan_name")]
    public string FicPlanName { get; set; }

    [JsonProperty("fic_license_expire")]
    public string FicLicenseExpire { get; set; }

    [JsonProperty("plan_info")]
    public FicPlanInfo PlanInfo { get; set; }
}

/// <summary>
/// Limits stays a JToken, so its contents are read by key at runtime, not through typed properties.
/// </summary>
public class FicPlanInfo
{
    [JsonProperty("functions")]
    public FicPlanFunctions Functions { get; set; }

    [JsonProperty("limits")]
    public JToken Limits { get; set; }
}

/// <summary>
/// Only the e_invoice flag is mapped; other keys inside "functions" are dropped, since Newtonsoft
/// ignores unmatched JSON members by default.
/// </summary>
public class FicPlanFunctions
{
    [JsonProperty("e_invoice")]
    public bool? EInvoice { get; set; }
}

public class FicVatType
{
    [JsonProperty("id")]
    public int? Id { get; set; }

    /// <summary>
    /// decimal keeps a rate such as 22 or 10.5 exact, where a floating-point type could round it.
    /// </summary>
    [JsonProperty("value")]
    public decimal? Value { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    [JsonProperty("notes")]
    public string Notes { get; set; }

    [JsonProperty("e_invoice")]
    public bool? EInvoice { get; set; }

    [JsonProperty("ei_type")]
    public string EiType { get; set; }

    [JsonProperty("ei_description")]
    public string EiDescription { get; set; }

    [JsonProperty("editable")]
    public bool? Editable { get; set; }

    [JsonProperty("is_disabled")]
    public bool? IsDisabled { get; set; }

    [JsonProperty("default")]
    public bool? Default { get; set; }
}

public class FicPaymentMethod
{
    [JsonProperty("id")]
    public int? Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("is_default")]
    public bool? IsDefault { get; set; }

    [JsonProperty("default_payment_account")]
    public FicPaymentAccount DefaultPaymentAccount { get; set; }

    [JsonProperty("ei_payment_method")]
    public string EiPaymentMethod { get; set; }
}

public class FicPaymentAccount
{
    [JsonProperty("id")]
    public int? Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("iban")]
    public string Iban { get; set; }

    [JsonProperty("virtual")]
    public bool? Virtual { get; set; }
}

public class FicTemplate
{
    [JsonProperty("id")]
    public int? Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("type")]
    public string Type { get; set; }
}

public class FicLanguage
{
    [JsonProperty("code")]
    public string Code { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }
}

/// <summary>
/// Unlike the other models, Id is a string here, and ExchangeRate is text too, so any numeric use
/// needs an explicit parse.
/// </summary>
public class FicCurrency
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("exchange_rate")]
    public string ExchangeRate { get; set; }

    [JsonProperty("symbol")]
    public string Symbol { get; set; }
}

/// <summary>
/// Groups the lookup lists used to build a new document; Numerations and DefaultValues stay JToken
/// because their structure is not modelled here.
/// </summary>
public class FicPreCreateInfo
{
    [JsonProperty("numerations")]
    public JToken Numerations { get; set; }

    [JsonProperty("templates_list")]
    public List<FicTemplate> TemplatesList { get; set; }

    [JsonProperty("payment_methods_list")]
    public List<FicPaymentMethod> PaymentMethodsList { get; set; }

    [JsonProperty("payment_accounts_list")]
    public List<FicPaymentAccount> PaymentAccountsList { get; set; }

    [JsonProperty("vat_types_list")]
    public List<FicVatType> VatTypesList { get; set; }

    [JsonProperty("languages_list")]
    public List<FicLanguage> LanguagesList { get; set; }

    [JsonProperty("default_values")]
    public JToken DefaultValues { get; set; }
}
