/*
 * Init-only callout with a label (default INFO), message text and an estimate flag.
 */
using SelreFen.Models;

namespace SelreFen.ViewModels;

public sealed class CrewChiefCallout
{
    public string Label { get; init; } = "INFO";
    public string Message { get; init; } = "";
    public bool IsEstimate { get; init; }
}
