namespace Melteria.Ris.Enums;

/// <summary>
/// Where the patient comes from when the order is placed.
/// </summary>
public enum PatientClassEnum
{
    OutPatient = 0,
    InPatient = 1,
    Emergency = 2
}
