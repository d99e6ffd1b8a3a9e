/*
 * Carries the outcome of one HTTP call: the raw request and response text, the deserialized
 * result, error classification flags, rate-limit counters and elapsed time. FormatDetails turns
 * these stored fields into a readable text block, pretty-printing JSON bodies through FormatJson.
 */
using System;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

public class FicResponse<TResult>
{
    public bool IsSuccess { get; set; }
    public int StatusCode { get; set; }
    public string Method { get; set; }
    public string Url { get; set; }
    public string RequestBody { get; set; }
    public string Body { get; set; }
    public TResult Data { get; set; }
    public string Error { get; set; }
    public string ErrorCode { get; set; }
    public string ValidationFields { get; set; }
    public bool IsValidationError { get; set; }
    public bool IsAuthorizationError { get; set; }
    public bool IsNotFound { get; set; }
    public bool IsConflict { get; set; }
    public bool IsPlanLimit { get; set; }
    public bool IsTimeout { get; set; }
    public bool IsUncertain { get; set; }
    public bool IsRateLimited { get; set; }
    public DateTime? RetryAtUtc { get; set; }
    public int? HourlyRemaining { get; set; }
    public int? MonthlyRemaining { get; set; }
    /// <summary>
    /// Computed from the two flags rather than stored, so it is true whenever the call failed on
    /// authorization or was rate limited.
    /// </summary>
    public bool IsConnectionProblem => IsAuthorizationError || IsRateLimited;
    public int DurationMs { get; set; }

    public string FormatDetails()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{Method} {Url}");
        if (!string.IsNullOrEmpty(RequestBody))
        {
            sb.AppendLine("Request:");
            sb.AppendLine(FormatJson(RequestBody));
        }

        sb.AppendLine();
        // Limit sections appear only when set; for example HourlyRemaining 12 with
        // MonthlyRemaining null gives "Status: 200 | Time: 85 ms | Limit hourly left: 12".
        sb.AppendLine($"Status: {StatusCode} | Time: {DurationMs} ms" + (HourlyRemaining.HasValue ? $" | Limit hourly left: {HourlyRemaining}" : string.Empty) + (MonthlyRemaining.HasValue ? $" | Limit monthly left: {MonthlyRemaining}" : string.Empty));
        if (!string.IsNullOrEmpty(Body))
            sb.AppendLine(FormatJson(Body));

        if (!string.IsNullOrEmpty(Error))
        {
            sb.AppendLine();
            sb.AppendLine($"Error: {Error}");
        }

        // TrimEnd drops the newline left by the final AppendLine.
        return sb.ToString().TrimEnd();
    }

    private static string FormatJson(string json)
    {
        try
        {
            return Newtonsoft.Json.Linq.JToken.Parse(json)
                .ToString(Newtonsoft.Json.Formatting.Indented);
        }
        catch
        {
            // Any parse failure returns the input unchanged, so non-JSON bodies still print.
            return json;
        }
    }
}
