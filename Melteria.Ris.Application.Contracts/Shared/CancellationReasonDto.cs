/*
 * A cancellation reason as a picked id, its text and a free comment.
 */
namespace Melteria.Ris.Shared;

public record CancellationReasonDto(Guid ReasonId, string ReasonText, string Comment);
