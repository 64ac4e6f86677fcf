using TalroVia.Onboard.Core.Models;

namespace TalroVia.Onboard.Core.Contracts;

public interface IUploadService
{
    /// <summary>Sends the package to the session's upload URL, reporting progress from 0 to 1.</summary>
    Task UploadAsync(OnboardPackage package, StartSessionResponse session, IProgress<double> progress);
}
