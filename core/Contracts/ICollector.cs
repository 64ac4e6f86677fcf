using TalroVia.Onboard.Core.Models;

namespace TalroVia.Onboard.Core.Contracts;

/// <summary>Reads the practice database's schema. Reads only.</summary>
public interface ICollector
{
    Task<CollectorResult> CollectAsync(CollectorOptions options, IProgress<string> progress);
}
