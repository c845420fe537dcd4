using Nortalix.Guide;
using Nortalix.Guide.Windows;
using Nortalix.Pricing;

// The guide's exit code becomes the program's. It is non-zero when the page could not be hosted or
// a self-test never saw it ready.
return GuideProgram.Run(args, new Guide
{
    Name = "Nortalix Digital Pricing",
    ShortName = "Nortalix Pricing",
    DataFolder = "Nortalix Pricing",
    HostName = "pricing.example",
    CreateHost = (folder, key) => new Host(folder, key),
});
