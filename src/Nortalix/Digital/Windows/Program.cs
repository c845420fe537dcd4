/*
 * Starts the shared guide program with the digital guide's settings and a factory that loads the
 * sealed data files and builds the host.
 */
using Nortalix.Guide.Windows;
using Nortalix.Pricing;

namespace Nortalix.Digital.Windows;

/// <summary>The Windows entry point: runs the shared guide CLI with the digital guide's host.</summary>
internal static class Program
{
    /// <summary>
    /// Marks the main thread as a single-threaded apartment, which COM-based Windows UI components
    /// require.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) => GuideProgram.Run(args, new Guide.Windows.Guide
    {
        Name = "Nortalix Pricing for Digital",
        ShortName = "Digital",
        DataFolder = "DigitalPricing",
        HostName = "digital.nortalix.example",
        StartPage = "digital/index.html",
        Landscape = true,
        CreateHost = (licenseFolder, publicKey) =>
        {
            // The tables are loaded first because their GuideYear is passed to the license manager
            // below; each stream is disposed as soon as its file is loaded.
            DigitalData data;
            using (var stream = SealedData.Open("digital-tables.json"))
                data = DigitalData.Load(stream);

            StaticPages offsetPages;
            using (var stream = SealedData.Open("offset-pages.json"))
                offsetPages = StaticPages.Load(stream);

            // The license is checked against the "digital" key, the tables' year and the caller's
            // public key.
            return new DigitalHost(data, new LicenseManager(licenseFolder, "digital", data.GuideYear, publicKey), offsetPages);
        }
    });
}
