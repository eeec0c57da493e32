/*
 * Defines the Entity Framework Core model for stored connection credentials and for the links
 * between cloud users and Lantalix users. The context exposes one set per entity, and
 * OnModelCreating configures the link table's composite key and both of its foreign keys.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Connector.Service.Data;

public class ApplicationDbContext : DbContext
{
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
        : base(options) { }

    public DbSet<LantalixConnection> Connections => Set<LantalixConnection>();
    public DbSet<LantalixUser> LantalixUsers => Set<LantalixUser>();
    public DbSet<CloudUser> CloudUsers => Set<CloudUser>();
    public DbSet<UserMapping> UserMappings => Set<UserMapping>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The key is the pair of user IDs, so each cloud/Lantalix pairing can be stored only once,
        // while one user may still appear in many pairings.
        modelBuilder.Entity<UserMapping>()
            .HasKey(um => new { um.CloudUserId, um.LantalixUserId });

        // WithMany() without an argument gives the user entity no collection of mappings, so the
        // link can only be navigated from UserMapping.
        modelBuilder.Entity<UserMapping>()
            .HasOne(um => um.LantalixUser)
            .WithMany()
            .HasForeignKey(um => um.LantalixUserId);

        modelBuilder.Entity<UserMapping>()
            .HasOne(um => um.CloudUser)
            .WithMany()
            .HasForeignKey(um => um.CloudUserId);
    }
}

public class LantalixConnection
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid Id { get; set; }

    [MaxLength(512)]
    public required string ClientId { get; set; }
    [MaxLength(512)]
    public required string ClientSecret { get; set; }
    [MaxLength(512)]
    public required string TenantId { get; set; }
    public Guid? ConnectorRegistrationId { get; set; }
}

public class UserMapping
{
    public required Guid CloudUserId { get; set; }
    /// <summary>
    /// null! silences nullable warnings; EF fills this navigation only when it loads it, for
    /// example through Include.
    /// </summary>
    public CloudUser CloudUser { get; set; } = null!;
    public required Guid LantalixUserId { get; set; }
    public LantalixUser LantalixUser { get; set; } = null!;
}
