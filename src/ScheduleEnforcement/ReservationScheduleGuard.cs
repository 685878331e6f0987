using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melteria.Masterdata.Modality;
using Melteria.Masterdata.Room;
using Melteria.Ris.Caching;
using Melteria.Ris.Localization;
using Melteria.Ris.Reservation;
using Melteria.Ris.Scheduling;
using Melteria.UserManagement.PerformingPhysician;
using Microsoft.Extensions.Localization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Features;


namespace Melteria.Ris.ScheduleEnforcement
{
    public class ReservationScheduleGuard : IReservationScheduleGuard, ITransientDependency
    {
        private readonly ICachedMasterdataService _cached;
        private readonly IReservationManager _reservationManager;
        private readonly IModalityAppService _modalityAppService;
        private readonly IRoomAppService _roomAppService;
        private readonly IPerformingPhysicianAppService _performingPhysicianAppService;
        private readonly IClinicClock _clinicClock;
        private readonly IFeatureChecker _featureChecker;
        private readonly IStringLocalizer<RisResource> _l;

        public ReservationScheduleGuard(
            ICachedMasterdataService cached,
            IReservationManager reservationManager,
            IModalityAppService modalityAppService,
            IRoomAppService roomAppService,
            IPerformingPhysicianAppService performingPhysicianAppService,
            IClinicClock clinicClock,
            IFeatureChecker featureChecker,
            IStringLocalizer<RisResource> l)
        {
            _cached = cached;
            _reservationManager = reservationManager;
            _modalityAppService = modalityAppService;
            _roomAppService = roomAppService;
            _performingPhysicianAppService = performingPhysicianAppService;
            _clinicClock = clinicClock;
            _featureChecker = featureChecker;
            _l = l;
        }

