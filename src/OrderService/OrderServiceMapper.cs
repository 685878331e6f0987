/*
 * Static extension methods that copy data between order-service entities, DTOs and the Args types
 * used by the domain layer, in both directions. Most are field-by-field copies. Two contain logic:
 * the create-args builder takes the values the DTO lacks from its caller and replaces a missing
 * patient id with an empty Guid. The entity-list-to-create-DTO conversion joins each entity to a
 * price line item by service id. Cancellation reasons convert between DTO and value object both
 * ways.
 */
using Melteria.Ris.Enums;
using Melteria.Ris.Shared;
using Melteria.RequestsPortal.ApprovalRequests;

namespace Melteria.Ris.OrderService;

public static class OrderServiceMapper
{
    /// <summary>
    /// Flattens the nested Order, Branch, Room and Modality references into id and name pairs, so
    /// those must be non-null. A missing performing physician or cancellation reason simply maps to
    /// null fields. Arguments are positional, so their order must match the OrderServiceDto
    /// constructor.
    /// </summary>
    public static OrderServiceDto ToOrderServiceDto(this OrderServiceEntity source)
    {
        return new OrderServiceDto(
             source.Id,
             source.Order.OrderId,
             source.Order.OrderCode,
             source.ReservationId,
             source.Branch.Id,
             source.Branch.Name,
             source.Room.Id,
             source.Room.Name,
             source.Modality.Id,
             source.Modality.Name,
             source.ProviderId,
             source.ProviderName,
             source.CoveragePlanId,
             source.CoveragePlanName,
             source.CoveragePlanServiceId,
             source.ServiceId,
             source.ServiceName,
             source.ParentServiceId,
             source.ServiceComment,
             source.PreAuthorization,
             source.Stat,
             source.IsAuthorized,
             source.Quantity,
             source.RequiredPerformingPhysician,
             source.OrderServiceStatus,
             source.PerformingPhysician?.PerformingPhysicianId,
             source.PerformingPhysician?.PerformingPhysicianName,
             source.CancellationReason?.ToCancellationReasonDto(),
             source.TimeConsumed,
             source.Refundable,
             source.RefundablePercentage);
    }

    /// <summary>
    /// Positional copy of a worklist row into its DTO. The argument order must match the
    /// WorkListDirDto constructor, and because many neighbouring arguments share a type, such as
    /// the delivery flags or the three assigned user ids, a swap would still compile.
    /// </summary>
    public static WorkListDirDto ToWorkListDirDto(this Melteria.Ris.Args.WorkListDirArgs source)
    {
        return new WorkListDirDto (
            source.OrderServiceId,
            source.StudyUid,
            source.AccessionNumber,
            source.OrderCode,
            source.BranchName,
            source.RoomName,
            source.ModalityName,
            source.ServiceName,
            source.ProviderName,
            source.CoveragePlanName,
            source.PatientName,
            source.PatientCode,
             source.ReferringPhysicianName,
             source.Status,
             source.Laterality,
            source.FullPaid,
              source.DeliveredPrintedFilms,
              source.DeliveredReport,
              source.DeliveredCD,
             source.StudyStatus,
             source.StartDateTime,
             source.EndDateTime,
             source.DeliveredTo,
             source.Comment,
              source.ReportFilePath,
              source.IsAssigned,
              source.AssignedUserId,
              source.SecondAssignedUserId,
              source.ThirdAssignedUserId,
              source.IsSuspended,
              source.PerformingPhysicianName);
    }

