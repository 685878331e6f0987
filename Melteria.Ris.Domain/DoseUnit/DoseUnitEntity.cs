/*
 * Dose unit aggregate keyed by int; every write goes through Update, which validates name and
 * symbol against DoseUnitConsts.
 */
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;

namespace Melteria.Ris.DoseUnit
{
    /// <summary>
    /// A unit in which a patient's radiation dose is recorded (mSv, mGy·cm, ...).
    /// </summary>
    public class DoseUnitEntity : FullAuditedAggregateRoot<int>
    {
        public string Name { get; private set; }

        public string Symbol { get; private set; }

        public string Description { get; private set; }

        public bool IsActive { get; private set; }

        public int SortOrder { get; private set; }

        /// <summary>
        /// Parameterless and protected, leaving every property at its default.
        /// </summary>
        protected DoseUnitEntity()
        {
        }

        public DoseUnitEntity(string name, string symbol, string description, bool isActive, int sortOrder)
        {
            Update(name, symbol, description, isActive, sortOrder);
        }

        public void Update(string name, string symbol, string description, bool isActive, int sortOrder)
        {
            // ABP's Check throws ArgumentException for null, blank or overlong values; a
            // 65-character name fails against MaxNameLength 64.
            Name = Check.NotNullOrWhiteSpace(name, nameof(name), DoseUnitConsts.MaxNameLength);
            Symbol = Check.NotNullOrWhiteSpace(symbol, nameof(symbol), DoseUnitConsts.MaxSymbolLength);
            // Description, IsActive and SortOrder take any value, null and negative numbers
            // included.
            Description = description;
            IsActive = isActive;
            SortOrder = sortOrder;
        }
    }

    public static class DoseUnitConsts
    {
        public const int MaxNameLength = 64;

        public const int MaxSymbolLength = 16;
    }
}
