using System.Text.Json;

namespace Nortalix.Pricing;

/// <summary>The Digital guide's bridge: the licence methods, and while licensed the price tables
/// and the offset pages.</summary>
internal sealed class DigitalHost : Host
{
    private readonly DigitalData data;
    private readonly StaticPages offsetPages;

    public DigitalHost(DigitalData data, LicenseManager license, StaticPages offsetPages)
        : base(license, data.GuideYear)
    {
        this.data = data;
        this.offsetPages = offsetPages;
    }

    protected override object? Answer(string? method, JsonElement parameters) => method switch
    {
        "tables" or "page" when !IsLicensed => throw new InvalidOperationException("This guide is not licensed."),
        "tables" => data.Tables,
        "page" => offsetPages.Get(parameters.GetProperty("name").GetString() ?? ""),
        _ => base.Answer(method, parameters),
    };
}
