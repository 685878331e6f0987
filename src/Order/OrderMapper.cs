/*
 * Static extension methods that convert between order entities and value objects, the DTOs
 * returned to callers, and the args objects passed to order and reservation operations. Outbound
 * mappers such as ToOrderDto, ToOrderMoneyDto and ToOrderInvoiceDto read an entity and derive
 * payment fields. Inbound mappers turn request DTOs into create, update and reservation inputs.
 * Small converters for value objects, provider documents, extra inputs and payments are reused by
 * the larger mappers, so changing one changes every caller. The class keeps no state. Several
 * mappers dereference nested members such as OrderMoney, Patient and collections without null
 * checks, so callers must pass fully loaded objects.
 */
using Melteria.Masterdata.Enums;
using Melteria.Ris.Args.Order;
using Melteria.Ris.Enums;
using Melteria.Ris.OrderService;
using Melteria.Ris.Reservation;
using Melteria.Ris.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using Volo.Abp.Domain.Entities;

namespace Melteria.Ris.Order
{
    public static class OrderMapper
    {
        /// <summary>
        /// Copies the scalar fields, derives fullPaid, remainingAmount and paymentStatus from
        /// OrderMoney, and maps each nested collection through the converters below. Patient and
        /// Services are read without null checks, so either being null throws. The optional
        /// collections and the cancellation reason use null-conditional access, so a missing one
        /// becomes null in the DTO, not an empty list.
        /// </summary>
        public static OrderDto ToOrderDto(this OrderEntity source)
        {
            var id = source.Id;
            var code = source.Code;
            var orderDate = source.OrderDate;
            var patient = ToOrderValueObjectWithCodeDto(source.Patient);
            // The VIP flag is read from the patient value object, while ToCreateOrderArgs takes it
            // from a separate VipPatient field on the request.
            var vipPatient = source.Patient.IsVip;
            var referringPhysician = ToOrderValueObjectDto(source.ReferringPhysician);
            var diagnosis = source.Diagnosis;
            var comments = source.Comments;
            var clinicalNotes = source.ClinicalNotes;
            var pendingApproval = source.PendingApproval;
            var urgentRequest = source.UrgentRequest;
            var skipSMS = source.SkipSMS;

            // The lifted comparison is true only when OrderMoney exists and the remaining amount
            // is exactly zero. With remaining 0 it gives true, with remaining 10 it gives false,
            // and with OrderMoney null it gives false because null == 0 is false.
            bool fullPaid = source.OrderMoney?.RemainingAmount.Amount == 0;
            // Falls back to zero when the order has no money data. This field alone cannot tell
            // that case from "nothing remaining"; paymentStatus reports Unknown for it.
            decimal remainingAmount = source.OrderMoney?.RemainingAmount.Amount ?? Decimal.Zero;

            // The cases are checked in order. No money gives Unknown. Remaining at or below zero
            // gives Paid. Remaining below the net total gives PartiallyPaid. Anything else gives
            // Unknown. With a net total of 100: remaining 0 gives Paid, remaining 40 gives
            // PartiallyPaid, remaining 100 gives Unknown.
            var paymentStatus = source.OrderMoney == null
                ? OrderPaymentStatusEnum.Unknown
                : source.OrderMoney.RemainingAmount.Amount <= Decimal.Zero
                ? OrderPaymentStatusEnum.Paid
                : source.OrderMoney.RemainingAmount.Amount < source.OrderMoney.OrderNetTotal.Amount
                ? OrderPaymentStatusEnum.PartiallyPaid
                : OrderPaymentStatusEnum.Unknown;

            var patientClass = source.PatientClass;
            var priority = source.Priority;
            var status = source.Status;

            // Only ids, names and the reservation id are carried for each service, not prices or
            // statuses. ToList materializes the projection, so the DTO holds a list and not a
            // deferred query over the entity's collection.
            var services = source.Services.Select(os => new OrderServiceValueObjectDto(
                os.OrderId,
                os.OrderServiceId,
                os.BranchId,
                os.BranchName,
                os.RoomId,
                os.RoomName,
                os.ModalityId,
                os.ModalityName,
                os.ServiceId,
                os.ServiceName,
                os.ProviderName,
                os.ReservationId
            )).ToList();

            // A null cancellation reason stays null through the null-conditional call.
            var cancellationReason = source.CancellationReason?.ToCancellationReasonDto();

            // Both file kinds map to the same id/name DTO through the FileId/FileName overloads
            // below.
            var attachedFiles = source.AttachedFiles?.Select(s => ToOrderValueObjectDto(s)).ToList();
            var medicalAttachedFiles = source.MedicalAttachedFiles?.Select(s => ToOrderValueObjectDto(s)).ToList();

            // Provider documents and extra inputs go through ToOrderProviderDocumentDto and
            // ToOrderProviderExtraInputDto; null collections stay null.
            var providerDocuments = source.ProviderDocuments?.Select(s => ToOrderProviderDocumentDto(s)).ToList();
            var providerExtraInputs = source.ProviderExtraInputs?.Select(s => ToOrderProviderExtraInputDto(s)).ToList();

            // The arguments are positional, so their order must match the OrderDto constructor
            // exactly. Several neighbours share a type (the bools, the strings), so a swap would
            // still compile.
            return new OrderDto(
                id,
                code,
                orderDate,
                patient,
                vipPatient,
                referringPhysician,
                diagnosis,
                comments,
                clinicalNotes,
                pendingApproval,
                urgentRequest,
                skipSMS,
                fullPaid,
                remainingAmount,
                paymentStatus,
                patientClass,
                priority,
                status,
                services,
                cancellationReason,
                attachedFiles,
                medicalAttachedFiles,
                providerDocuments,
                providerExtraInputs);
        }

