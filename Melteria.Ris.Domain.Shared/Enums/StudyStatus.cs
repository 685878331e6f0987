namespace Melteria.Ris.Enums;

public enum StudyStatus
{
    None = 0,
    Validated = 1,
    MRValidated = 2
}
