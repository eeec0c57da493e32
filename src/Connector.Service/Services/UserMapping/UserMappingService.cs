/*
 * Rebuilds the stored links between Lantalix users and cloud users by matching their email
 * addresses. RunMappingAsync loads both user lists at the same time, and each loader upserts what
 * it fetched into its own table as a side effect. It then matches the two lists in memory and
 * replaces every stored mapping with the new set. A 404 for the tenant from the cloud API clears
 * all mappings. Authentication and other cloud API errors give an empty cloud list, so the run
 * finds no matches and leaves the stored mappings as they were.
 */
using Connector.Model;
using Connector.Service.Data;
using Connector.Service.config;
using Connector.Service.Lantalix.Api;
using Connector.Service.Lantalix.Gateway;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Lantalix.Connector.NamedPipes.Models.User;
using System.Net;

namespace Connector.Service.Services.UserMapping;

/// <summary>
/// Keeps only the scope factory and logger. Each load and save opens its own scope and DbContext,
/// so the two concurrent loads never share a context; EF Core does not allow parallel operations on
/// one context.
/// </summary>
internal sealed class UserMappingService : IUserMappingService
{
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly ILogger<UserMappingService> _logger;

    public UserMappingService(IServiceScopeFactory serviceScopeFactory, ILogger<UserMappingService> logger)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Returns the number of mappings saved, or 0 when nothing matched or the tenant is gone. For
    /// example, if 5 Lantalix users are loaded, 1 has no email and 2 emails match cloud users, the
    /// method returns 2.
    /// </summary>
    public async Task<int> RunMappingAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Starting user mapping process...");

            // Both tasks start before anything is awaited, so the cloud API call and the gateway
            // call overlap.
            var loadCloudUsersTask = LoadCloudUsersAsync(cancellationToken);
            var loadLantalixUsersTask = LoadLantalixUsersAsync(cancellationToken);

            await Task.WhenAll(loadCloudUsersTask, loadLantalixUsersTask);

            // These awaits only read results, because WhenAll has already completed or thrown the
            // first failure.
            var cloudUsers = await loadCloudUsersTask;
            var lantalixUsers = await loadLantalixUsersTask;

            var mappings = MapUsers(lantalixUsers, cloudUsers);

            // Returning here skips SaveMappingsAsync, so previously stored mappings survive an
            // empty or failed cloud load.
            if (mappings.Count == 0)
            {
                _logger.LogInformation("No auto mappings found");
                return 0;
            }

            _logger.LogInformation("Found {mappingsCount} auto mappings", mappings.Count);

            // Save mappings to database
            await SaveMappingsAsync(mappings, cancellationToken);

