/*
 * Runs the real MainForm over the WebView2 stub with a plain Host, doing each test's work inside
 * the form's Shown event and then closing the form. Each test has its own random temp data folder,
 * deleted by Dispose. Parallel runs are turned off for the whole test assembly, so only one
 * Application.Run message loop runs at a time.
 */
using System.Runtime.ExceptionServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Nortalix.Guide.Windows;
using Nortalix.Pricing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nortalix.Tests;

/// <summary>The window with the real Host behind it, run as GuideProgram runs it.</summary>
public sealed class MainFormTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    /// <summary>
    /// The start page is a parameter so that a test can point the guide at a page that does not
    /// exist.
    /// </summary>
    private static Guide.Windows.Guide Nortalix(string startPage = "index.html") => new()
    {
        Name = "Nortalix Digital Pricing",
        ShortName = "Nortalix Pricing",
        DataFolder = "Nortalix Pricing",
        HostName = "pricing.example",
        StartPage = startPage,
        CreateHost = (licenseFolder, key) => new Host(licenseFolder, key),
    };

    /// <summary>Runs the window until <paramref name="act"/>, called once it is shown, has run.</summary>
    private void Run(Action<MainForm, CoreWebView2> act)
    {
        using MainForm form = new(Nortalix(), null, folder);
        Exception? failure = null;
        // The work runs once the window is shown, so the form and its CoreWebView2 are already set
        // up.
        form.Shown += (_, _) =>
        {
            try
            {
                // This takes the WebView2 to be the form's first control.
                act(form, ((WebView2)form.Controls[0]).CoreWebView2);
            }
            catch (Exception ex)
            {
                // A failed assertion is caught here, not left to the message loop, so Close still
                // runs and Application.Run returns.
                failure = ex;
            }
            form.Close();
        };
        Application.Run(form);
        // Rethrowing through ExceptionDispatchInfo keeps the stack trace of the failed assertion.
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    [Fact]
    public void TheProgramRunsTheWindowOnASingleThreadedApartment()
    {
        // The runtime starts Main on a single-threaded apartment only where [STAThread] asks for it.
        Assert.True(typeof(Host).Assembly.EntryPoint!.IsDefined(typeof(STAThreadAttribute), false));
    }

    [Fact]
    public void TheStartPageAndWhatItLinksAreServed()
    {
        Run((form, core) =>
        {
            // The stub takes the title from the start page's title element.
            Assert.Equal("Nortalix Digital Pricing", core.DocumentTitle);
            var navigated = new Dictionary<string, bool>();
            string last = "";
            // The stub raises NavigationCompleted inside Navigate, so each result is stored under
            // the path set in last just before that call.
            core.NavigationCompleted += (_, e) => navigated[last] = e.IsSuccess;
            foreach (string path in new[] { "INDEX.html", "guide.css", "guide.js", "logo.svg", "digital/index.html", "missing.html", "../public-key.pem" })
            {
                core.Navigate("https://pricing.example/" + (last = path));
            }
            core.Navigate(last = "https://elsewhere.example/index.html");
            // The five pages that exist, the upper-case INDEX.html among them, are served;
            // missing.html, the path climbing out of the folder and the other host fail.
            Assert.Equal(new[] { true, true, true, true, true, false, false, false }, navigated.Values);
        });
    }

    [Fact]
    public void ThePageTalksToTheHost()
    {
        Run((form, core) =>
        {
            core.PostWebMessageFromPage("{\"id\":\"a1\",\"method\":\"license\"}");
            // The JSON is cut short, so parsing fails before the id is read and the reply carries
            // a null id.
            core.PostWebMessageFromPage("{\"id\":2,\"method\":");
            // The reply is ok with a result, which Host, having no print method, would not give,
            // so the window answers this itself; printed is false as the stub cannot print.
            core.PostWebMessageFromPage("{\"id\":3,\"method\":\"print\"}");
            // No reply is expected for this message without an id.
            core.PostWebMessageFromPage("{\"method\":\"ready\"}");
            // A message from any other origin is dropped.
            var handlers = (Delegate)typeof(CoreWebView2).GetField(nameof(core.WebMessageReceived), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(core)!;
            // PostWebMessageFromPage always sends the current document address as Source, so the
            // delegate behind the event is read by reflection and invoked directly with a foreign
            // origin.
            handlers.DynamicInvoke(core, new CoreWebView2WebMessageReceivedEventArgs { Source = "https://elsewhere.example/", WebMessageAsJson = "{\"id\":4,\"method\":\"license\"}" });
            // Exactly three replies, in order: neither the id-less message nor the foreign one
            // gets an answer.
            Assert.Collection(core.MessagesToPage,
                reply => Assert.Equal("{\"id\":\"a1\",\"ok\":true,\"result\":{\"licensed\":false,\"licensee\":null}}", reply),
                reply => Assert.StartsWith("{\"id\":null,\"ok\":false,\"error\":", reply),
                reply => Assert.Equal("{\"id\":3,\"ok\":true,\"result\":{\"printed\":false,\"message\":\"The preview could not be prepared.\"}}", reply));
        });
    }

    [Fact]
    public void ThePlacementIsKeptForTheNextStart()
    {
        var placed = new Rectangle(100, 80, 900, 600);
        Run((form, _) => form.Bounds = placed);
        // Closing the first window writes its bounds to window.json in the data folder, and the
        // second window, on the same folder, reads them back.
        Assert.True(File.Exists(Path.Combine(folder, "window.json")));
        Run((form, _) => Assert.Equal(placed, form.Bounds));
    }

    [Fact]
    public void ASelfTestWithoutItsStartPageFails()
    {
        string findings = Path.Combine(folder, "findings.json");
        Directory.CreateDirectory(folder);
        // With the start page missing, the self-test returns exit code 1 and writes its finding to
        // the file named after the flag.
        Assert.Equal(1, GuideProgram.Run(["--selftest", findings, folder], Nortalix("missing.html")));
        Assert.Equal("{\"error\":\"navigation failed\"}", File.ReadAllText(findings));
    }

    [Fact]
    public void SealedDataThatIsNotEmbeddedIsMissing()
    {
        var missing = Assert.Throws<InvalidOperationException>(() => SealedData.Open("digital-tables.json"));
        // The message names the resource with .sealed in place of .json, so Open looks up a name
        // other than the one it is given.
        Assert.Equal("Missing embedded resource digital-tables.sealed.", missing.Message);
    }
}
