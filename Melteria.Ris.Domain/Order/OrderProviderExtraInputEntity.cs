/*
 * Holds the value chosen for one extra input field of a provider on an order. Create fixes the id,
 * taking the given one or a new Guid, and the order id. It then reuses Update for every other
 * field, so a later Update overwrites all of those fields but never the id or order.
 */
using System;
using Melteria.Ris.Args.Order;
using Volo.Abp.Domain.Entities;

namespace Melteria.Ris.Order;

public class OrderProviderExtraInputEntity : Entity<Guid>
{
    public Guid OrderId { get; private set; }
    public Guid ProviderId { get; private set; }
    public string ProviderName { get; private set; }
    public int ExtraInputId { get; private set; }
    public string FieldName { get; private set; }
    public string FieldType { get; private set; }
    public bool IsHidden { get; private set; }
    public int? SelectedOptionId { get; private set; }
    public string SelectedOptionValue { get; private set; }

    private OrderProviderExtraInputEntity()
    {
    }

    public static OrderProviderExtraInputEntity Create(CreateUpdateOrderProviderExtraInputArgs args)
    {
        var entity = new OrderProviderExtraInputEntity { Id = args.Id ?? Guid.NewGuid(), OrderId = args.OrderId };
        entity.Update(args);
        return entity;
    }

    /// <summary>
    /// Copies every field as given, nulls included, so there is no partial update.
    /// </summary>
    public void Update(CreateUpdateOrderProviderExtraInputArgs args)
    {
        ProviderId = args.ProviderId;
        ProviderName = args.ProviderName;
        ExtraInputId = args.ExtraInputId;
        FieldName = args.FieldName;
        FieldType = args.FieldType;
        IsHidden = args.IsHidden;
        SelectedOptionId = args.SelectedOptionId;
        SelectedOptionValue = args.SelectedOptionValue;
    }
}
