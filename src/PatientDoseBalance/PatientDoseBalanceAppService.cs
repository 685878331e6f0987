/*
 * Serves patient dose-balance records: filtered and paged listing, single lookup, create, update
 * and delete, lookups by patient, order and year, yearly totals and the list of active dose units.
 * Every public method wraps its work in try/catch and turns any exception message into a failed
 * ResultDto, so callers get errors as values rather than exceptions. Listing builds on the generic
 * repository's IQueryable, while the other reads go to the dose-balance repository, and
 * PatientDoseBalanceMapper converts entities on the way in and out. Create and update save at once
 * and then re-read the record through GetAsync, so the returned DTO reflects the stored row.
 * Weight updates are handed on to the patient service from the user-management module.
 */
namespace Melteria.Ris.PatientDoseBalance;

using FluentResults;
using Melteria.Ris.DoseUnit;
using Melteria.Shared.Common;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

public class PatientDoseBalanceAppService : ApplicationService, IPatientDoseBalanceAppService
{
    /// <summary>
    /// Generic repository used for the filterable query, inserts, updates and deletes.
    /// </summary>
    private readonly IRepository<PatientDoseBalanceEntity, Guid> _repository;
    /// <summary>
    /// Dose-balance repository used for single reads, the patient, order and year lookups, and the
    /// totals.
    /// </summary>
    private readonly IPatientDoseBalanceRepository _patientDoseBalanceRepository;
    /// <summary>
    /// Used to check that a DoseUnitId exists on create and to list the active units.
    /// </summary>
    private readonly IRepository<DoseUnitEntity, int> _doseUnitRepository;
    private readonly Melteria.UserManagement.Patient.IPatientAppService _patientAppService;

    public PatientDoseBalanceAppService(
        IRepository<PatientDoseBalanceEntity, Guid> repository,
        IPatientDoseBalanceRepository patientDoseBalanceRepository,
        IRepository<DoseUnitEntity, int> doseUnitRepository,
        Melteria.UserManagement.Patient.IPatientAppService patientAppService)
    {
        _repository = repository;
        _patientDoseBalanceRepository = patientDoseBalanceRepository;
        _doseUnitRepository = doseUnitRepository;
        _patientAppService = patientAppService;
    }

