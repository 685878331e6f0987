/*
 * Contracts for maintaining dose units: ABP paged and sorted list queries, reads by integer id,
 * create and update through one shared input, delete, and a separate call returning the active
 * units as a plain list without paging. Replies are wrapped in ResultDto.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Ris.DoseUnit
{
    public class DoseUnitDto : EntityDto<int>
    {
        public string Name { get; set; }
        public string Symbol { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// SortOrder is a plain int with no range enforced here.
        /// </summary>
        public int SortOrder { get; set; }
        public DateTime CreationTime { get; set; }
        public Guid? CreatorId { get; set; }
        public DateTime? LastModificationTime { get; set; }
        public Guid? LastModifierId { get; set; }
        public DateTime? DeletionTime { get; set; }
        public Guid? DeleterId { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class CreateUpdateDoseUnitDto
    {
        public string Name { get; set; }
        public string Symbol { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// New units default to active when the caller omits IsActive.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public int SortOrder { get; set; }
    }

    public class DoseUnitGetListDto : PagedAndSortedResultRequestDto
    {
        public string FilterText { get; set; }
        /// <summary>
        /// Nullable, so a request can leave the active flag unset instead of choosing true or
        /// false.
        /// </summary>
        public bool? IsActive { get; set; }
    }

    public interface IDoseUnitAppService : IApplicationService
    {
        Task<ResultDto<PagedResultDto<DoseUnitDto>>> GetListAsync(DoseUnitGetListDto input);
        Task<ResultDto<DoseUnitDto>> GetAsync(int id);
        Task<ResultDto<DoseUnitDto>> CreateAsync(CreateUpdateDoseUnitDto input);
        Task<ResultDto<DoseUnitDto>> UpdateAsync(int id, CreateUpdateDoseUnitDto input);
        Task<ResultDto> DeleteAsync(int id);
        Task<ResultDto<List<DoseUnitDto>>> GetActiveListAsync();
    }
}
