namespace Melteria.Ris.UserShift;


/// <summary>
///     Contains all mapping extension methods related to <see cref="UserShiftEntity" />
/// </summary>
public static class UserShiftMapper
{
    /// <summary>
    ///     Converts an UserShift entity to a UserShiftDto instance
    /// </summary>
    public static UserShiftDto ToUserShiftDto(this UserShiftEntity source) =>
        new(
                source.Id,
                source.StartTime,
                source.EndTime,
                source.Status,
                source.TotalAmount,
                source.CountedAmount,
                source.VarianceAmount
            );
}
