/*
 * Turns a local worklist-added event for an order service into a distributed worklist-item event.
 * It skips events not meant for the worklist. It then loads the order, its patient and the order
 * service, takes the service and modality from cached master data, loads the referring physician,
 * and works out from the coverage plan whether notifications are allowed. These are flattened into
 * one message whose patient name parts are cut from the secondary-language name. The message goes
 * through the outbox and is released only when the current unit of work completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melteria.Masterdata.CoveragePlan;
using Melteria.Ris.Caching;
using Melteria.Ris.DistributedEventArgs;
using Melteria.Ris.LocalEventArgs;
using Melteria.Ris.OrderService;
using Melteria.UserManagement.Patient;
using Melteria.UserManagement.ReferringPhysician;
using Microsoft.Extensions.Logging;
using Volo.Abp.EventBus.Distributed;

namespace Melteria.Ris.Order.EventHandlers;

public class WorklistAddedLocalEventHandler : LocalEventHandlerBase<WorklistAddedLocalEventHandler, OrderServiceWorklistAddedLocalEto>
{
    /// <summary>
    /// StudyUid must be set on the event, because its Value is read unconditionally. Patient age
    /// counts full years and subtracts one when this year's birthday is still ahead. PatientName
    /// joins the first, middle and last words and collapses the doubled space an empty middle
    /// leaves, so a two-word name stays two words. PatientEnglishLastName takes the final word even
    /// when the name has only one.
    /// </summary>
    public override async Task ProcessEventAsync(OrderServiceWorklistAddedLocalEto eventData, string tenantName)
    {
        // Events flagged as not shown on the worklist end here with nothing published.
        if (!eventData.ShowOnWorklist)
        {
            return;
        }

        //Get DistributedEventBus
        var distributedEventBus = LazyServiceProvider.LazyGetRequiredService<IDistributedEventBus>();

        //Get Order Object
        var order = (await LazyServiceProvider.LazyGetRequiredService<IOrderAppService>().GetAsync(eventData.OrderId)).Value;

        //Get Patient Object
        var patient = await LazyServiceProvider.LazyGetRequiredService<IPatientAppService>().GetAsync(order.Patient.Id);

        //Get OrderService Object
        var orderService = (await LazyServiceProvider.LazyGetRequiredService<IOrderServiceAppService>().GetAsync(eventData.OrderServiceId)).Value;

        //Get Service & Master Service Objects
        var cachedMasterdata = LazyServiceProvider.LazyGetRequiredService<ICachedMasterdataService>();
        // The service supplies the modality label and study description, and the modality supplies
        // the machine AE title.
        var service = await cachedMasterdata.GetServiceAsync(orderService.ServiceId);
        var modality = await cachedMasterdata.GetModalityAsync(orderService.ModalityId);

        //Get ReferringPhdysician Object
        var referringPhysician = await LazyServiceProvider.LazyGetRequiredService<IReferringPhysicianAppService>().GetAsync(order.ReferringPhysician.Id);

        // Resolve whether notifications should be sent for this coverage plan.
        // Missing/empty coverage plan or a lookup failure defaults to allowed.
        var notificationAllowed = await ResolveNotificationAllowedAsync(orderService.CoveragePlanId);

        //Publish WorkListItemAddedDistributedEventEto
        await distributedEventBus.PublishAsync(new WorkListItemAddedDistributedEventEto
        {
            DicomStudyId = eventData.DicomStudyId,
            DicomPatientId = eventData.DicomPatientId,
            StudyDate = order.OrderDate,
            OrderId = order.Id,
            OrderServiceId = eventData.OrderServiceId,
            CurrentUser = eventData.CurrentUser,
            AccessionNumber = eventData.AccessionNumber,
            Laterality = eventData.Laterality,
            StudyUid = eventData.StudyUid.Value,
            TenantId = eventData.TenantId,
            Branch = orderService.BranchId,
            Comment = order.Comments,
            Diagnosis = new List<string>(1) { order.Diagnosis },
            ImagesCount = 0,
            InsuranceCompanyName = orderService.ProviderName ?? "",
            IsWorkListItem = true,
            MachineAeTitle = modality.AEtitle,
            Modality = service.ServiceGroupName,
            PatientAge = (DateTime.Today.Year - patient.DateOfBirth.Year - (patient.DateOfBirth.Date.AddYears(DateTime.Today.Year - patient.DateOfBirth.Year) > DateTime.Today ? 1 : 0)).ToString(),
            PatientCode = patient.Code,
            PatientEmail = patient.PatientContactInfoDto.Where(x => x.ContactInfoId == Melteria.ContactInfo.Email).Select(x => x.Value).FirstOrDefault(),
            PatientName = $"{patient.SecondaryLanguageName.Split(' ').FirstOrDefault() ?? string.Empty} {GetMiddleName(patient.SecondaryLanguageName)} {patient.SecondaryLanguageName.Split(' ').Skip(1).LastOrDefault() ?? string.Empty}".Replace("  ", " ").Trim(),
            PatientEnglishFirstName = patient.SecondaryLanguageName.Split(' ').FirstOrDefault() ?? string.Empty,
            PatientEnglishLastName = patient.SecondaryLanguageName.Split(' ').Last(),
            PatientEnglishMiddleName = GetMiddleName(patient.SecondaryLanguageName),
            PatientIdentityNumber = patient.IdentityTypeValue,
            PatientMobile = patient.PatientContactInfoDto.Find(x => x.ContactInfoId == Melteria.ContactInfo.Mobile || x.ContactInfoId == Melteria.ContactInfo.HomePhone)?.Value,
            PatientSex = patient.Gender == Melteria.Gender.Male ? "M" : "F",
            Payed = order.FullyPaid,
            ReadyForDelivery = false,
            NotificationAllowed = notificationAllowed,
            ReferringPhysicianName = referringPhysician.SecondaryLanguageName,
            ReferringPhysicianId = referringPhysician.Id,
            SendDicomToPortal = false,
            SendToPortal = false,
            StudyDescription = service.SecondaryLanguageName,
            ExamDurationInMinutes = orderService.TimeConsumed,
            ExamRoom = orderService.RoomName,
            OrderCode = order.Code,
            PatientTitle = string.IsNullOrWhiteSpace(patient.TitleName) ? string.Empty : patient.TitleName,
            ClinicalNotes = order.ClinicalNotes,
            Priority = order.Priority,
            MedicalAttachedFiles = order.MedicalAttachedFiles?.Select(x => new MedicalAttachedFileDto { FileId = x.Id, FileName = x.Name }).ToList()
        }, useOutbox: true, onUnitOfWorkComplete: true);
    }

    /// <summary>
    /// Returns false only when the plan is found and marked NotificationSkipped. An empty id, a
    /// failed or empty lookup, or a thrown exception all give true, and an exception is logged as a
    /// warning.
    /// </summary>
    private async Task<bool> ResolveNotificationAllowedAsync(Guid coveragePlanId)
    {
        if (coveragePlanId == Guid.Empty)
            return true;

        try
        {
            var result = await LazyServiceProvider.LazyGetRequiredService<ICoveragePlanAppService>().GetAsync(coveragePlanId);
            if (!result.IsFailed && result.Value != null)
            {
                // NotificationSkipped == true means notification should NOT be sent.
                return !result.Value.NotificationSkipped;
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to resolve coverage plan {CoveragePlanId} NotificationSkipped; defaulting to allowed", coveragePlanId);
        }

        // Reached when the lookup failed, returned no value, or threw.
        return true;
    }

    /// <summary>
    /// Returns the words between the first and last of a space-separated name, joined by single
    /// spaces, so "a b c d" yields "b c". Names of one or two words, and blank input, yield an
    /// empty string.
    /// </summary>
    private string GetMiddleName(string fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName))
            return string.Empty;

        var nameParts = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // At least three parts are needed for anything to sit between the first and last.
        if (nameParts.Length > 2)
        {
            // Skip drops the first part and Take(Length - 2) stops before the last, so four parts
            // give two middle ones.
            return string.Join(" ", nameParts.Skip(1).Take(nameParts.Length - 2));
        }

        return string.Empty;
    }
}