        public async Task<ScheduleGuardResult> EvaluateAsync(ScheduleGuardInput input)
        {
            // Under clinic time (not the server zone) so a branch configured in a
            // different timezone gates against its own wall-clock Day/Start/End.
            var clinicTime = _clinicClock.ToClinicTime(input.DateTime);
            // Day, time and hour come from clinic time; the reservation counts below take the raw
            // input DateTime, which the reservation manager maps to its clinic day itself.
            var day = (byte)clinicTime.DayOfWeek;
            var time = clinicTime.TimeOfDay;
            var hour = clinicTime.Hour;
            var date = input.DateTime;
            // Whole-system kill-switch. When "ModalityScheduling.Enable" is disabled per tenant,
            // no schedule enforcement applies at all (soft or hard) regardless of any
            // IsScheduleActive flags left over from before the switch was turned off.
            var schedulingEnabled = await _featureChecker.IsEnabledAsync("ModalityScheduling.Enable");

            // Per-line context so we can tell "no schedule data at all for this line"
            // apart from "scheduled but everything is full" vs "scheduled, but no cover".
            // That gives a more accurate, actionable message than a single vague bucket.
            var contexts = new List<LineContext>(input.Lines.Count);
            foreach (var line in input.Lines)
            {
                // Only the first modality listed for the room is used; a room with none resolves
                // to null and the line skips schedule checks.
                var modalityId = await ResolveModalityIdAsync(line.RoomId);
                var modality = modalityId.HasValue
                    ? await _cached.GetModalityAsync(modalityId.Value)
                    : null;

                var context = new LineContext { Line = line, Modality = modality };

                // Only a modality that is both subject to schedule enforcement AND
                // knows its room can have a schedule meaningfully checked against.
                if (schedulingEnabled && modalityId.HasValue && modality != null && modality.IsScheduleActive)
                {
                    // An empty Guid is treated as no performer, the same as null.
                    if (line.PerformerId is { } perfId && perfId != Guid.Empty)
                    {
                        var reading = await _cached.GetPerformerScheduleAsync(modalityId.Value);
                        // Windows are half-open: a slot 08:00–12:00 covers 08:00 but not 12:00, so
                        // back-to-back slots never both match.
                        context.PerformerCovering = reading.Slots
                            .Where(s => s.Day == day && s.PerformingPhysicianId == perfId && s.Start <= time && time < s.End)
                            .ToList();
                    }

                    // An empty ServiceId leaves ProcedureCovering null, so no procedure check
                    // applies to that line.
                    if (line.ServiceId != Guid.Empty)
                    {
                        var reading = await _cached.GetProcedureScheduleAsync(modalityId.Value);
                        context.ProcedureCovering = reading.Slots
                            .Where(s => s.Day == day && s.ServiceId == line.ServiceId && s.Start <= time && time < s.End)
                            .ToList();
                    }
                }

                contexts.Add(context);
            }

            // Detect a mixed booking — some Modality lines genuinely ON schedule and
            // others genuinely OFF-schedule in the same request. A performing physician
            // can work several Modalities on the same day, so booking some procedures at
            // a Modality already on their roster but adding one at a second Modality
            // where they are not scheduled is ordinary, not a violation. When mixed, the
            // off-schedule lines may be allowed (but only under the soft confirm path).
            var scheduleBearing = contexts.Where(c => c.IsSubjectToSchedule).ToList();
            // Needs at least two schedule-bearing lines with at least one on and one off schedule;
            // a single line is never mixed, and lines outside enforcement do not count either way.
            var mixedBooking = scheduleBearing.Count > 1
                && scheduleBearing.Any(c => c.IsOnSchedule)
                && scheduleBearing.Any(c => !c.IsOnSchedule);

            // We deliberately STOP at the first failing line, so a booking with several
            // off-schedule lines only ever reports the genuine root cause of the first one (e.g.
            // "this physician is not scheduled at modality X") rather than cascading into a stack
            // of copy-pasted generic messages for every remaining line.
            foreach (var context in contexts)
            {
                var line = context.Line;
                var modality = context.Modality;
                var hasPerformer = line.PerformerId is { } performerId && performerId != Guid.Empty;

                // A modality that explicitly allows a mixed on-and-off schedule booking
                // may let this particular off-schedule line through — but only for a
                // cover failure under the SOFT path. It never overrides the
                // service-scope violation (hard, checked first), and it never overrides
                // exceeding a bounded daily/hourly cap, which stays a hard block. A
                // master admin's own schedule bypass does not need this flag
                // at all and gets its own independent escape hatch below.
                var mixedAllowed = (modality?.AllowMixedScheduleReservation ?? false) && mixedBooking;

                // Whether a missing cover on this line is overridable — driven by EITHER the
                // master-admin schedule bypass OR the explicit mixed-booking consent.
                var canConfirm = input.HasBypassModalitySchedule || mixedAllowed;

                // Whether the caller has confirmed the override for this mixed booking.
                var mixedConfirmed = mixedAllowed && input.UserConfirmedOverride;

                // Service-scope mismatch is hard and takes priority over any schedule
                // check: a physician who does not perform this procedure cannot be
                // overridden via the soft path, so we report it first.
                if (hasPerformer && line.ServiceId != Guid.Empty)
                {
                    // Looked up per line inside the loop, so each line with a performer and
                    // service costs one physician fetch.
                    var physician = await _performingPhysicianAppService.GetAsync(line.PerformerId!.Value);
                    var performs = physician.ProcedureServiceIds;
                    // An empty or null procedure list means the physician is not restricted to any
                    // procedures, so any service passes.
                    if (performs is { Count: > 0 } && !performs.Contains(line.ServiceId))
                    {
                        return ScheduleGuardResult.Hard(_l["PerformerDoesNotPerformProcedure", physician.PerformingPhysicianName]);
                    }
                }

                // Procedure presence check: only applies when the modality is truly
                // subject to schedule enforcement (IsScheduleActive) and the line needs
                // a procedure but no performer was selected. Hard-block when the service
                // requires a performing physician.
                if (schedulingEnabled && modality?.IsScheduleActive == true && !hasPerformer && line.ServiceId != Guid.Empty)
                {
                    var service = await _cached.GetServiceAsync(line.ServiceId);
                    // A service not requiring a performer passes with no performer selected.
                    if (service.RequiredPerformaingPhyscian)
                        return ScheduleGuardResult.Hard(_l["ScheduleGuard:PerformerRequired"]);
                }

                // A master admin's confirmed schedule bypass skips every remaining check.
                if (input.HasBypassModalitySchedule && input.UserConfirmedOverride) {
                }
                else
                {
                    // Performer coverage/capacity: a physician working at this Modality
                    // must have a cover window and stay within its daily capacity.
                    if (context.PerformerCovering is { } performerCovering && line.PerformerId is { } perfId)
                    {
                        // Only an empty list fails; null means no performer check applies.
                        // mixedConfirmed lets an uncovered line pass silently, but the daily
                        // capacity check below still only runs when a cover window exists.
                        if (performerCovering.Count == 0 && !mixedConfirmed)
                            return QuerySoftOrHard((string)_l["ScheduleGuard:PerformerNotScheduled"], canConfirm);

                        if (performerCovering.Count > 0)
                        {
                            // Overlapping windows can cover the same moment, so the largest daily
                            // cap wins. Example: windows with caps 10 and 15 give 15; a cap of 0
                            // means no limit.
                            var cap = performerCovering.Max(s => s.MaxCapacityPerDay);
                            var used = await _reservationManager.GetPerformerDayCountAsync(
                                line.RoomId, perfId, date, input.ExcludeReservationId);
                            // Capacity overruns become soft only under the master-admin bypass;
                            // mixed-booking consent does not soften them.
                            if (cap > 0 && used.Value >= cap)
                                return QuerySoftOrHard((string)_l["ScheduleGuard:PerformerDailyCapacityReached"], input.HasBypassModalitySchedule);
                        }
                    }

                    // Procedure coverage/capacity: a service at this Modality must be open
                    // in the requested hour, and within its per-hour capacity.
                    if (context.ProcedureCovering is { } procedureCovering)
                    {
                        if (procedureCovering.Count == 0 && !mixedConfirmed)
                            return QuerySoftOrHard((string)_l["ScheduleGuard:ProcedureNotScheduled"], canConfirm);

                        if (procedureCovering.Count > 0)
                        {
                            // The largest hourly cap among covering procedure windows applies; 0
                            // means unbounded.
                            var cap = procedureCovering.Max(s => s.MaxCapacityPerHour);
                            var counts = (await _reservationManager.GetServiceHourCountsAsync(
                                line.RoomId, line.ServiceId, date, input.ExcludeReservationId)).Value;
                            // An hour missing from the map leaves used at 0, so an empty hour
                            // never blocks.
                            counts.TryGetValue(hour, out var used);
                            if (cap > 0 && used >= cap)
                                return QuerySoftOrHard((string)_l["ScheduleGuard:ProcedureHourlyCapacityReached"], input.HasBypassModalitySchedule);
                        }
                    }

                    // The selected room's MaxCapcityPerHour caps the booking; only the
                    // master-admin schedule bypass turns it into a soft block.
                    //
                    // For bounded values, the effective cap is MaxCapcityPerHour, plus
                    // OverBookingNumber only when AllowOverBooking = true. For unbounded
                    // values, allow the booking because the business rule is no limit.
                    var room = (await _roomAppService.GetAsync(line.RoomId)).Value;
                    // A missing room or a cap of 0 or less skips the room check entirely.
                    if (room != null && room.MaxCapcityPerHour > 0)
                    {
                        // Example: MaxCapcityPerHour 4, AllowOverBooking true, OverBookingNumber 2
                        // gives 6; a null OverBookingNumber adds 0, and with AllowOverBooking
                        // false it stays 4.
                        var effectiveCap = room.MaxCapcityPerHour
                            + (room.AllowOverBooking ? room.OverBookingNumber.GetValueOrDefault() : 0);

                        var roomCounts = (await _reservationManager.GetRoomHourCountsAsync(
                            line.RoomId, date, input.ExcludeReservationId)).Value;
                        roomCounts.TryGetValue(hour, out var roomUsed);
                        // Counts come per clinic hour; used at or above the cap blocks, so the cap
                        // itself is the last allowed slot.
                        if (roomUsed >= effectiveCap)
                            return QuerySoftOrHard((string)_l["ScheduleGuard:RoomHourlyCapacityReached"], input.HasBypassModalitySchedule);
                    }
                }
            }

            // Reached only when every line passed; an empty Lines list is always allowed.
            return ScheduleGuardResult.Allowed();
        }

