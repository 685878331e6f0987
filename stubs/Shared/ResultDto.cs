// Stand-in for the maker's shared module (Melteria.Shared): the result envelope that every
// service returns, and the module class.
using FluentResults;
using Volo.Abp.Modularity;

namespace Melteria.Shared.Common
{
    public class ResultDto
    {
        public bool IsSuccess { get; set; }

        public bool IsFailed => !IsSuccess;

        public List<IError> Errors { get; set; } = new();
    }

    public class ResultDto<T> : ResultDto
    {
        public T Value { get; set; }
    }

    public static class ResultDtoExtensions
    {
        public static ResultDto ToResultDto(this ResultBase result) => new()
        {
            IsSuccess = result.IsSuccess,
            Errors = result.Errors.ToList()
        };

        public static ResultDto<T> ToResultDto<T>(this Result<T> result) => new()
        {
            IsSuccess = result.IsSuccess,
            Errors = result.Errors.ToList(),
            Value = result.IsSuccess ? result.Value : default
        };
    }
}

namespace Melteria.Shared
{
    using Volo.Abp.Application;

    [DependsOn(typeof(AbpDddApplicationModule))]
    public class sharedApplicationModule : AbpModule
    {
    }
}
