/*
 * Open or Closed state of a user shift, reported in UserShiftDto.
 */
namespace Melteria.Ris.Enums;

public enum ShiftStatusEnum
{
    Open = 0,
    Closed = 1
}
