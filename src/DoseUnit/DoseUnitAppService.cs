/*
 * Exposes create, read, update, delete and listing operations for dose units through a repository
 * of integer-keyed entities, and uses the static mapper to convert between entities and DTOs. Each
 * method catches any exception and returns it as a failed result that carries only the exception
 * message, so callers inspect the returned result instead of catching. Inserts and updates pass
 * autosave, so the database assigns keys and applies changes before the returned DTO is built.
 */
using FluentResults;
using Microsoft.EntityFrameworkCore;
using Melteria.Shared.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Ris.DoseUnit
{
    public class DoseUnitAppService : ApplicationService, IDoseUnitAppService
    {
        private readonly IRepository<DoseUnitEntity, int> _doseUnitRepository;

        public DoseUnitAppService(IRepository<DoseUnitEntity, int> repository)
        {
            _doseUnitRepository = repository;
        }

        /// <summary>
        /// Builds one query from the optional filters, counts it, then pages it. Because the count
        /// is taken before Skip and Take, TotalCount covers all matches: for example, 45 matches
        /// with SkipCount 20 and MaxResultCount 10 return items 21 to 30 with a total of 45.
        /// </summary>
        public async Task<ResultDto<PagedResultDto<DoseUnitDto>>> GetListAsync(DoseUnitGetListDto input)
        {
            try
            {
                var query = await _doseUnitRepository.GetQueryableAsync();

                // Apply filtering
                if (!string.IsNullOrWhiteSpace(input.FilterText))
                {
                    // A row matches when the text appears in the name, the symbol or a non-null
                    // description; a blank or whitespace filter adds no condition.
                    query = query.Where(x =>
                        x.Name.Contains(input.FilterText) ||
                        x.Symbol.Contains(input.FilterText) ||
                        (x.Description != null && x.Description.Contains(input.FilterText)));
                }

                // A null IsActive returns both active and inactive units.
                if (input.IsActive.HasValue)
                {
                    query = query.Where(x => x.IsActive == input.IsActive.Value);
                }

                // Get total count
                var totalCount = await query.CountAsync();

                // Apply sorting and paging
                var entities = await query
                    .OrderBy(x => x.SortOrder)
                    .ThenBy(x => x.Name)
                    .Skip(input.SkipCount)
                    .Take(input.MaxResultCount)
                    .ToListAsync();

                var dtos = DoseUnitMapper.ToDto(entities);

                var result = new PagedResultDto<DoseUnitDto>(totalCount, dtos);
                return Result.Ok(result).ToResultDto();
            }
            catch (Exception ex)
            {
                return Result.Fail<PagedResultDto<DoseUnitDto>>(ex.Message).ToResultDto();
            }
        }

        public async Task<ResultDto<DoseUnitDto>> GetAsync(int id)
        {
            try
            {
                // The repository's GetAsync throws when no unit has this id, and the catch turns
                // that into a failed result.
                var entity = await _doseUnitRepository.GetAsync(id);
                var dto = DoseUnitMapper.ToDto(entity);
                return Result.Ok(dto).ToResultDto();
            }
            catch (Exception ex)
            {
                return Result.Fail<DoseUnitDto>(ex.Message).ToResultDto();
            }
        }

        public async Task<ResultDto<DoseUnitDto>> CreateAsync(CreateUpdateDoseUnitDto input)
        {
            try
            {
                var entity = DoseUnitMapper.ToEntity(input);
                // Saving immediately makes the generated id available to the returned DTO.
                var insertedEntity = await _doseUnitRepository.InsertAsync(entity, true);
                var dto = DoseUnitMapper.ToDto(insertedEntity);
                return Result.Ok(dto).ToResultDto();
            }
            catch (Exception ex)
            {
                return Result.Fail<DoseUnitDto>(ex.Message).ToResultDto();
            }
        }

        public async Task<ResultDto<DoseUnitDto>> UpdateAsync(int id, CreateUpdateDoseUnitDto input)
        {
            try
            {
                // Loads the entity, applies the input through the entity's own Update method via
                // the mapper, then saves at once.
                var entity = await _doseUnitRepository.GetAsync(id);
                DoseUnitMapper.UpdateEntity(input, entity);
                var updatedEntity = await _doseUnitRepository.UpdateAsync(entity, true);
                var dto = DoseUnitMapper.ToDto(updatedEntity);
                return Result.Ok(dto).ToResultDto();
            }
            catch (Exception ex)
            {
                return Result.Fail<DoseUnitDto>(ex.Message).ToResultDto();
            }
        }

        public async Task<ResultDto> DeleteAsync(int id)
        {
            try
            {
                await _doseUnitRepository.DeleteAsync(id);
                return Result.Ok().ToResultDto();
            }
            catch (Exception ex)
            {
                return Result.Fail(ex.Message).ToResultDto();
            }
        }

        /// <summary>
        /// Returns every active unit in display order, with no paging.
        /// </summary>
        public async Task<ResultDto<List<DoseUnitDto>>> GetActiveListAsync()
        {
            try
            {
                var query = await _doseUnitRepository.GetQueryableAsync();
                var entities = await query
                    .Where(x => x.IsActive)
                    .OrderBy(x => x.SortOrder)
                    .ThenBy(x => x.Name)
                    .ToListAsync();

                var dtos = DoseUnitMapper.ToDto(entities);
                return Result.Ok(dtos).ToResultDto();
            }
            catch (Exception ex)
            {
                return Result.Fail<List<DoseUnitDto>>(ex.Message).ToResultDto();
            }
        }
    }
}
