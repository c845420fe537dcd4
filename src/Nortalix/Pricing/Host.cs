using System.Text.Json;

namespace Nortalix.Pricing;

/// <summary>The bridge of a guide that has no price tables: the licence methods alone. Guides
/// with more to answer add their methods to these.</summary>
internal class Host : IGuideHost
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly LicenseManager license;

    /// <summary>No tables name a year, so the licence is for the current one.</summary>
    public Host(string licenseFolder, string publicKey)
        : this(new LicenseManager(licenseFolder, "pricing", DateTime.Now.Year, publicKey), DateTime.Now.Year)
    {
    }

    protected Host(LicenseManager license, int guideYear)
    {
        this.license = license;
        GuideYear = guideYear;
    }

    public int GuideYear { get; }

    protected bool IsLicensed => license.IsLicensed;

    public string Handle(string requestJson)
    {
        // Raw JSON, so the id goes back exactly as sent, and as null when there is none.
        string id = "null";
        try
        {
            using JsonDocument json = JsonDocument.Parse(requestJson);
            if (json.RootElement.TryGetProperty("id", out JsonElement idElement))
            {
                id = idElement.GetRawText();
            }
            string? method = json.RootElement.TryGetProperty("method", out JsonElement methodElement) ? methodElement.GetString() : null;
            json.RootElement.TryGetProperty("params", out JsonElement parameters);
            object? result = Answer(method, parameters);
            return "{\"id\":" + id + ",\"ok\":true,\"result\":" + JsonSerializer.Serialize(result, Json) + "}";
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException
                                      or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return "{\"id\":" + id + ",\"ok\":false,\"error\":" + JsonSerializer.Serialize(ex.Message) + "}";
        }
    }

    /// <summary>The result of one method. A refusal throws, with the reason as its message.</summary>
    protected virtual object? Answer(string? method, JsonElement parameters) => method switch
    {
        "license" => License(),
        "activate" => Activate(parameters.GetProperty("key").GetString() ?? ""),
        null => throw new InvalidOperationException("The request names no method."),
        _ => throw new InvalidOperationException($"Unknown method: {method}."),
    };

    private object License() => new { licensed = license.IsLicensed, licensee = license.Licensee };

    private object Activate(string key)
    {
        license.Install(key);
        return License();
    }
}
