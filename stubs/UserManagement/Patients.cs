// Stand-in for the maker's UserManagement module: patients (read, searched by phone number, weight
// updated), performing and referring physicians, the referring-physician merge event and the
// shared gender and contact enums; read from and written to the in-memory seed ("patients",
// "performingPhysicians", "referringPhysicians").
using Melteria.Stubs;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria
{
    public enum Gender
    {
        Male = 0,
        Female = 1
    }

    public enum ContactInfo
    {
        Mobile = 0,
        HomePhone = 1,
        WorkPhone = 2,
        Email = 3
    }

    /// <summary>
    /// Published by UserManagement when referring physicians are merged into the activated one.
    /// </summary>
    public class MergedReferringPhysicianEto
    {
        public Guid? TenantId { get; set; }
        public Guid ActivatedId { get; set; }
        public string PhysicianName { get; set; }
        public List<Guid> DeActivatedIds { get; set; } = new();
    }
}

namespace Melteria.UserManagement.Patient
{
    public class PatientContactInfoDto
    {
        public ContactInfo ContactInfoId { get; set; }
        public string Value { get; set; }
    }

    public class PatientDto
    {
        public Guid Id { get; set; }
        public Guid? TenantId { get; set; }
        public Guid? UserId { get; set; }
        public string Code { get; set; }
        public string TitleName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string SecondaryLanguageName { get; set; }
        public Gender Gender { get; set; }
        public DateTime DateOfBirth { get; set; }
        public string IdentityTypeValue { get; set; }
        public string Weight { get; set; }
        public string WaistSize { get; set; }
        public List<PatientContactInfoDto> PatientContactInfoDto { get; set; } = new();
    }

    public class GetPatientListDto : PagedAndSortedResultRequestDto
    {
        public string PhoneNumber { get; set; }
    }

    public class UpdatePatientWeightDto
    {
        public decimal Weight { get; set; }
    }

    public interface IPatientAppService : IApplicationService
    {
        Task<PatientDto> GetAsync(Guid id);

        Task<PagedResultDto<PatientDto>> GetListAsync(GetPatientListDto input);

        Task UpdateWeightAsync(Guid id, UpdatePatientWeightDto input);
    }

    public class PatientAppService : ApplicationService, IPatientAppService
    {
        private static readonly ContactInfo[] Phones = { ContactInfo.Mobile, ContactInfo.HomePhone, ContactInfo.WorkPhone };

        private readonly SeedStore _store;

        public PatientAppService(SeedStore store)
        {
            _store = store;
        }

        private List<PatientDto> Patients => _store.List<PatientDto>("patients");

        public Task<PatientDto> GetAsync(Guid id)
        {
            return Task.FromResult(Find(id));
        }

        /// <summary>
        /// Patients with a phone number (mobile, home or work) that contains the given digits,
        /// ignoring spaces, dashes and a leading "+"; paged, total over all matches.
        /// </summary>
        public Task<PagedResultDto<PatientDto>> GetListAsync(GetPatientListDto input)
        {
            var digits = Digits(input.PhoneNumber);
            var patients = Patients
                .Where(p => string.IsNullOrEmpty(digits) || p.PatientContactInfoDto.Any(c =>
                    Phones.Contains(c.ContactInfoId) && Digits(c.Value).Contains(digits)))
                .OrderBy(p => p.FirstName).ThenBy(p => p.LastName);
            return Task.FromResult(patients.ToPage(input));
        }

        /// <summary>
        /// Stores the weight in kilograms as the invariant text the patient record keeps.
        /// </summary>
        public Task UpdateWeightAsync(Guid id, UpdatePatientWeightDto input)
        {
            var patient = Find(id);
            lock (patient)
            {
                patient.Weight = input.Weight.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            return Task.CompletedTask;
        }

        private PatientDto Find(Guid id)
        {
            return Patients.FirstOrDefault(p => p.Id == id)
                   ?? throw new Volo.Abp.Domain.Entities.EntityNotFoundException(typeof(PatientDto), id);
        }

        private static string Digits(string value) => new((value ?? string.Empty).Where(char.IsDigit).ToArray());
    }
}

namespace Melteria.UserManagement.PerformingPhysician
{
    public class PerformingPhysicianDto
    {
        public Guid Id { get; set; }
        public Guid? TenantId { get; set; }
        public string PerformingPhysicianName { get; set; }
        public List<Guid> ProcedureServiceIds { get; set; } = new();
    }

    public interface IPerformingPhysicianAppService : IApplicationService
    {
        Task<PerformingPhysicianDto> GetAsync(Guid id);
    }

    public class PerformingPhysicianAppService : ApplicationService, IPerformingPhysicianAppService
    {
        private readonly SeedStore _store;

        public PerformingPhysicianAppService(SeedStore store)
        {
            _store = store;
        }

        public Task<PerformingPhysicianDto> GetAsync(Guid id)
        {
            return Task.FromResult(_store.List<PerformingPhysicianDto>("performingPhysicians").FirstOrDefault(p => p.Id == id)
                                   ?? throw new Volo.Abp.Domain.Entities.EntityNotFoundException(typeof(PerformingPhysicianDto), id));
        }
    }
}

namespace Melteria.UserManagement.ReferringPhysician
{
    public class ReferringPhysicianDto
    {
        public Guid Id { get; set; }
        public Guid? TenantId { get; set; }
        public string Name { get; set; }
        public string SecondaryLanguageName { get; set; }
    }

    public interface IReferringPhysicianAppService : IApplicationService
    {
        Task<ReferringPhysicianDto> GetAsync(Guid id);
    }

    public class ReferringPhysicianAppService : ApplicationService, IReferringPhysicianAppService
    {
        private readonly SeedStore _store;

        public ReferringPhysicianAppService(SeedStore store)
        {
            _store = store;
        }

        public Task<ReferringPhysicianDto> GetAsync(Guid id)
        {
            return Task.FromResult(_store.List<ReferringPhysicianDto>("referringPhysicians").FirstOrDefault(p => p.Id == id)
                                   ?? throw new Volo.Abp.Domain.Entities.EntityNotFoundException(typeof(ReferringPhysicianDto), id));
        }
    }
}
