/*
 * Extension methods that turn a ledger account into a refund list row and a stored refund reason
 * into its DTO.
 */
namespace Melteria.Ris.PatientRefund;

using AbpEx.GeneralLedger.Account;
using Melteria.Ris.RefundReasons;

public static class PatientRefundMapper
{
    public static PatientRefundDto ToPatientRefundDto(this AccountEntity source)
    {
        return new PatientRefundDto(
            source.Id,
            source.Code,
            source.ArabicName,
            source.EnglishName,
            source.Balance
        );
    }
    public static PatientRefundReasonDto ToRefundReasonDto(this PatientRefundReasonsEntity source)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        // Amount on the entity is a wrapped value; only its numeric Amount goes into the DTO.
        return new PatientRefundReasonDto(
            source.Id,
            source.PatientId,
            source.PatientName,
            source.ReasonId,
            source.Reason,
            source.Comment,
            source.Amount.Amount
        );
    }
}
