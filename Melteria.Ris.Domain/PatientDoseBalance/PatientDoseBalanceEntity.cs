/*
 * A patient's dose record, which keeps the patient's code and name, and the order's code, next to
 * their ids. The year the dose counts toward is fixed from the dose date when the record is built.
 */
using Melteria.Ris.DoseUnit;
using Volo.Abp.Domain.Entities.Auditing;

namespace Melteria.Ris.PatientDoseBalance;

/// <summary>
/// One dose a patient received, counted toward the yearly balance of its year.
/// </summary>
public class PatientDoseBalanceEntity : FullAuditedAggregateRoot<Guid>
{
    public Guid PatientId { get; set; }
    public string PatientCode { get; set; }
    public string PatientName { get; set; }
    public decimal DoseValue { get; set; }
    public int DoseUnitId { get; set; }
    /// <summary>
    /// DoseUnitId holds the unit's key; DoseUnit is the entity navigation for the same unit.
    /// </summary>
    public DoseUnitEntity DoseUnit { get; set; }
    public DateTime DoseDate { get; set; }
    public string ProcedureType { get; set; }
    public string Notes { get; set; }
    public Guid? OrderId { get; set; }
    public string OrderCode { get; set; }
    public int Year { get; set; }

    protected PatientDoseBalanceEntity()
    {
    }

    public PatientDoseBalanceEntity(Guid id, Guid patientId, string patientCode, string patientName, decimal doseValue,
        int doseUnitId, DateTime doseDate, string procedureType, Guid? orderId, string orderCode, string notes)
        : base(id)
    {
        PatientId = patientId;
        PatientCode = patientCode;
        PatientName = patientName;
        DoseValue = doseValue;
        DoseUnitId = doseUnitId;
        DoseDate = doseDate;
        ProcedureType = procedureType;
        OrderId = orderId;
        OrderCode = orderCode;
        Notes = notes;
        // Year is taken from doseDate once, here. Setting DoseDate later through its public setter
        // leaves Year as it was.
        Year = doseDate.Year;
    }
}