        /// <summary>
        /// Reads OrderMoney and OrderPayments directly, so an order without money data throws here,
        /// although ToOrderDto tolerates it. The line-item discount is the sum of each line's
        /// discount amount. For example, lines discounted 5 and 7.5 give 12.5, and an empty line
        /// list sums to 0. The extra discount is reported beside it and is not added in.
        /// </summary>
        public static OrderMoneyDto ToOrderMoneyDto(this OrderEntity source)
        {
            return new OrderMoneyDto
            (
                 source.OrderMoney.OrderTotalSales.Amount,
                 source.OrderMoney.OrderInsuranceTotalAmount.Amount,
                 source.OrderMoney.OrderPatientNetTotalAmount.Amount,
                 source.OrderMoney.OrderServiceLineItems.Sum(s => s.Discount.Value.Amount),
                 source.OrderMoney.ExtraDiscount.Value.Amount,
                 source.OrderMoney.OrderNetTotal.Amount,
                 source.OrderMoney.PaidAmount.Amount,
                 source.OrderMoney.RemainingAmount.Amount,
                 source.OrderPayments.Select(p => p.ToOrderPaymentsDto()).ToArray()
             );
        }

        /// <summary>
        /// A field-for-field positional copy from query args into a flat row DTO. The order must
        /// match the constructor, since many neighbouring parameters are strings or bools that
        /// would still compile if swapped.
        /// </summary>
        public static OrderServiceDirDto ToOrderServiceDirDto(this OrderServiceDirArgs source)
        {
            return new OrderServiceDirDto(
                source.Id,
                source.OrderId,
                source.OrderCode,
                source.BranchName,
                source.RoomName,
                source.ModalityName,
                source.ServiceName,
                source.ProviderName,
                source.CoveragePlanName,
                source.PatientName,
                source.PatientCode,
                source.IsVip,
                source.FullPaid,
                source.CreationTime,
                source.ServiceDate,
                source.ShowOnWorklist,
                source.SuspendJobOrder,
                source.Status,
                source.StartDate,
                source.EndDate
            );
        }

