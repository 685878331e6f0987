namespace Melteria.Ris.Enums;

/// <summary>
/// Body side of a worklist entry. Na/None, RT/Right and LT/Left are the two spellings callers use.
/// </summary>
public enum LateralityEnum
{
    None = 0,
    Na = None,
    Right = 1,
    RT = Right,
    Left = 2,
    LT = Left
}
