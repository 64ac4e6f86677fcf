namespace TalroVia.Onboard.Core.Diagnostics;

/// <summary>Which practice software is installed here, and the PMS type name the server and agent use for it.</summary>
public static class PmsRouter
{
    /// <summary>
    /// Eaglesoft when its ODBC data source exists, then Open Dental, then Dentrix (Enterprise or
    /// desktop); None when nothing is found. Dentrix Ascend runs in the cloud and is never detected.
    /// </summary>
    public static PmsChoice DetectChoice()
    {
        if (EaglesoftDsnResolver.Resolve() is not null) return PmsChoice.Eaglesoft;
        if (PmsDetector.IsOpenDentalInstalled()) return PmsChoice.OpenDental;
        var dentrix = PmsDetector.DetectDentrixDesktop();
        if (dentrix.IsEnterprise) return PmsChoice.DentrixEnterprise;
        return dentrix.Installed ? PmsChoice.DentrixDesktop : PmsChoice.None;
    }

    /// <summary>"eaglesoft", "opendental", "dentrix" or "dentrix-ascend"; null for None and Unknown.</summary>
    public static string? PmsTypeFor(PmsChoice choice) => choice switch
    {
        PmsChoice.Eaglesoft => "eaglesoft",
        PmsChoice.OpenDental => "opendental",
        PmsChoice.DentrixDesktop or PmsChoice.DentrixEnterprise => "dentrix",
        PmsChoice.DentrixAscend => "dentrix-ascend",
        _ => null,
    };
}