        /// <summary>
        /// Reports TotalDiscount and OrderPatientTotalAmount, which are different members from the
        /// per-line discount sum and OrderPatientNetTotalAmount used in ToOrderMoneyDto. It
        /// requires non-null OrderMoney and Patient.
        /// </summary>
        public static OrderInvoiceDto ToOrderInvoiceDto(this OrderEntity source)
        {
            return new OrderInvoiceDto(
                source.Id,
                source.Code,
                source.OrderDate,
                source.Patient.ToOrderValueObjectWithCodeDto(),
                source.OrderMoney.TotalDiscount.Amount,
                source.OrderMoney.OrderTotalSales.Amount,
                source.OrderMoney.OrderNetTotal.Amount,
                source.OrderMoney.OrderPatientTotalAmount.Amount,
                source.Priority,
                source.Status
            );
        }

        /// <summary>
        /// Builds an add-services request from the existing order's flags, extra inputs, documents
        /// and money, plus the new services from the caller. The services list is assigned by
        /// reference. Unlike ToOrderDto, ProviderExtraInputs and ProviderDocuments are read without
        /// null-conditional access, so a null collection throws.
        /// </summary>
        public static AddOrderServiceDto ToAddOrderServiceDto(this OrderEntity source, List<CreateOrderServiceDto> services)
        {
            return new AddOrderServiceDto()
            {
                PendingApproval = source.PendingApproval,
                UrgentRequest = source.UrgentRequest,
                SkipSMS = source.SkipSMS,

                OrderProviderExtraInput = source.ProviderExtraInputs.Select(x => x.ToOrderProviderExtraInputDto()).ToList(),
                OrderProviderDocuments = source.ProviderDocuments.Select(s => s.ToOrderProviderDocumentDto()).ToList(),

                Services = services,

                OrderMoney = new OrderMoneyDto
                (
                      source.OrderMoney.OrderTotalSales.Amount,
                      source.OrderMoney.OrderInsuranceTotalAmount.Amount,
                      source.OrderMoney.OrderPatientNetTotalAmount.Amount,
                      source.OrderMoney.OrderServiceLineItems.Sum(l => l.Discount.Value.Amount),
                      source.OrderMoney.ExtraDiscount.Value.Amount,
                      source.OrderMoney.OrderNetTotal.Amount,
                      source.OrderMoney.PaidAmount.Amount,
                      source.OrderMoney.RemainingAmount.Amount,
                      source.OrderPayments.Select(l => l.ToOrderPaymentsDto()).ToArray()
                )
            };
        }

        /// <summary>
        /// A one-to-one copy of the list filters. A filter added to OrderGetListDto but not copied
        /// here is dropped from the query args.
        /// </summary>
        public static OrderCreateFilteredQueryArgs ToOrderCreateFilteredQueryArgs(this OrderGetListDto source)
        {
            return new()
            {
                PatientId = source.PatientId,
                ReferringPhysicianId = source.ReferringPhysicianId,
                RoomId = source.RoomId,
                ModalityId = source.ModalityId,
                BranchId = source.BranchId,
                OrderCode = source.OrderCode,
                PatientCode = source.PatientCode,
                PatientName = source.PatientName,
                OrderDateFrom = source.OrderDateFrom,
                OrderDateTo = source.OrderDateTo,
                Status = source.Status,
                Priority = source.Priority,
                ServiceId = source.ServiceId,
                ProviderId = source.ProviderId,
                CoveragePlanId = source.CoveragePlanId,
                ExtraInputId = source.ExtraInputId,
                DDLOptionId = source.DDLOptionId
            };
        }

