/*
 * Answers call-center lookups for patients. It finds patients by phone number, adding each one's
 * most recent order date, and it reads how much a patient owes from the general ledger account
 * keyed by the patient id. Results are wrapped in FluentResults and converted to ResultDto, so
 * failures travel as values rather than as thrown exceptions. The phone lookup leaves matching and
 * paging to the patient service. It then makes one batched call to the order manager for every
 * patient on the page, instead of one call per patient.
 */
namespace Melteria.Ris;

using Melteria.Ris.CallCenterIntegration;
using Melteria.Ris.Order;
using Melteria.Ris.Reservation;
using Melteria.Shared.Common;
using Melteria.UserManagement.Patient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

public class CallCenterIntegrationAppService : ApplicationService, ICallCenterIntegrationAppService
{
    private readonly IPatientAppService _patientAppService;
    private readonly IOrderAppService _orderAppService;
    private readonly IOrderManager _orderManager;
    private readonly Volo.Abp.Domain.Repositories.IRepository<OrderService.OrderServiceEntity, Guid> _orderServiceRepository;
    private readonly Volo.Abp.Domain.Repositories.IRepository<ReservationEntity, Guid> _reservationRepository;
    private readonly AbpEx.GeneralLedger.Account.IAccountAppService _accountAppService;

    public CallCenterIntegrationAppService(
        IPatientAppService patientAppService,
        IOrderAppService orderAppService,
        IOrderManager orderManager,
        Volo.Abp.Domain.Repositories.IRepository<OrderService.OrderServiceEntity, Guid> orderServiceRepository,
        Volo.Abp.Domain.Repositories.IRepository<ReservationEntity, Guid> reservationRepository,
        AbpEx.GeneralLedger.Account.IAccountAppService accountAppService)
    {
        _patientAppService = patientAppService;
        _orderAppService = orderAppService;
        _orderManager = orderManager;
        _orderServiceRepository = orderServiceRepository;
        _reservationRepository = reservationRepository;
        _accountAppService = accountAppService;
    }

    public async Task<ResultDto<PagedResultDto<RelatedPatientIntegrationDto>>> GetRelatedPatientsAsync(GetRelatedPatientsDto input)
    {
        // A blank or whitespace phone number returns an empty page with total 0, rather than
        // calling the patient service with no phone filter.
        if (string.IsNullOrWhiteSpace(input.PhoneNumber))
            return FluentResults.Result.Ok(new PagedResultDto<RelatedPatientIntegrationDto>(0, new List<RelatedPatientIntegrationDto>())).ToResultDto();

        // The phone number is trimmed before matching. A page size of zero or less falls back to
        // 50, and SkipCount is passed through unchanged.
        var patients = await _patientAppService.GetListAsync(new GetPatientListDto 
        { 
            PhoneNumber = input.PhoneNumber.Trim(),
            MaxResultCount = input.MaxResultCount > 0 ? input.MaxResultCount : 50,
            SkipCount = input.SkipCount
        });

        if (patients.Items.Count == 0)
            return FluentResults.Result.Ok(new PagedResultDto<RelatedPatientIntegrationDto>(0, new List<RelatedPatientIntegrationDto>())).ToResultDto();

        // Batch fetch latest order dates without multiple repository roundtrips
        var patientIds = patients.Items.Select(x => x.Id).ToList();
        var latestOrderDates = await _orderManager.GetLatestOrderDatesByPatientIdsAsync(patientIds);
        // A patient with no entry in the returned dictionary gets a null LatestVisitDate. Dates
        // are formatted as yyyy-MM-dd. Trimming the joined name drops the separating space when
        // one part is empty, so FirstName "Sam" with an empty LastName gives "Sam".
        var items = patients.Items.Select(p => new RelatedPatientIntegrationDto
        {
            Id = p.Id,
            Name = ($"{p.FirstName} {p.LastName}").Trim(),
            Gender = p.Gender.ToString(),
            PatientCode = p.Code,
            DateOfBirth = p.DateOfBirth.ToString("yyyy-MM-dd"),
            LatestVisitDate = latestOrderDates.TryGetValue(p.Id, out var date) ? date.ToString("yyyy-MM-dd") : null
        }).ToList();

        // TotalCount comes from the patient query, not from this page's size, so callers can page
        // through every match.
        return FluentResults.Result.Ok(new PagedResultDto<RelatedPatientIntegrationDto>(patients.TotalCount, items)).ToResultDto();
    }

    /// <summary>
    /// Returns the amount owed as a positive number. It returns null when nothing is owed, when the
    /// id is empty, or when the account lookup reports failure. Only a thrown exception produces a
    /// failed result.
    /// </summary>
    public async Task<ResultDto<decimal?>> GetPatientDueAmountAsync(Guid patientId)
    {
        if (patientId == Guid.Empty)
            return FluentResults.Result.Ok<decimal?>(null).ToResultDto();
        try
        {
            // The account is looked up, or created if it is absent, by the patient id string under
            // the PatientAccount type.
            var accountResult = await _accountAppService.GetOrCreateByIdentifierAsync(patientId.ToString(), null, null, "PatientAccount");
            if (!accountResult.IsSuccess || accountResult.Value == null)
            {
                Logger.LogWarning("Failed to get patient account for {PatientId}: {Errors}", patientId, string.Join(", ", accountResult.Errors));
                return FluentResults.Result.Ok<decimal?>(null).ToResultDto();
            }
            var balance = accountResult.Value.Balance;
            // A negative balance means the patient owes money, so -120.50 gives 120.50. A balance
            // of 0 or 30 gives 0, which is then reported as null.
            var dueAmount = balance < 0 ? Math.Abs(balance) : 0;
            return FluentResults.Result.Ok<decimal?>(dueAmount > 0 ? dueAmount : null).ToResultDto();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to get patient due amount from ledger for {PatientId}", patientId);
            return FluentResults.Result.Fail<decimal?>("Failed to get due amount: " + ex.Message).ToResultDto();
        }
    }

    public Task<ResultDto> SendPaymentLinkAsync(Guid patientId)
    {
        return Task.FromResult(FluentResults.Result.Ok().ToResultDto());
    }

}