            _logger.LogInformation("Auto mappings saved to database");
            return mappings.Count;
        }
        catch (TenantNotFoundException ex)
        {
            // This exception is raised only by LoadCloudUsersAsync on a 404. Passing an empty list
            // makes SaveMappingsAsync delete every row and add none.
            _logger.LogWarning("Tenant {TenantId} no longer exists. Clearing all user mappings.", ex.TenantId);
            await SaveMappingsAsync([], cancellationToken);
            return 0;
        }
        catch (Exception ex)
        {
            // Rethrowing keeps the original stack trace for the caller.
            _logger.LogError(ex, "Error while mapping Lantalix users to cloud users");
            throw;
        }
    }

    /// <summary>
    /// Removals and inserts are committed by a single SaveChangesAsync call, so the table is never
    /// saved half-replaced.
    /// </summary>
    private async Task SaveMappingsAsync(List<(Guid LantalixUserId, Guid CloudUserId)> mappings, CancellationToken stoppingToken = default)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // Get existing mappings count for logging
        var existingCount = dbContext.UserMappings.Count();
        // Runs as a separate synchronous count query and is used only for the log messages.
        _logger.LogDebug("Removing {ExistingCount} existing user mappings before saving new ones", existingCount);

        // Completely replace all mappings: remove all existing ones first
        dbContext.UserMappings.RemoveRange(dbContext.UserMappings);

        // Add all new mappings
        dbContext.UserMappings.AddRange(mappings.Select(m => new Data.UserMapping
        {
            LantalixUserId = m.LantalixUserId,
            CloudUserId = m.CloudUserId
        }));

        await dbContext.SaveChangesAsync(stoppingToken);
        _logger.LogInformation("Saved {MappingCount} user mappings to database (replaced {ExistingCount} previous mappings)", mappings.Count, existingCount);
    }

    /// <summary>
    /// Loads cloud users and returns the DTOs
    /// </summary>
    private async Task<List<CloudUserDto>> LoadCloudUsersAsync(CancellationToken cancellationToken = default)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // Use HMAC options TenantId if available, otherwise fall back to database
        var hmacOptions = scope.ServiceProvider.GetRequiredService<IOptions<HmacConfigOptions>>();
        // A TenantId in the options wins. A null or non-GUID value fails TryParse and triggers the
        // database lookup.
        if (!Guid.TryParse(hmacOptions.Value.TenantId, out var tenantId))
        {
            _logger.LogDebug("TenantId not set in HMAC options, falling back to database lookup");
            // Ordering by ClientId picks the same connection each time when several exist. With no
            // connections the result is null, TryParse fails and an empty list is returned.
            var tenantIdString = await dbContext.Connections
                .OrderBy(c => c.ClientId).Select(c => c.TenantId).FirstOrDefaultAsync(cancellationToken);

            if (!Guid.TryParse(tenantIdString, out tenantId))
            {
                _logger.LogWarning("No valid TenantId found in HMAC options or database. Cannot load cloud users.");
                return [];
            }
            _logger.LogDebug("Resolved TenantId {TenantId} from database", tenantId);
        }
        else
        {
            _logger.LogDebug("Using TenantId {TenantId} from HMAC options", tenantId);
        }

        _logger.LogDebug("Loading cloud users for tenant {TenantId}", tenantId);

        var cloudApi = scope.ServiceProvider.GetRequiredService<ICloudApi>();
        List<CloudUserDto> users;

        // The catch clauses are checked in order: 404 first, then 401/403, then any other
        // ApiException. Only the 404 case escapes this method, as TenantNotFoundException.
        try
        {
            users = await cloudApi.GetUsersForTenantAsync(tenantId, cancellationToken: cancellationToken);
        }
        catch (Refit.ApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.LogWarning(ex, "Tenant '{TenantId}' returned 404 — tenant no longer exists. Clearing all mappings.", tenantId);
            throw new TenantNotFoundException(tenantId);
        }
        catch (Refit.ApiException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            _logger.LogWarning(ex, "Authentication failed loading cloud users for tenant '{TenantId}'. Skipping cloud user sync.", tenantId);
            return [];
        }
        catch (Refit.ApiException ex)
        {
            // The cast logs the numeric status code rather than the enum name.
            _logger.LogError(ex, "Cloud API returned {StatusCode} loading users for tenant '{TenantId}'. Skipping cloud user sync.", (int)ex.StatusCode, tenantId);
            return [];
        }

        _logger.LogInformation("Loaded {CloudUserCount} cloud users for tenant {TenantId}", users.Count, tenantId);

        // Upserting happens only after a successful API call. The cloud users are stored even if
        // no mapping later matches them.
        await AddOrUpdateInDatabase(users, dbContext);
        return users;
    }

    /// <summary>
    /// Loads Lantalix users via gateway and returns the response
    /// </summary>
    private async Task<List<LantalixPipeUser>> LoadLantalixUsersAsync(CancellationToken cancellationToken = default)
    {
        using var scope = _serviceScopeFactory.CreateScope();

        var gateway = scope.ServiceProvider.GetRequiredService<LantalixGatewayConnection>();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        _logger.LogDebug("Loading Lantalix users via gateway...");

        var request = new GetAllUsersRequest();
        // Gateway failures are not caught here. They surface through WhenAll to the general catch
        // in RunMappingAsync and are rethrown.
        var users = await gateway.GetAllUsersAsync(request, cancellationToken);
        _logger.LogInformation("Loaded {LantalixUserCount} Lantalix users", users.Users.Count);

        await AddOrUpdateInDatabase(users.Users, dbContext);
        return users.Users;
    }

    private List<(Guid LantalixUserId, Guid CloudUserId)> MapUsers(List<LantalixPipeUser> lantalixUsers, List<CloudUserDto> cloudUsers)
    {
        _logger.LogInformation("Mapping {LantalixUsersCount} Lantalix users to {CloudUsersCount} cloud users", lantalixUsers.Count, cloudUsers.Count);

        var usersWithoutEmail = lantalixUsers.Count(u => string.IsNullOrEmpty(u.Email));
        if (usersWithoutEmail > 0)
        {
            _logger.LogDebug("Skipping {UsersWithoutEmail} Lantalix users with no email address", usersWithoutEmail);
        }

        var mappings = new List<(Guid LantalixUserId, Guid CloudUserId)>();

        foreach (var lantalixUser in lantalixUsers.Where(u => !string.IsNullOrEmpty(u.Email)))
        {
            var cloudUser = cloudUsers.FirstOrDefault(c => string.Equals(c.Email, lantalixUser.Email, StringComparison.InvariantCultureIgnoreCase));

            if (cloudUser is not null)
            {
                _logger.LogDebug("Matched Lantalix user '{LantalixUser}' ({LantalixEmail}) -> cloud user '{CloudUser}' ({CloudId})",
                    lantalixUser.Username, lantalixUser.Email, cloudUser.Name, cloudUser.Id);
                mappings.Add((lantalixUser.Id, cloudUser.Id));
            }
            else
            {
                _logger.LogDebug("No cloud user match found for Lantalix user '{LantalixUser}' ({LantalixEmail})",
                    lantalixUser.Username, lantalixUser.Email);
            }
        }

        // The eligible count is the total minus the users without an email, matching the filter
        // used in the loop.
        _logger.LogInformation("Matched {MatchedCount}/{EligibleCount} eligible Lantalix users to cloud users",
            mappings.Count, lantalixUsers.Count - usersWithoutEmail);
        return mappings;
    }

    /// <summary>
    /// Upserts by Id with one lookup query per user. An existing row only has its Username replaced
    /// by the cloud Name. Rows for cloud users missing from the list are left in place.
    /// </summary>
    private static async Task AddOrUpdateInDatabase(List<CloudUserDto> users, ApplicationDbContext dbContext)
    {
        int added = 0, updated = 0;

        foreach (var user in users)
        {
            var existingUser = await dbContext.CloudUsers.FirstOrDefaultAsync(u => u.Id == user.Id);

            if (existingUser is not null)
            {
                existingUser.Username = user.Name;
                dbContext.CloudUsers.Update(existingUser);
                updated++;
            }
            else
            {
                var cloudUser = new CloudUser { Id = user.Id, Username = user.Name };
                await dbContext.CloudUsers.AddAsync(cloudUser);
                added++;
            }
        }

        // Commits all adds and updates from the loop together.
        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Same upsert pattern for Lantalix users, copying both Username and DisplayName. Users absent
    /// from the gateway response are not removed.
    /// </summary>
    private static async Task AddOrUpdateInDatabase(List<LantalixPipeUser> users, ApplicationDbContext dbContext)
    {
        foreach (var user in users)
        {
            var existingUser = await dbContext.LantalixUsers.FirstOrDefaultAsync(u => u.Id == user.Id);

            if (existingUser is not null)
            {
                existingUser.Username = user.Username;
                existingUser.DisplayName = user.DisplayName;
                dbContext.LantalixUsers.Update(existingUser);
            }
            else
            {
                var lantalixUser = new Data.LantalixUser { Id = user.Id, Username = user.Username, DisplayName = user.DisplayName };
                await dbContext.LantalixUsers.AddAsync(lantalixUser);
            }
        }

        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Private, so it can only be raised and handled within this class. It carries the tenant id
    /// for the warning logged when all mappings are cleared.
    /// </summary>
    private sealed class TenantNotFoundException(Guid tenantId) : Exception
    {
        public Guid TenantId { get; } = tenantId;
    }
}