        /// <summary>
        /// Maps only the documents and the three flags; AddedServices and ProviderExtraInputs keep
        /// their defaults. Each document is stamped with the orderId argument, not with an id from
        /// the DTO.
        /// </summary>
        public static UpdateOrderServiceDataArgs ToUpdateOrderServiceDataArgs(this UpdateOrderServiceDataDto source, Guid orderId)
        {
            return new UpdateOrderServiceDataArgs()
            {
                ProviderDocuments = source.OrderProviderDocuments?.Select(x => x.ToOrderProviderDocumentArgs(orderId)).ToList(),
                PendingApproval = source.PendingApproval,
                UrgentRequest = source.UrgentRequest,
                SkipSMS = source.SkipSMS
            };
        }

        /// <summary>
        /// AddedServices comes from already created service entities, so it carries their generated
        /// ids. addedServices is dereferenced without a check, so it must be non-null; an empty
        /// list gives empty AddedServices. Extra inputs and documents are stamped with orderId and
        /// stay null when absent.
        /// </summary>
        public static UpdateOrderServiceDataArgs ToUpdateOrderServiceDataArgs(this AddOrderServiceDto source, Guid orderId, List<OrderServiceEntity> addedServices)
        {
            return new UpdateOrderServiceDataArgs()
            {
                AddedServices = addedServices.Select(os => os.ToOrderServiceValueObjectArgs()).ToList(),
                ProviderExtraInputs = source.OrderProviderExtraInput?.Select(e => e.ToCreateUpdateOrderProviderExtraInputArgs(orderId)).ToList(),
                ProviderDocuments = source.OrderProviderDocuments?.Select(x => x.ToOrderProviderDocumentArgs(orderId)).ToList(),
                PendingApproval = source.PendingApproval,
                UrgentRequest = source.UrgentRequest,
                SkipSMS = source.SkipSMS
            };
        }

        public static UpdateOrderVisitInfoArgs ToUpdateOrderVisitInfoArgs(this UpdateOrderVisitInfoDto source)
        {
            // A missing referring physician stays null; otherwise only its id and name are copied
            // into the args.
            var referringPhysician = source.ReferringPhysician != null
                ? new OrderValueObjectArgs(source.ReferringPhysician.Id, source.ReferringPhysician.Name)
                : null;

            return new UpdateOrderVisitInfoArgs()
            {
                Priority = source.Priority,
                PatientClass = source.PatientClass,
                Diagnosis = source.Diagnosis,
                Comments = source.Comments,
                ClinicalNotes = source.ClinicalNotes,
                ReferringPhysician = referringPhysician
            };
        }

        /// <summary>
        /// Null input gives null and an empty collection gives an empty list, so callers can tell
        /// "not sent" from "sent empty".
        /// </summary>
        public static ICollection<OrderValueObjectArgs>? ToOrderValueObjectArgsList(this ICollection<OrderValueObjectDto>? source)
        {
            return source?.Select(s => s.ToOrderValueObjectArgs()).ToList();
        }

        /// <summary>
        /// The same id is the new order's Id and the OrderId stamped on every provider document and
        /// extra input, so those rows point at the order before it is stored. Patient and
        /// ReferringPhysician are converted without null-conditional access, so a null for either
        /// throws inside the converter when it reads source.Id. userShiftId is passed through and
        /// may be null.
        /// </summary>
        public static CreateOrderArgs ToCreateOrderArgs(this CreateUpdateOrderDto source, Guid id, Guid? userShiftId)
        {
            return new()
            {
                Id = id,
                Patient = source.Patient.ToOrderValueObjectWithCodeArgs(),
                VipPatient = source.VipPatient,
                ReferringPhysician = source.ReferringPhysician.ToOrderValueObjectArgs(),
                OrderDate = source.OrderDate,
                Priority = source.Priority,
                PatientClass = source.PatientClass,
                PendingApproval = source.PendingApproval,
                UrgentRequest = source.UrgentRequest,
                SkipSMS = source.SkipSMS,
                Diagnosis = source.Diagnosis,
                Comments = source.Comments,
                ClinicalNotes = source.ClinicalNotes,

                AttachedFiles = source.AttachedFiles?.Select(s => s.ToOrderValueObjectArgs()).ToList(),
                MedicalAttachedFiles = source.MedicalAttachedFiles?.Select(s => s.ToOrderValueObjectArgs()).ToList(),
                ProviderDocuments = source.OrderProviderDocuments?.Select(x => x.ToOrderProviderDocumentArgs(id)).ToList(),
                ProviderExtraInputs = source.OrderProviderExtraInput?.Select(x => x.ToCreateUpdateOrderProviderExtraInputArgs(id)).ToList(),
                UserShiftId = userShiftId
            };
        }

