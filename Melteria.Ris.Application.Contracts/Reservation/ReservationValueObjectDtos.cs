/*
 * Id-name records used inside ReservationDto, plus each provider document with its coverage plan
 * and Required flag.
 */
namespace Melteria.Ris.Reservation;

public record ReservationValueObjectDto(Guid Id, string Name);

public record ReservationValueObjectWithCodeDto(Guid Id, string Name, string Code);

public record ReservationProviderDocumentDto(
    Guid CoveragePlanId,
    string CoveragePlanName,
    string Text,
    string Description,
    Guid DocumentId,
    bool Required);