    /// <summary>
    /// Builds creation args from the request plus values the caller supplies: the new entity id,
    /// the user shift, and the modality's AE title, group id and group name. A null PatientId
    /// becomes Guid.Empty, so later code sees an empty id rather than null. The DTO's price and
    /// discount fields are not part of these args.
    /// </summary>
    public static Melteria.Ris.Args.CreateOrderServiceArgs ToCreateOrderServiceArgs(this CreateOrderServiceDto source, Guid id, Guid userShiftId, string modalityAeTitle, Guid modalityGroupId, string modalityGroupName) 
    {
        return new Melteria.Ris.Args.CreateOrderServiceArgs
        {
            Id = id,
            OrderId = source.OrderId,
            OrderCode = source.OrderCode,
            ReservationId = source.ReservationId,
            BranchId = source.BranchId,
            BranchName = source.BranchName,
            RoomId = source.RoomId,
            RoomName = source.RoomName,
            ModalityId = source.ModalityId,
            ModalityName = source.ModalityName,
            ProviderId = source.ProviderId,
            ProviderName = source.ProviderName,
            CoveragePlanId = source.CoveragePlanId,
            CoveragePlanName = source.CoveragePlanName,
            CoveragePlanServiceId = source.CoveragePlanServiceId,
            ServiceId = source.ServiceId,
            ServiceName = source.ServiceName,
            ParentServiceId = source.ParentServiceId,
            ServiceComment = source.ServiceComment,
            PreAuthorization = source.PreAuthorization,
            Stat = source.Stat,
            Quantity = source.Quantity,
            RequiredPerformingPhysician = source.RequiredPerformingPhysician,
            OrderServiceStatus = source.OrderServiceStatus,
            PerformingPhysicianId = source.PerformingPhysicianId,
            PerformingPhysicianName = source.PerformingPhysicianName,
            TimeConsumed = source.TimeConsumed,
            RequireLTRT = source.RequireLTRT,
            Side = source.Side,
            PatientId = source.PatientId ?? Guid.Empty,
            PatientCode = source.PatientCode,
            PatientName = source.PatientName,
            Refundable = source.Refundable,
            RefundablePercentage = source.RefundablePercentage,
            UserShiftId = userShiftId,
            ProviderInactiveNotice = source.ProviderInactiveNotice,
            CoveragePlanSuspensionNotes = source.CoveragePlanSuspensionNotes,
            SuspendJobOrder = source.SuspendJobOrder,
            AutoGeneratedClaim = source.AutoGeneratedClaim,
            ShowOnWorklist = source.ShowOnWorklist,
            ModalityAeTitle = modalityAeTitle,
            ModalityGroupId = modalityGroupId,
            ModalityGroupName = modalityGroupName
        };
    }

    /// <summary>
    /// Carries over eight filter fields unchanged, nulls included; other members of the list DTO
    /// are not read.
    /// </summary>
    public static Melteria.Ris.Args.OrderServiceCreateFilteredQueryArgs ToOrderServiceCreateFilteredQueryArgs(this OrderServiceGetListDto source)
    {
        return new Melteria.Ris.Args.OrderServiceCreateFilteredQueryArgs()
        {

            OrderId = source.OrderId,
            OrderCode = source.OrderCode,
            ProviderName =source.ProviderName,
            CoveragePlanName =source.CoveragePlanName,
            ServiceName =source.ServiceName,
            Stat = source.Stat,
            OrderServiceStatus = source.OrderServiceStatus,
            PerformingPhysicianName = source.PerformingPhysicianName
        };
    }

    /// <summary>
    /// Copies fifteen worklist filters as they are, including the date range and the
    /// MobileNumberPatientIds list, with no validation; a ServiceDateFrom later than ServiceDateTo
    /// is passed on unchanged.
    /// </summary>
    public static Melteria.Ris.Args.WorkListFilteredQueryArgs ToWorkListFilteredQueryArgs(this WorkListGetListDto source)
    {
        return new Melteria.Ris.Args.WorkListFilteredQueryArgs()
        {
            PatientId = source.PatientId,
            MobileNumberPatientIds = source.MobileNumberPatientIds,
            RoomId = source.RoomId,
            BranchId = source.BranchId,
            ModalityId = source.ModalityId,
            OrderCode =source.OrderCode,
            PatientCode = source.PatientCode,
            PatientName =source.PatientName,
            ServiceDateFrom = source.ServiceDateFrom,
            ServiceDateTo = source.ServiceDateTo,
            Status = source.Status,
            ServiceId = source.ServiceId,
            ProviderId = source.ProviderId,
            CoveragePlanId = source.CoveragePlanId,
            StudyStatus = source.StudyStatus
        };
    }

    /// <summary>
    /// The study is identified three ways, by order service id, study UID and accession number,
    /// next to the delivered items, the recipient and the comment.
    /// </summary>
    public static Melteria.Ris.Args.DeliverWorkListArgs ToDeliverWorkListArgs(this DliverWorkListDirDto source)
    {
        return new Melteria.Ris.Args.DeliverWorkListArgs()
        {
            OrderServiceId = source.OrderServiceId,
            StudyUid = source.StudyUid,
            AccessionNumber = source.AccessionNumber,
            DeliveredPrintedFilms = source.DeliveredPrintedFilms,
            DeliveredReport = source.DeliveredReport,
            DeliveredCD = source.DeliveredCD,
            DeliveredTo = source.DeliveredTo,
            Comment = source.Comment
        };
    }

