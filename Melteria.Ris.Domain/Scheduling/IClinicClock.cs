using System;

namespace Melteria.Ris.Scheduling;

/// <summary>
/// The clinic's wall clock: schedules (day of week, start and end times) and hourly capacities are
/// read in clinic time.
/// </summary>
public interface IClinicClock
{
    DateTime ToClinicTime(DateTime dateTime);
}
