namespace Nortalix.Pricing;

/// <summary>The licence bridge that a guide's page talks to through MainForm.</summary>
internal interface IGuideHost
{
    /// <summary>The guide's model year.</summary>
    int GuideYear { get; }

    /// <summary>Answers one request from the page, <c>{"id":7,"method":"…","params":{…}}</c>, with
    /// <c>{"id":7,"ok":true,"result":…}</c> or <c>{"id":7,"ok":false,"error":"…"}</c>.</summary>
    string Handle(string requestJson);
}
