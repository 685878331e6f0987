using System;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Timing;

namespace Melteria.Ris.Scheduling;

/// <summary>
/// The clinic runs on the server's time zone. A time without a kind is read as UTC, as the
/// reservation mapper reads stored reservation dates.
/// </summary>
public class ClinicClock : IClinicClock, ISingletonDependency
{
    private readonly IClock _clock;

    public ClinicClock(IClock clock)
    {
        _clock = clock;
    }

    public DateTime ToClinicTime(DateTime dateTime) => _clock.Normalize(dateTime).ToLocalTime();
}
