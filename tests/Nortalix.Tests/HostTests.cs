/*
 * Drives Host and DigitalHost only through Handle, with JSON requests as the page would send them,
 * and compares the raw reply strings. Each test gets a fresh random temp folder as its licence
 * folder, deleted by Dispose, so no saved licence.txt carries over between tests.
 */
using System.Text;
using Nortalix.Pricing;

namespace Nortalix.Tests;

/// <summary>The licence bridge behind the licence, as the page asks it.</summary>
public sealed class HostTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private static readonly string PublicKey = new StreamReader(typeof(Host).Assembly.GetManifestResourceStream("public-key.pem")!).ReadToEnd();

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void WithoutALicenceTheGuideIsNotLicensed()
    {
        // With no licence file in the folder, the LicenseManager constructor leaves Licensee null,
        // so both fields come back false and null.
        Assert.Equal("{\"id\":1,\"ok\":true,\"result\":{\"licensed\":false,\"licensee\":null}}",
            new Host(folder, PublicKey).Handle("{\"id\":1,\"method\":\"license\"}"));
    }

    /// <summary>
    /// The last case is well-formed base64, so it gets past the format check and fails only at
    /// signature verification.
    /// </summary>
    [Theory]
    [InlineData("", "The licence is empty.")]
    [InlineData("Licensee: Ann\nProduct: pricing", "This is not a licence: it needs the lines Licensee, Product, Year and Signature.")]
    [InlineData("Licensee: Ann\nProduct: pricing\nYear: 2026\nSignature: AAAA", "The signature does not verify: this licence was not issued for this guide.")]
    public void ALicenceThatDoesNotHoldIsRefusedAndNotSaved(string key, string reason)
    {
        // Serialize escapes the key, so its line feeds reach Check as real line breaks.
        string request = "{\"id\":2,\"method\":\"activate\",\"params\":{\"key\":" + System.Text.Json.JsonSerializer.Serialize(key) + "}}";
        Assert.Equal("{\"id\":2,\"ok\":false,\"error\":\"" + reason + "\"}", new Host(folder, PublicKey).Handle(request));
        // Install runs Check before CreateDirectory, so a refused key leaves even the folder
        // uncreated.
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void DigitalKeepsItsTablesBehindTheLicence()
    {
        DigitalData data = DigitalData.Load(new MemoryStream(Encoding.UTF8.GetBytes(
            "{\"guideYear\":2019,\"tables\":[{\"name\":\"Colour\",\"columns\":[\"Qty\",\"Price\"],\"rows\":[[\"100\",\"9.00\"]],\"additional\":[\"Each 100 more\",\"4.00\"]}]}")));
        StaticPages pages = StaticPages.Load(new MemoryStream(Encoding.UTF8.GetBytes("{\"letterhead\":\"<p>Letterhead</p>\"}")));
        // No licence file exists, so IsLicensed is false and the guard arm refuses "tables" before
        // data.Tables is reached.
        var host = new DigitalHost(data, new LicenseManager(folder, "digital", data.GuideYear, PublicKey), pages);
        Assert.Equal(2019, host.GuideYear);
        Assert.Equal("{\"id\":3,\"ok\":false,\"error\":\"This guide is not licensed.\"}", host.Handle("{\"id\":3,\"method\":\"tables\"}"));
    }

    [Fact]
    public void ARequestItCannotAnswerGetsAnError()
    {
        var host = new Host(folder, PublicKey);
        // The parse fails before the id is read, so the reply keeps the literal null.
        Assert.StartsWith("{\"id\":null,\"ok\":false,\"error\":", host.Handle("not json"));
        // Plain Host has no "tables" arm, so the request falls to the unknown-method throw;
        // GetRawText echoes the id "x" with its quotes.
        Assert.Equal("{\"id\":\"x\",\"ok\":false,\"error\":\"Unknown method: tables.\"}", host.Handle("{\"id\":\"x\",\"method\":\"tables\"}"));
    }
}
