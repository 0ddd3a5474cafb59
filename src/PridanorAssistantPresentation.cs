namespace SelleLia;

/// <summary>
/// Presentation-only facts that PridanorAssistantPresenter builds for one answer.
/// </summary>
internal sealed class PridanorAssistantPresentation
{
    public string Headline = "";
    public bool Diagnostic;
    public string ConfidenceLabel = "LIMITED";
    public string EvidenceLabel = "Pridanor evidence";
    public readonly List<PridanorAssistantAction> NextSteps = new();
}

/// <summary>
/// One suggested next step: a short title and the detail behind it.
/// </summary>
internal sealed class PridanorAssistantAction
{
    public string Title = "";
    public string Detail = "";
}
