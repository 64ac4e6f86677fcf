namespace TalroVia.Onboard.Core.Updates;

/// <summary>The builds newer than what runs here; null where nothing is newer.</summary>
public sealed record UpdatePlan(UpdateItem? Agent, UpdateItem? Shell)
{
    public bool Any => Agent is not null || Shell is not null;
}