    /// <summary>
    /// Only the editable fields reach the update args: comment, stat flag, quantity, performing
    /// physician and the procedure start and end dates. No identifiers or prices are mapped here.
    /// </summary>
    public static Melteria.Ris.Args.UpdateOrderServiceArgs ToUpdateOrderServiceArgs(this UpdateOrderServiceDto source)
    {
        return new Melteria.Ris.Args.UpdateOrderServiceArgs()
        {
            ServiceComment = source.ServiceComment,
            Stat = source.Stat,
            Quantity = source.Quantity,
            PerformingPhysicianId = source.PerformingPhysicianId,
            PerformingPhysicianName = source.PerformingPhysicianName,
            StartProcedureDate = source.StartProcedureDate,
            EndProcedureDate = source.EndProcedureDate
        };    
    }
    /// <summary>
    /// Goes through the value object's Create factory rather than setting members directly, so
    /// whatever that factory applies to the reason id, text and comment happens here.
    /// </summary>
    public static OrderServiceCancellationReasonValueObject ToOrderServiceCancellationReasonValueObject(
        this CancellationReasonDto source)
    {
        return OrderServiceCancellationReasonValueObject.Create(source.ReasonId, source.ReasonText, source.Comment);
    }

    /// <summary>
    /// Opposite direction: copies the three stored values positionally into the DTO constructor.
    /// </summary>
    public static CancellationReasonDto ToCancellationReasonDto(this OrderServiceCancellationReasonValueObject source)
    {
        return new CancellationReasonDto(source.ReasonId,source.ReasonText,source.Comment);
    }

    /// <summary>
    /// Rebuilds create DTOs from saved entities, taking prices from line items matched by service
    /// id. For example, an entity with no matching line item gets 0 for InsurancePrice,
    /// PatientPrice, SalesTotal, AmountDue and DiscountValue, a null DiscountComment and
    /// isPercentageDiscount false.
    /// </summary>
    public static List<CreateOrderServiceDto> ToCreateOrderServiceDto(this List<OrderServiceEntity> source, IReadOnlyCollection<OrderServiceLineItem> orderServiceLineItems)
    {
        return source.Select(entity =>
        {
            // FirstOrDefault gives null when no line item has this service id. When several do,
            // only the first is used, and two entities with the same service id share one line
            // item's prices.
            var orderServiceLineItem = orderServiceLineItems.FirstOrDefault(x => x.ServiceId == entity.ServiceId);
            // AmountDue takes the discounted patient amount, not the sales total.
            // isPercentageDiscount is true only when the discount is a PercentageDiscount, so a
            // null discount or line item gives false.
            return new CreateOrderServiceDto
            {
                OrderId = entity.Order.OrderId,
                OrderCode = entity.Order.OrderCode,
                ReservationId = entity.ReservationId,
                BranchId = entity.Branch.Id,
                BranchName = entity.Branch.Name,
                RoomId = entity.Room.Id,
                RoomName = entity.Room.Name,
                ModalityId = entity.Modality.Id,
                ModalityName = entity.Modality.Name,
                ProviderId = entity.ProviderId,
                ProviderName = entity.ProviderName,
                CoveragePlanId = entity.CoveragePlanId,
                CoveragePlanName = entity.CoveragePlanName,
                CoveragePlanServiceId = entity.CoveragePlanServiceId,
                ServiceId = entity.ServiceId,
                ServiceName = entity.ServiceName,
                ParentServiceId = entity.ParentServiceId,
                InsurancePrice = orderServiceLineItem?.UnitServicePrice.InsuranceAmount.Amount ?? 0,
                PatientPrice = orderServiceLineItem?.UnitServicePrice.PatientAmount.Amount ?? 0,
                SalesTotal = orderServiceLineItem?.TotalSalesAmount.Amount ?? 0,
                AmountDue = orderServiceLineItem?.DiscountedPatientAmount.Amount ?? 0,
                DiscountValue = orderServiceLineItem?.Discount?.Value.Amount ?? 0,
                isPercentageDiscount = orderServiceLineItem?.Discount is PercentageDiscount,
                DiscountComment = orderServiceLineItem?.Discount?.DiscountComment,
                ServiceComment = entity.ServiceComment,
                PreAuthorization = entity.PreAuthorization,
                Stat = entity.Stat,
                Quantity = entity.Quantity,
                RequiredPerformingPhysician = entity.RequiredPerformingPhysician,
                OrderServiceStatus = entity.OrderServiceStatus,
                PerformingPhysicianId = entity.PerformingPhysician?.PerformingPhysicianId,
                PerformingPhysicianName = entity.PerformingPhysician?.PerformingPhysicianName,
                TimeConsumed = entity.TimeConsumed,
                Refundable = entity.Refundable,
                RefundablePercentage = entity.RefundablePercentage,
                PatientId = entity.Patient.Id,
                PatientCode = entity.Patient.Code,
                PatientName = entity.Patient.Name,
                ProviderInactiveNotice = entity.ProviderInactiveNotice,
                CoveragePlanSuspensionNotes = entity.CoveragePlanSuspensionNotes
            };
        }).ToList();
    }
}
