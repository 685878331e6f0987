/*
 * Converts dose units between entities and DTOs by hand. Entities become DTOs with their audit and
 * deletion fields copied. Create or update input either constructs a new entity or changes an
 * existing one through the entity's own Update method.
 */
using System.Collections.Generic;
using System.Linq;

namespace Melteria.Ris.DoseUnit
{
    public static class DoseUnitMapper
    {
        public static DoseUnitDto ToDto(DoseUnitEntity entity)
        {
            if (entity == null)
                return null;

            return new DoseUnitDto
            {
                Id = entity.Id,
                Name = entity.Name,
                Symbol = entity.Symbol,
                Description = entity.Description,
                IsActive = entity.IsActive,
                SortOrder = entity.SortOrder,
                CreationTime = entity.CreationTime,
                CreatorId = entity.CreatorId,
                LastModificationTime = entity.LastModificationTime,
                LastModifierId = entity.LastModifierId,
                DeletionTime = entity.DeletionTime,
                DeleterId = entity.DeleterId,
                IsDeleted = entity.IsDeleted
            };
        }

        /// <summary>
        /// A null sequence gives an empty list, while null elements map to null entries in the
        /// result.
        /// </summary>
        public static List<DoseUnitDto> ToDto(IEnumerable<DoseUnitEntity> entities)
        {
            if (entities == null)
                return new List<DoseUnitDto>();

            return entities.Select(ToDto).ToList();
        }

        /// <summary>
        /// No id or audit values are taken from the input; only the five editable fields go to the
        /// constructor.
        /// </summary>
        public static DoseUnitEntity ToEntity(CreateUpdateDoseUnitDto dto)
        {
            if (dto == null)
                return null;

            return new DoseUnitEntity(
                dto.Name,
                dto.Symbol,
                dto.Description,
                dto.IsActive,
                dto.SortOrder
            );
        }

        public static void UpdateEntity(CreateUpdateDoseUnitDto dto, DoseUnitEntity entity)
        {
            // When either argument is null nothing changes and no error is raised, so the caller
            // goes on to save the entity unchanged.
            if (dto == null || entity == null)
                return;

            entity.Update(
                dto.Name,
                dto.Symbol,
                dto.Description,
                dto.IsActive,
                dto.SortOrder
            );
        }
    }
}