        /// <summary>
        /// A per-line check's override gate. Returns a SOFT block when the underlying
        /// failure is overridable (so a master admin can confirm and continue) and a HARD
        /// block when it is not (so the booking is stopped outright).
        /// </summary>
        internal static ScheduleGuardResult QuerySoftOrHard(string message, bool canConfirm)
            => canConfirm
                ? ScheduleGuardResult.Soft(message)
                : ScheduleGuardResult.Hard(message);

        /// <summary>
        /// Resolves the modality that owns <paramref name="roomId"/> through the
        /// modality app service.
        /// </summary>
        private async Task<Guid?> ResolveModalityIdAsync(Guid roomId)
        {
            var modalities = (await _modalityAppService.GetListAsync(new ModalityGetListDto
            {
                RoomId = roomId,
                MaxResultCount = 1
            })).Value;

            // Null-safe so a missing list or an empty page yields no modality rather than an
            // exception.
            return modalities?.Items?.FirstOrDefault()?.Id;
        }

        /// <summary>
        /// Schedule context for one requested line:
        /// a null Covering list means that half of the check does not apply to
        /// this line, while an empty list means "configured, but nothing covering
        /// this day/time" — the only case that fails.
        /// </summary>
        private sealed class LineContext
        {
            public ScheduleGuardLine Line { get; init; } = null!;
            public ModalityCacheItem? Modality { get; init; }
            public List<PerformerScheduleSlot>? PerformerCovering { get; set; }
            public List<ProcedureScheduleSlot>? ProcedureCovering { get; set; }

