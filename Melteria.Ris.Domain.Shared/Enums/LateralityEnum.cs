namespace Melteria.Ris.Enums;

/// <summary>
/// Body side of a worklist entry.
/// </summary>
public enum LateralityEnum
{
    None = 0,
    Right = 1,
    Left = 2
}
