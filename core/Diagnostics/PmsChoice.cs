namespace TalroVia.Onboard.Core.Diagnostics;

/// <summary>The practice management system a practice runs, as detected or picked.</summary>
public enum PmsChoice
{
    None,
    Unknown,
    Eaglesoft,
    OpenDental,
    DentrixDesktop,
    DentrixAscend,
    DentrixEnterprise,
}