        /// <summary>
        /// Patient keeps its code; the other value objects below reduce to an id/name pair.
        /// </summary>
        public static OrderValueObjectWithCodeDto ToOrderValueObjectWithCodeDto(this OrderPatientValueObject source)
        {
            return new(source.Id, source.Name, source.Code);
        }

        public static OrderValueObjectDto ToOrderValueObjectDto(this OrderReferringPhysicianValueObject source)
        {
            return new(source.Id, source.Name);
        }

        /// <summary>
        /// The file's FileId and FileName become the DTO's Id and Name, so the DTO does not record
        /// which file kind it came from.
        /// </summary>
        public static OrderValueObjectDto ToOrderValueObjectDto(this OrderAttachedFileValueObject source)
        {
            return new(source.FileId, source.FileName);
        }

        public static OrderValueObjectDto ToOrderValueObjectDto(this OrderMedicalAttachedFileValueObject source)
        {
            return new(source.FileId, source.FileName);
        }

        /// <summary>
        /// The reverse direction: id/name DTOs become args for create and update operations.
        /// </summary>
        public static OrderValueObjectArgs ToOrderValueObjectArgs(this OrderValueObjectDto source)
        {
            return new OrderValueObjectArgs(source.Id, source.Name);
        }

        public static OrderValueObjectWithCodeArgs ToOrderValueObjectWithCodeArgs(this OrderValueObjectWithCodeDto source)
        {
            return new OrderValueObjectWithCodeArgs(source.Id, source.Name, source.Code);
        }

        /// <summary>
        /// Copies the service fields and fills the notification fields, which the input lacks, with
        /// the same fixed values for every service. The positional constructor call must keep this
        /// argument order.
        /// </summary>
        public static ReservationServiceCreateUpdateDto ToReservationServiceCreateUpdateDto(this CreateOrderServiceDto source)
        {
            var roomId = source.RoomId;
            var roomName = source.RoomName;
            var providerId = source.ProviderId;
            var providerName = source.ProviderName;
            var coveragePlanId = source.CoveragePlanId;
            var coveragePlanName = source.CoveragePlanName;
            var coveragePlanServiceId = source.CoveragePlanServiceId;
            var serviceId = source.ServiceId;
            var serviceName = source.ServiceName;
            var insurancePrice = source.InsurancePrice;
            var patientPrice = source.PatientPrice;
            var salesTotal = source.SalesTotal;
            var requiredPerformingPhysician = source.RequiredPerformingPhysician;
            var timeConsumed = source.TimeConsumed;
            var refundable = source.Refundable;
            var refundablePercentage = source.RefundablePercentage;
            var performingPhysicianId = source.PerformingPhysicianId;
            var performingPhysicianName = source.PerformingPhysicianName;
            //not included in CreateOrderServiceDto
            var notificationDays = (decimal?)0;
            // All three notification setting names are null for every service mapped here.
            string roomNotificationSettingsName = null;
            string referringPhysicianNotificationSettingsName = null;
            string doctorNotificationSettingsName = null;
            // A fixed value assigned to every mapped service, whatever the input holds.
            var notificationSettingsId = 1;

            return new
            (
                roomId,
                roomName,
                providerId,
                providerName,
                coveragePlanId,
                coveragePlanName,
                coveragePlanServiceId,
                serviceId,
                serviceName,
                insurancePrice,
                patientPrice,
                salesTotal,
                requiredPerformingPhysician,
                timeConsumed,
                refundable,
                refundablePercentage,
                notificationDays,
                roomNotificationSettingsName,
                referringPhysicianNotificationSettingsName,
                doctorNotificationSettingsName,
                notificationSettingsId,
                performingPhysicianId,
                performingPhysicianName
            );
        }

