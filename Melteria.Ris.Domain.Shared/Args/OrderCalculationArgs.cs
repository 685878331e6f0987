using System;
using System.Collections.Generic;

namespace Melteria.Ris.Args.Order;

/// <summary>
/// One service to price: its unit prices (patient and insurer share), the quantity and an optional
/// discount on the patient's share, either an amount or a percentage.
/// </summary>
public class LineItemCalculationRequest
{
    public Guid ServiceId { get; set; }

    public int Quantity { get; set; } = 1;

    public decimal PatientPrice { get; set; }

    public decimal InsurancePrice { get; set; }

    public decimal? DiscountValue { get; set; }

    public bool IsPercentageDiscount { get; set; }
}

public class LineItemCalculationResult
{
    public Guid ServiceId { get; set; }

    public int Quantity { get; set; }

    /// <summary>Patient share times quantity, before the discount.</summary>
    public decimal PatientAmount { get; set; }

    /// <summary>Insurer share times quantity.</summary>
    public decimal InsuranceAmount { get; set; }

    /// <summary>Patient plus insurer amounts.</summary>
    public decimal TotalSalesAmount { get; set; }

    /// <summary>The discount in money, never more than the patient amount.</summary>
    public decimal DiscountAmount { get; set; }

    /// <summary>What the patient pays for this line.</summary>
    public decimal DiscountedPatientAmount { get; set; }

    /// <summary>Total sales less the discount.</summary>
    public decimal NetTotal { get; set; }
}

public class OrderCalculationResult
{
    public List<LineItemCalculationResult> LineItems { get; set; } = new();

    public decimal TotalSales { get; set; }

    public decimal InsuranceTotal { get; set; }

    public decimal PatientTotal { get; set; }

    public decimal LineDiscounts { get; set; }

    /// <summary>The order-level discount in money, never more than the patient amount left after line discounts.</summary>
    public decimal ExtraDiscountAmount { get; set; }

    public decimal TotalDiscount { get; set; }

    /// <summary>What the patient owes for the order.</summary>
    public decimal PatientNetTotal { get; set; }

    public decimal PaidAmount { get; set; }

    public decimal RemainingAmount { get; set; }
}