            /// <summary>True when this line is at a schedule-enforced, room-aware
            /// Modality and therefore something that can be checked at all.</summary>
            public bool IsSubjectToSchedule => PerformerCovering != null || ProcedureCovering != null;

            /// <summary>True when every check that applies to this line found a
            /// genuinely covering schedule window.</summary>
            public bool IsOnSchedule =>
                IsSubjectToSchedule
                && PerformerCovering is not { Count: 0 }
                && ProcedureCovering is not { Count: 0 };
        }
    }

    public sealed class ScheduleGuardLine
    {
        public Guid RoomId { get; set; }
        public Guid ServiceId { get; set; }
        public Guid? PerformerId { get; set; }
    }

    public sealed class ScheduleGuardResult
    {
        public ScheduleGuardStatus Status { get; set; }
        public string? Message { get; set; }

        public static ScheduleGuardResult Allowed() => new ScheduleGuardResult { Status = ScheduleGuardStatus.Allowed };
        public static ScheduleGuardResult Soft(string message) => new ScheduleGuardResult { Status = ScheduleGuardStatus.SoftBlocked, Message = message };
        public static ScheduleGuardResult Hard(string message) => new ScheduleGuardResult { Status = ScheduleGuardStatus.HardBlocked, Message = message };
    }

    public sealed class ScheduleGuardInput
    {
        public Guid BranchId { get; set; }
        public DateTime DateTime { get; set; }
        public List<ScheduleGuardLine> Lines { get; set; } = new List<ScheduleGuardLine>();

        /// <summary>
        /// True when the caller holds the master-admin schedule bypass — its own
        /// escape hatch, independent of whether the modality-level
        /// AllowMixedScheduleReservation flag is set.
        /// </summary>
        public bool HasBypassModalitySchedule { get; set; }

        /// <summary>
        /// True only for the "confirm and continue" re-submit.
        /// </summary>
        public bool UserConfirmedOverride { get; set; }

        /// <summary>
        /// Reservation id to exclude from its own count when re-checking
        /// an existing booking, so it does not count against itself.
        /// </summary>
        public Guid? ExcludeReservationId { get; set; }
    }
}