        /// <summary>
        /// Goes through the value object's Create factory instead of a constructor. The three
        /// fields match ToCancellationReasonDto, so a DTO to value object to DTO round trip keeps
        /// ReasonId, ReasonText and Comment.
        /// </summary>
        public static OrderCancellationReasonValueObject ToOrderCancellationReasonValueObject(this CancellationReasonDto source)
        {
            return OrderCancellationReasonValueObject.Create(source.ReasonId, source.ReasonText, source.Comment);
        }

        public static CancellationReasonDto ToCancellationReasonDto(this OrderCancellationReasonValueObject source)
        {
            return new CancellationReasonDto(source.ReasonId, source.ReasonText, source.Comment);
        }

        /// <summary>
        /// Copies the same three fields from the order-level reason into the service-level reason
        /// type.
        /// </summary>
        public static OrderServiceCancellationReasonValueObject ToOrderServiceCancellationReasonValueObject(this OrderCancellationReasonValueObject source)
        {
            return OrderServiceCancellationReasonValueObject.Create(source.ReasonId, source.ReasonText, source.Comment);
        }

        /// <summary>
        /// The order id, branch, room and modality are read through nested objects, so any of them
        /// being null throws. source.Id becomes the order service id. There are 21 positional
        /// arguments whose order must match the constructor.
        /// </summary>
        public static OrderServiceValueObjectArgs ToOrderServiceValueObjectArgs(this OrderServiceEntity source)
        {
            return new OrderServiceValueObjectArgs(
                 source.Order.OrderId,
                 source.Id,
                 source.Branch.Id,
                 source.Branch.Name,
                 source.Room.Id,
                 source.Room.Name,
                 source.Modality.Id,
                 source.Modality.Name,
                 source.ServiceId,
                 source.ServiceName,
                 source.ProviderId,
                 source.ProviderName,
                 source.CoveragePlanId,
                 source.CoveragePlanName,
                 source.SuspendJobOrder,
                 source.ShowOnWorklist,
                 source.AutoGeneratedClaim,
                 source.OrderServiceStatus,
                 source.ReservationId,
                 source.StartProcedureDate,
                 source.EndProcedureDate);
        }

        /// <summary>
        /// Id is kept so that ToCreateUpdateOrderProviderExtraInputArgs can carry it back when the
        /// DTO returns in an update.
        /// </summary>
        public static OrderProviderExtraInputDto ToOrderProviderExtraInputDto(this OrderProviderExtraInputEntity source)
        {
            return new OrderProviderExtraInputDto()
            {
                Id = source.Id,
                ExtraInputId = source.ExtraInputId,
                ProviderId = source.ProviderId,
                ProviderName = source.ProviderName,
                FieldName = source.FieldName,
                FieldType = source.FieldType,
                IsHidden = source.IsHidden,
                SelectedOptionId = source.SelectedOptionId,
                SelectedOptionValue = source.SelectedOptionValue
            };
        }

        /// <summary>
        /// UploadedDocumentId and UploadedDocumentName are renamed to UploadedFileId and
        /// UploadedFileName. OrderId always comes from the argument, not from the DTO.
        /// </summary>
        public static OrderProviderDocumentArgs ToOrderProviderDocumentArgs(this OrderProviderDocumentDto source, Guid orderId)
        {
            return new OrderProviderDocumentArgs()
            {
                OrderId = orderId,
                CoveragePlanId = source.CoveragePlanId,
                CoveragePlanName = source.CoveragePlanName,
                Text = source.Text,
                Description = source.Description,
                DocumentId = source.DocumentId,
                UploadedFileId = source.UploadedDocumentId,
                UploadedFileName = source.UploadedDocumentName,
                Required = source.Required,
                Checked = source.Checked
            };
        }

