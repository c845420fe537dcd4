using System.Globalization;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Nortalix.Pricing;

/// <summary>The guide's licence: a text that the maker issues, naming whom it is for, the product
/// and the year, signed with the maker's private key. It holds only when it verifies against the
/// bundled public key and names this product and this year. It is kept in the licence folder.</summary>
/// <remarks>The text is four lines, <c>Licensee: …</c>, <c>Product: …</c>, <c>Year: …</c> and
/// <c>Signature: …</c>: the base64 RSA signature (SHA-256, PKCS #1 v1.5) of the first three lines
/// joined by a line feed.</remarks>
internal sealed class LicenseManager
{
    private static readonly string[] Labels = ["Licensee: ", "Product: ", "Year: ", "Signature: "];

    private readonly string file;
    private readonly string product;
    private readonly int year;
    private readonly AsymmetricKeyParameter publicKey;

    public LicenseManager(string folder, string product, int year, string publicKeyPem)
    {
        file = Path.Combine(folder, "license.txt");
        this.product = product;
        this.year = year;
        using (StringReader reader = new(publicKeyPem))
        {
            publicKey = (AsymmetricKeyParameter)new PemReader(reader).ReadObject();
        }
        try
        {
            // A saved licence is checked again at every start.
            Licensee = File.Exists(file) ? Check(File.ReadAllText(file)) : null;
        }
        catch (InvalidDataException)
        {
            Licensee = null;
        }
    }

    public bool IsLicensed => Licensee != null;

    /// <summary>Whom the guide is licensed to; null when it is not licensed.</summary>
    public string? Licensee { get; private set; }

    /// <summary>Checks the text that the user entered and saves it. When it does not hold, this
    /// throws <see cref="InvalidDataException"/> with the reason, and nothing is saved.</summary>
    public void Install(string text)
    {
        string licensee = Check(text);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text.Trim());
        Licensee = licensee;
    }

    /// <summary>Whom a licence text is for, once it is known to hold.</summary>
    private string Check(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidDataException("The licence is empty.");
        }
        string[] lines = text.Trim().Split('\n').Select(line => line.Trim()).ToArray();
        if (lines.Length != Labels.Length
            || lines.Where((line, i) => !line.StartsWith(Labels[i], StringComparison.Ordinal) || line.Length == Labels[i].Length).Any())
        {
            throw new InvalidDataException("This is not a licence: it needs the lines Licensee, Product, Year and Signature.");
        }
        string[] values = lines.Select((line, i) => line.Substring(Labels[i].Length)).ToArray();
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(values[3]);
        }
        catch (FormatException)
        {
            throw new InvalidDataException("This is not a licence: its signature is not base64.");
        }
        byte[] signed = Encoding.UTF8.GetBytes(string.Join("\n", lines.Take(3)));
        ISigner verifier = SignerUtilities.GetSigner("SHA256withRSA");
        verifier.Init(false, publicKey);
        verifier.BlockUpdate(signed, 0, signed.Length);
        if (!verifier.VerifySignature(signature))
        {
            throw new InvalidDataException("The signature does not verify: this licence was not issued for this guide.");
        }
        if (values[1] != product)
        {
            throw new InvalidDataException($"This licence is for another product ({values[1]}).");
        }
        if (values[2] != year.ToString(CultureInfo.InvariantCulture))
        {
            throw new InvalidDataException($"This licence is for {values[2]}, not {year}.");
        }
        return values[0];
    }
}
