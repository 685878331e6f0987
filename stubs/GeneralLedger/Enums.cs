// Stand-in for the shared enums of the maker's general ledger module (AbpEx.GeneralLedger): the
// kinds of journal entry, the side of a leg, the state of a journal and where a payable came from.
namespace AbpEx.GeneralLedger
{
    public enum EntryTypeEnum
    {
        /// <summary>
        /// Entries the system posts for a sale (the service charge, its revenue or its deferral).
        /// A consultation is such an entry, so both names share the default value.
        /// </summary>
        Automated = 0,
        Consultation = Automated,
        Payment = 1,
        Discount = 2,
        Refund = 3,
        ShiftChange = 4,
        IntercompanyTransfer = 5,
        Income = 6,
        PeriodEndCutoff = 7,
        Depreciation = 8,
        /// <summary>Stock received into inventory against a payable.</summary>
        StockReceipt = 97,
        /// <summary>Stock consumed into cost of goods sold, or its reversal.</summary>
        StockConsumption = 100
    }

    public enum TransactionTypeEnum
    {
        Debit = 0,
        Credit = 1,
        /// <summary>Weighted-average stock valuation.</summary>
        Wa = 2,
        Reversal = 3
    }

    public enum JournalStatusEnum
    {
        Pending = 0,
        Recorded = 1,
        Posted = 2,
        Completed = 3,
        Reversed = 4,
        /// <summary>A voided journal no longer counts in any balance and cannot be reopened.</summary>
        Voided = 5
    }

    public enum PayableOriginEnum
    {
        Manual = 0,
        System = 1
    }
}