    public async Task<ResultDto<PagedResultDto<PatientDoseBalanceDto>>> GetListAsync(PatientDoseBalanceGetListDto input)
    {
        try
        {
            var query = await _repository.GetQueryableAsync();
            // The mapper reads entity.DoseUnit to build the nested DoseUnit DTO, which is why it
            // is loaded with the rows.
            query = query.Include(x => x.DoseUnit); // Include DoseUnit navigation property

            // Apply filters
            if (input.PatientId.HasValue)
            {
                // Each filter applies only when its value is present, and the filters combine with
                // AND, so an input with no filters returns every row.
                query = query.Where(x => x.PatientId == input.PatientId.Value);
            }

            if (input.OrderId.HasValue)
            {
                query = query.Where(x => x.OrderId == input.OrderId.Value);
            }

            if (input.Year.HasValue)
            {
                query = query.Where(x => x.Year == input.Year.Value);
            }

            if (input.FromDate.HasValue)
            {
                // FromDate and ToDate are compared with DoseDate as full values and both ends are
                // inclusive, so a ToDate at midnight keeps only records up to that instant.
                query = query.Where(x => x.DoseDate >= input.FromDate.Value);
            }

            if (input.ToDate.HasValue)
            {
                query = query.Where(x => x.DoseDate <= input.ToDate.Value);
            }

            // Get total count
            var totalCount = await query.CountAsync();

            // Apply pagination and ordering
            var entities = await query
                .OrderByDescending(x => x.DoseDate)
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount)
                .ToListAsync();

            // The count runs before Skip/Take, so TotalCount is the full filtered size; for
            // example, 45 matches with SkipCount 20 and MaxResultCount 10 give TotalCount 45 and
            // rows 21 to 30, newest DoseDate first.
            var dtos = PatientDoseBalanceMapper.ToDto(entities);

            var result = new PagedResultDto<PatientDoseBalanceDto>(totalCount, dtos);
            return Result.Ok(result).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<PagedResultDto<PatientDoseBalanceDto>>(ex.Message).ToResultDto();
        }
    }

    public async Task<ResultDto<PatientDoseBalanceDto>> GetAsync(Guid id)
    {
        try
        {
            var entity = await _patientDoseBalanceRepository.GetAsync(id);
            // CreateAsync and UpdateAsync build their responses through this method, so their
            // output matches what this lookup returns.
            var dto = PatientDoseBalanceMapper.ToDto(entity);

            return Result.Ok(dto).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<PatientDoseBalanceDto>(ex.Message).ToResultDto();
        }
    }

    public async Task<ResultDto<PatientDoseBalanceDto>> CreateAsync(CreateUpdatePatientDoseBalanceDto input)
    {
        try
        {
            // Validate that DoseUnit is provided and valid
            if (input.DoseUnitId <= 0)
            {
                return Result.Fail<PatientDoseBalanceDto>($"DoseUnit is required. Please select a valid dose unit. Received DoseUnitId: {input.DoseUnitId}").ToResultDto();
            }

            // Verify DoseUnit exists
            var doseUnit = await _doseUnitRepository.FindAsync(input.DoseUnitId);
            // FindAsync returns null rather than throwing for an unknown id, so the missing unit
            // gets its own message instead of the generic catch.
            if (doseUnit == null)
            {
                return Result.Fail<PatientDoseBalanceDto>($"DoseUnit with ID {input.DoseUnitId} not found. Please select a valid dose unit.").ToResultDto();
            }

            // GuidGenerator supplies the key; the mapper never generates one.
            var entity = PatientDoseBalanceMapper.ToEntity(input, GuidGenerator.Create());
            // autoSave: true flushes the insert right away, so the following GetAsync can read the
            // row back.
            var insertedEntity = await _repository.InsertAsync(entity, autoSave: true);

            // Re-reading gives the response the saved row together with its audit fields and
            // DoseUnit.
            return await GetAsync(insertedEntity.Id);
        }
        catch (Exception ex)
        {
            return Result.Fail<PatientDoseBalanceDto>(ex.Message).ToResultDto();
        }
    }

    public async Task<ResultDto<PatientDoseBalanceDto>> UpdateAsync(Guid id, CreateUpdatePatientDoseBalanceDto input)
    {
        try
        {
            // The tracked entity is overwritten in place by the mapper, which also recomputes Year
            // from DoseDate. Unlike CreateAsync, the DoseUnitId is not checked against the
            // dose-unit table here.
            var entity = await _repository.GetAsync(id);
            PatientDoseBalanceMapper.UpdateEntity(input, entity);

            await _repository.UpdateAsync(entity, autoSave: true);

            return await GetAsync(id);
        }
        catch (Exception ex)
        {
            return Result.Fail<PatientDoseBalanceDto>(ex.Message).ToResultDto();
        }
    }

    public async Task<ResultDto> DeleteAsync(Guid id)
    {
        try
        {
            await _repository.DeleteAsync(id);
            // Success carries no payload; any exception from the delete becomes a failed result.
            return Result.Ok().ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail(ex.Message).ToResultDto();
        }
    }

    public async Task<ResultDto<PagedResultDto<PatientDoseBalanceDto>>> GetPatientDoseBalancesByPatientIdAsync(Guid patientId, int? year = null)
    {
        try
        {
            // A null year falls back to DateTime.Now.Year, the current year by the server's local
            // clock, not the caller's.
            var currentYear = year ?? DateTime.Now.Year;
            var entities = await _patientDoseBalanceRepository.GetPatientDoseBalancesByPatientIdAsync(patientId, currentYear);
            var dtos = PatientDoseBalanceMapper.ToDto(entities);

            // The whole matching set comes back at once, so TotalCount always equals the item
            // count and no paging is applied.
            var result = new PagedResultDto<PatientDoseBalanceDto>(dtos.Count, dtos);
            return Result.Ok(result).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<PagedResultDto<PatientDoseBalanceDto>>(ex.Message).ToResultDto();
        }
    }

    public async Task<ResultDto<List<PatientDoseBalanceDto>>> GetPatientDoseBalancesByOrderIdAsync(Guid orderId)
    {
        try
        {
            // Returns every record linked to the order as a plain list, with no year filter.
            var entities = await _patientDoseBalanceRepository.GetPatientDoseBalancesByOrderIdAsync(orderId);
            var dtos = PatientDoseBalanceMapper.ToDto(entities);

            return Result.Ok(dtos).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<List<PatientDoseBalanceDto>>(ex.Message).ToResultDto();
        }
    }

    public async Task<ResultDto<decimal>> GetTotalDoseForPatientInYearAsync(Guid patientId, int? year = null)
    {
        try
        {
            var currentYear = year ?? DateTime.Now.Year;
            // Uses the same year fallback as above; the sum itself is computed by the repository.
            var totalDose = await _patientDoseBalanceRepository.GetTotalDoseForPatientInYearAsync(patientId, currentYear);

            return Result.Ok(totalDose).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<decimal>(ex.Message).ToResultDto();
        }
    }

    public async Task<ResultDto<Dictionary<string, decimal>>> GetDoseTotalsByUnitForPatientInYearAsync(Guid patientId, int? year = null)
    {
        try
        {
            var currentYear = year ?? DateTime.Now.Year;
            // The dictionary, keyed by a string for each unit, is built entirely by the repository
            // and passed through unchanged.
            var doseTotalsByUnit = await _patientDoseBalanceRepository.GetDoseTotalsByUnitForPatientInYearAsync(patientId, currentYear);

            return Result.Ok(doseTotalsByUnit).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<Dictionary<string, decimal>>(ex.Message).ToResultDto();
        }
    }

    public async Task<ResultDto<List<PatientDoseBalanceDto>>> GetPatientDoseBalancesForCurrentYearAsync(Guid patientId)
    {
        try
        {
            // No year is computed here; the repository decides which records count as the current
            // year.
            var entities = await _patientDoseBalanceRepository.GetPatientDoseBalancesForCurrentYearAsync(patientId);
            var dtos = PatientDoseBalanceMapper.ToDto(entities);

            return Result.Ok(dtos).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<List<PatientDoseBalanceDto>>(ex.Message).ToResultDto();
        }
    }

    public async Task<ResultDto<List<DoseUnitDto>>> GetAvailableDoseUnitsAsync()
    {
        try
        {
            var query = await _doseUnitRepository.GetQueryableAsync();
            // Only active units are offered, although CreateAsync accepts any existing DoseUnitId,
            // active or not.
            var entities = await query.Where(x => x.IsActive).ToListAsync();
            var dtos = DoseUnitMapper.ToDto(entities);

            return Result.Ok(dtos).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<List<DoseUnitDto>>(ex.Message).ToResultDto();
        }
    }

    public async Task<ResultDto> UpdateWeightAsync(Guid patientId, Melteria.UserManagement.Patient.UpdatePatientWeightDto input)
    {
        try
        {
            // Success is reported unless this call throws.
            await _patientAppService.UpdateWeightAsync(patientId, input);
            return Result.Ok().ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail(ex.Message).ToResultDto();
        }
    }
}
