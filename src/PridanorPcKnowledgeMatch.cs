namespace SelleLia;

/// <summary>
/// One matched local PC-health knowledge entry with its relevance score,
/// guidance, the boundary of what it supports, and a safe check.
/// </summary>
internal sealed class PridanorPcKnowledgeMatch
{
    /// <summary>
    /// The relevance score for this match; it is kept as an int.
    /// </summary>
    public int Score;
    public string Id = "";
    public string Title = "";
    public string Guidance = "";
    public string Boundary = "";
    public string SafeCheck = "";
}
