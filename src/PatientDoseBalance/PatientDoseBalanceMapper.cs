/*
 * Converts between dose-balance entities, their DTOs and the create/update input by copying
 * fields, with null input giving null, an empty list or no change instead of an exception. The
 * service uses ToEntity on create with a key it supplies, UpdateEntity on the tracked entity
 * during update, and the ToDto overloads for every read.
 */
namespace Melteria.Ris.PatientDoseBalance;

using Melteria.Ris.DoseUnit;

public static class PatientDoseBalanceMapper
{
    public static PatientDoseBalanceDto? ToDto(PatientDoseBalanceEntity entity)
    {
        if (entity == null) return null;

        // The nested DoseUnit is filled only when the caller loaded the navigation; audit and
        // soft-delete fields are copied unchanged.
        return new PatientDoseBalanceDto
        {
            Id = entity.Id,
            PatientId = entity.PatientId,
            PatientCode = entity.PatientCode,
            PatientName = entity.PatientName,
            DoseValue = entity.DoseValue,
            DoseUnitId = entity.DoseUnitId,
            DoseUnit = DoseUnitMapper.ToDto(entity.DoseUnit),
            DoseDate = entity.DoseDate,
            ProcedureType = entity.ProcedureType,
            Notes = entity.Notes,
            OrderId = entity.OrderId,
            OrderCode = entity.OrderCode,
            Year = entity.Year,
            // Audit fields
            CreationTime = entity.CreationTime,
            CreatorId = entity.CreatorId,
            LastModificationTime = entity.LastModificationTime,
            LastModifierId = entity.LastModifierId,
            DeletionTime = entity.DeletionTime,
            DeleterId = entity.DeleterId,
            IsDeleted = entity.IsDeleted
        };
    }

    public static List<PatientDoseBalanceDto> ToDto(IEnumerable<PatientDoseBalanceEntity> entities)
    {
        // A null sequence gives an empty list; each element goes through the single-entity
        // overload, so a null element becomes a null item.
        if (entities == null) return new List<PatientDoseBalanceDto>();

        return entities.Select(ToDto).ToList();
    }

    public static PatientDoseBalanceEntity ToEntity(CreateUpdatePatientDoseBalanceDto dto, Guid id)
    {
        if (dto == null) return null;

        // Year is not among the constructor arguments, unlike UpdateEntity, which sets it from
        // DoseDate.
        return new PatientDoseBalanceEntity(
            id,
            dto.PatientId,
            dto.PatientCode,
            dto.PatientName,
            dto.DoseValue,
            dto.DoseUnitId,
            dto.DoseDate,
            dto.ProcedureType,
            dto.OrderId,
            dto.OrderCode,
            dto.Notes
        );
    }

    public static void UpdateEntity(CreateUpdatePatientDoseBalanceDto dto, PatientDoseBalanceEntity entity)
    {
        if (dto == null || entity == null) return;

        // Every mutable field is overwritten, so values left empty in the DTO replace stored ones;
        // Id and audit fields are untouched.
        entity.PatientId = dto.PatientId;
        entity.PatientCode = dto.PatientCode;
        entity.PatientName = dto.PatientName;
        entity.DoseValue = dto.DoseValue;
        entity.DoseUnitId = dto.DoseUnitId;
        entity.DoseDate = dto.DoseDate;
        entity.ProcedureType = dto.ProcedureType;
        entity.Notes = dto.Notes;
        entity.OrderId = dto.OrderId;
        entity.OrderCode = dto.OrderCode;
        // Year follows DoseDate, so moving DoseDate from December into the next January moves the
        // record into the next year's lookups and totals.
        entity.Year = dto.DoseDate.Year;
    }
}
