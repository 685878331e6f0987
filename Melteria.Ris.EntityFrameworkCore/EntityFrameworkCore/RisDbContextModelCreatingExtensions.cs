using Microsoft.EntityFrameworkCore;

namespace Melteria.Ris.EntityFrameworkCore;

public static class RisDbContextModelCreatingExtensions
{
    public static void ConfigureRis(this ModelBuilder builder)
    {
    }
}
