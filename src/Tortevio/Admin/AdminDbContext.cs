using Microsoft.EntityFrameworkCore;
using Moonlit.EntityFrameworkCore.CapMessaging;

namespace Tortevio.Admin
{
    /// <summary>
    /// The back end's database: the outbox table and its history.
    /// </summary>
    public class AdminDbContext : DbContext
    {
        public AdminDbContext(DbContextOptions<AdminDbContext> options) : base(options)
        {
        }

        public DbSet<CapMessage> CapMessages { get; set; }
        public DbSet<CapMessageHistory> CapMessageHistories { get; set; }
    }
}
