using Microsoft.Extensions.Configuration;

namespace Oblatix.CyveTor.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }
}

/// <summary>
/// Read from the configuration value CyveTor:Multitenancy:Enabled; off unless set.
/// </summary>
public class MultitenancySettings(IConfiguration configuration) : IMultitenancySettings
{
    public bool Enabled { get; } = configuration.GetValue<bool>("CyveTor:Multitenancy:Enabled");
}