        /// <summary>
        /// Id and orderId are passed through, so an existing extra input keeps its id through an
        /// update.
        /// </summary>
        public static CreateUpdateOrderProviderExtraInputArgs ToCreateUpdateOrderProviderExtraInputArgs(this OrderProviderExtraInputDto source, Guid orderId)
        {
            return new CreateUpdateOrderProviderExtraInputArgs()
            {
                Id = source.Id,
                OrderId = orderId,
                ProviderId = source.ProviderId,
                ProviderName = source.ProviderName,
                ExtraInputId = source.ExtraInputId,
                FieldName = source.FieldName,
                FieldType = source.FieldType,
                IsHidden = source.IsHidden,
                SelectedOptionId = source.SelectedOptionId,
                SelectedOptionValue = source.SelectedOptionValue
            };
        }

        /// <summary>
        /// The constructor takes DocumentId before Required and Checked, and the uploaded file
        /// fields last; the positional order must match.
        /// </summary>
        public static OrderProviderDocumentDto ToOrderProviderDocumentDto(this OrderProviderDocumentValueObject source)
        {
            return new OrderProviderDocumentDto
            (
                source.CoveragePlanId,
                source.CoveragePlanName,
                source.Text,
                source.Description,
                source.DocumentId,
                source.Required,
                source.Checked,
                source.UploadedFileId,
                source.UploadedFileName
            );
        }

        /// <summary>
        /// Payment method and currency are sent as the text from their ToString calls, while the
        /// amount stays numeric.
        /// </summary>
        public static OrderPaymentsDto ToOrderPaymentsDto(this OrderPaymentEntity source)
        {
            return new()
            {
                Type = source.PaymentMethod.ToString(),
                CurrencyCode = source.Amount.Currency.ToString(),
                Amount = source.Amount.Amount
            };
        }

        /// <summary>
        /// A plain copy of the log entry fields, including who acted, the action and its creation
        /// time.
        /// </summary>
        public static OrderLogDto ToOrderLogDto(this OrderLog source)
        {
            return new OrderLogDto(
                source.OrderId,
                source.CreatorId,
                source.UserName,
                source.FullName,
                source.Action,
                source.ActionDescription,
                source.CreationTime
            );
        }

        /// <summary>
        /// Builds a single reservation for all of the given services, with patient data from the
        /// order's patient value object. The branch is taken from the first service only; later
        /// services' branches are not read.
        /// </summary>
        public static CreateUpdateReservationDto ToCreateUpdateReservationDto(
            this ICollection<CreateOrderServiceDto> source,
            OrderPatientValueObject patient,
            DateTime? orderDate = null, 
            bool confirmScheduleOverride = false)
        {
            // Materialized once so the branch lookup and the service mapping read the same list.
            var services = source.ToList();
            // With no order date, the reservation date is the current UTC time at mapping, not the
            // order's stored date.
            var reservationDate = orderDate ?? DateTime.UtcNow;

            // Comment is set to an empty string, not left null. Each service goes through
            // ToReservationServiceCreateUpdateDto, so each gets the fixed notification values.
            var dto = new CreateUpdateReservationDto()
            {
                ConfirmScheduleOverride = confirmScheduleOverride,
                PatientId = patient.Id,
                PatientName = patient.Name,
                VipPatient = patient.IsVip,
                PatientCode = patient.Code,
                BranchId = services.FirstOrDefault().BranchId,
                BranchName = services.FirstOrDefault().BranchName,
                ReservationDate = reservationDate,
                Services = services.Select(s => s.ToReservationServiceCreateUpdateDto()).ToList(),
                Comment = string.Empty
            };

            return dto;
        }
    }
}
