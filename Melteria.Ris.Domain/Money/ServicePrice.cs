using System.Collections.Generic;
using Melteria.Ris.Enums;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris;

/// <summary>
/// The price of one unit of a service, split into the patient's and the insurer's share.
/// </summary>
public class ServicePrice : ValueObject
{
    public Money PatientAmount { get; private set; }

    public Money InsuranceAmount { get; private set; }

    private ServicePrice()
    {
    }

    public static ServicePrice Create(Money patientAmount, Money insuranceAmount)
    {
        return new ServicePrice { PatientAmount = patientAmount, InsuranceAmount = insuranceAmount };
    }

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return PatientAmount;
        yield return InsuranceAmount;
    }
}
