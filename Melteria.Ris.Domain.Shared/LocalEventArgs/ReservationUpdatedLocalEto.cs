/*
 * Local event payload carrying the id of an updated reservation.
 */
using System;

namespace Melteria.Ris.LocalEventArgs;

public class ReservationUpdatedLocalEto : RisLocalEto
{
    public Guid ReservationId { get; set; }
}
