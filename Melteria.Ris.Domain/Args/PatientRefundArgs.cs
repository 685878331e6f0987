/*
 * Domain input for a patient refund reason, with the same fields as PatientRefundReasonDto.
 */
namespace Melteria.Ris.Args.PatientRefund;

public class CreateReasonsArgs
{
    public Guid Id { get; set; }
    public Guid PatientId { get; set; }
    public string PatientName { get; set; }
    public Guid ReasonId { get; set; }
    public string Reason { get; set; }
    public string Comment { get; set; }
    public decimal Amount { get; set; }
}
