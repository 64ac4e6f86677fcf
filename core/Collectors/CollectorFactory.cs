using TalroVia.Onboard.Core.Contracts;
using TalroVia.Onboard.Core.Logging;

namespace TalroVia.Onboard.Core.Collectors;

/// <summary>Hands out the collector for a practice's software, or the mock one in demo and preview runs.</summary>
public sealed class CollectorFactory
{
    private readonly IOnboardLogger _logger;
    private readonly bool _mock;

    public CollectorFactory(IOnboardLogger logger, bool mock)
    {
        _logger = logger;
        _mock = mock;
    }

    /// <summary>The collector for <paramref name="collectorType"/> ("eaglesoft"); any type when mock.</summary>
    public ICollector Create(string collectorType)
    {
        if (_mock) return new MockCollector();
        if (string.Equals(collectorType, "eaglesoft", StringComparison.OrdinalIgnoreCase)) return new EaglesoftOdbcCollector(_logger);
        throw new ArgumentException($"There is no collector for \"{collectorType}\".", nameof(collectorType));
    }
}
