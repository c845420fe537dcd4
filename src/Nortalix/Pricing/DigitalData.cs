using System.Text.Json;

namespace Nortalix.Pricing;

/// <summary>The Digital guide's price tables, shown one to a tab.</summary>
internal sealed class DigitalData
{
    public int GuideYear { get; set; }

    public List<PriceTable> Tables { get; set; } = new();

    /// <summary>Reads <c>{"guideYear":2026,"tables":[{"name":"…","columns":["…"],"rows":[["…"]],"additional":["…"]}]}</c>.</summary>
    public static DigitalData Load(Stream stream) =>
        JsonSerializer.Deserialize<DigitalData>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web))
        ?? throw new InvalidDataException("The price tables are empty.");
}

/// <summary>One tab: a name, column headings, rows, and a last row for each additional quantity.</summary>
internal sealed class PriceTable
{
    public string Name { get; set; } = "";

    public List<string> Columns { get; set; } = new();

    public List<List<string>> Rows { get; set; } = new();

    public List<string> Additional { get; set; } = new();
}
