namespace TalroVia.Onboard.Core.Sync;

/// <summary>The agent's link to the Vyne / Trellis clearinghouse portal.</summary>
public enum VyneStatus
{
    NotConfigured,
    Pending,
    Connected,
    Failed,
}
