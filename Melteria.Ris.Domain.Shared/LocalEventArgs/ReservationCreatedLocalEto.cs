/*
 * Local event payload carrying the id of a created reservation.
 */
using System;

namespace Melteria.Ris.LocalEventArgs;

public class ReservationCreatedLocalEto : RisLocalEto
{
    public Guid ReservationId { get; set; }
}
