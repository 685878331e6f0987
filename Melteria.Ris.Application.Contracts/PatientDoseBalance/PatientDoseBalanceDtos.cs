/*
 * Dose record shapes: a full read model with audit and soft-delete fields, a create-and-update
 * input, and a list filter. The read model embeds the DoseUnitDto next to DoseUnitId and carries
 * patient code and name and order code beside the ids.
 */
using Melteria.Ris.DoseUnit;
using Volo.Abp.Application.Dtos;

namespace Melteria.Ris.PatientDoseBalance;

public class PatientDoseBalanceDto : EntityDto<Guid>
{
    public Guid PatientId { get; set; }
    public string PatientCode { get; set; }
    public string PatientName { get; set; }
    public decimal DoseValue { get; set; }
    public int DoseUnitId { get; set; }
    public DoseUnitDto DoseUnit { get; set; }
    public DateTime DoseDate { get; set; }
    public string ProcedureType { get; set; }
    public string Notes { get; set; }
    public Guid? OrderId { get; set; }
    public string OrderCode { get; set; }
    /// <summary>
    /// Year is held apart from DoseDate and is absent from CreateUpdatePatientDoseBalanceDto, so a
    /// caller cannot supply it.
    /// </summary>
    public int Year { get; set; }
    public DateTime CreationTime { get; set; }
    public Guid? CreatorId { get; set; }
    public DateTime? LastModificationTime { get; set; }
    public Guid? LastModifierId { get; set; }
    public DateTime? DeletionTime { get; set; }
    public Guid? DeleterId { get; set; }
    public bool IsDeleted { get; set; }
}

public class CreateUpdatePatientDoseBalanceDto
{
    public Guid PatientId { get; set; }
    public string PatientCode { get; set; }
    public string PatientName { get; set; }
    public decimal DoseValue { get; set; }
    public int DoseUnitId { get; set; }
    public DateTime DoseDate { get; set; }
    public string ProcedureType { get; set; }
    public string Notes { get; set; }
    public Guid? OrderId { get; set; }
    public string OrderCode { get; set; }
}

public class PatientDoseBalanceGetListDto : PagedAndSortedResultRequestDto
{
    public Guid? PatientId { get; set; }
    public Guid? OrderId { get; set; }
    public int? Year { get; set; }
    /// <summary>
    /// FromDate, ToDate and Year are separate nullable filters, so a request may set a year, a
    /// range, both or neither.
    /// </summary>
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
}
