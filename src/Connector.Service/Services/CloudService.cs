/*
 * Answers the gRPC request for cloud users. It reads the tenant ID from the first stored
 * connection, ordered by client ID, and fetches that tenant's users from the cloud API. It saves
 * their IDs and names into the local CloudUsers table before returning ID, name and email to the
 * caller, so a failed save fails the whole call.
 */
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using Connector.Model;
using Connector.Service.Data;
using Connector.Service.Lantalix.Api;
using Connector.Shared;
using Connector.Shared.Cloud;
using CloudUser = Connector.Service.Data.CloudUser;

namespace Connector.Service.Services;

internal sealed class CloudService(
    ICloudApi cloudApi,
    ApplicationDbContext dbContext)
    : CloudBase
{
    public override async Task<GetCloudUsersResponse> GetCloudUsers(GetCloudUsersRequest request, ServerCallContext context)
    {
        // we know that only one azure tenant id can be linked to the lantalix tenant
        string? azureTenantIdString = await dbContext.Connections
            .OrderBy(c => c.ClientId)
            .Select(c => c.TenantId)
            .FirstOrDefaultAsync(context.CancellationToken);
        // A null tenant value, as when no connection rows exist, or a value that is not a GUID
        // ends the call with InvalidArgument.
        if (!Guid.TryParse(azureTenantIdString, out Guid azureTenantId))
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Invalid tenant ID"));
        }

        var users = await cloudApi.GetUsersForTenantAsync(azureTenantId);
        await AddOrUpdateInDatabase(users, context.CancellationToken);
        var usersResponse = new GetCloudUsersResponse();
        usersResponse.Users.Add(users.Select(u => new Connector.Shared.CloudUser()
        {
            Id = u.Id.ToString().ToLowerInvariant(),
            Username = u.Name,
            Email = u.Email
        }));
        return usersResponse;
    }

    private async Task AddOrUpdateInDatabase(List<CloudUserDto> users, CancellationToken cancellationToken = default)
    {
        // Only rows whose IDs appear in the incoming list are loaded, in one query, rather than
        // the whole table.
        List<Guid> incomingIds = users.Select(u => u.Id).ToList();

        List<CloudUser> existingUsers = await dbContext.CloudUsers
            .Where(u => incomingIds.Contains(u.Id))
            .ToListAsync(cancellationToken);

        Dictionary<Guid, CloudUser> existingUsersById = existingUsers.ToDictionary(u => u.Id);

        foreach (CloudUserDto user in users)
        {
            // Existing rows get only their username refreshed; email is returned to the caller but
            // never stored here.
            if (existingUsersById.TryGetValue(user.Id, out CloudUser? existingUser))
            {
                existingUser.Username = user.Name;
            }
            else
            {
                dbContext.CloudUsers.Add(new CloudUser()
                {
                    Id = user.Id,
                    Username = user.Name,
                });
            }
        }

        // All inserts and updates are saved together in one SaveChanges call.
        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
