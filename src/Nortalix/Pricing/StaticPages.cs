/*
 * Serves offset pages as HTML looked up by name from one JSON object read at load; an unknown name
 * throws InvalidOperationException, which Host.Handle turns into an error reply.
 */
using System.Text.Json;

namespace Nortalix.Pricing;

/// <summary>The offset pages: HTML by name.</summary>
internal sealed class StaticPages
{
    private readonly Dictionary<string, string> pages;

    private StaticPages(Dictionary<string, string> pages) => this.pages = pages;

    /// <summary>Reads <c>{"name":"&lt;html&gt;…","other name":"…"}</c>.</summary>
    public static StaticPages Load(Stream stream) =>
        new(JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? throw new InvalidDataException("The offset pages are empty."));

    /// <summary>
    /// Names match exactly and case-sensitively, as the dictionary keeps its default comparer.
    /// </summary>
    public string Get(string name) =>
        pages.TryGetValue(name, out string? html) ? html : throw new InvalidOperationException($"Unknown page: {name}.");
}
