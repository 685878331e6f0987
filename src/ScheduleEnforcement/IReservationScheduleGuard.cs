using System.Threading.Tasks;

namespace Melteria.Ris.ScheduleEnforcement
{
    /// <summary>
    /// Evaluates modality capacity when a reservation is created and reports
    /// whether it is allowed, soft blocked or hard blocked.
    /// </summary>
    public interface IReservationScheduleGuard
    {
        /// <summary>
        /// Result tells whether the new reservation is allowed, soft blocked or hard blocked.
        /// </summary>
        Task<ScheduleGuardResult> EvaluateAsync(ScheduleGuardInput input);
    }

    /// <summary>
    /// Only Allowed admits the reservation outright.
    /// </summary>
    public enum ScheduleGuardStatus
    {
        Allowed,
        SoftBlocked,
        HardBlocked,
    }
}
