/*
 * AutoMapper profile for the application layer, declaring no type mappings.
 */
using AutoMapper;

namespace Melteria.Ris;

public class RisApplicationAutoMapperProfile : Profile
{
    public RisApplicationAutoMapperProfile()
    {
    }
}
