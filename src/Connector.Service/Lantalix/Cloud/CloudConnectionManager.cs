/*
 * Keeps one SignalR hub connection to the cloud service open. ReStartAsync runs a retry loop: it
 * drops any current connection, then loads HMAC credentials from configuration or the database,
 * polling until some are found. It builds a WebSockets-only hub connection with an HMAC
 * Authorization header and a fresh traceparent, then starts it. Once connected it registers the
 * connector if needed and runs user mapping; otherwise it waits five seconds and tries again.
 * _connection is shared by the loop, the Closed handler and the dispose helpers, which take
 * _connectionLock and dispose only the instance they were handed.
 */
using Connector.Service.Services.UserMapping;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Options;
using Connector.Service.config;
using System.Text.Json;
using Connector.Service.Data;
using Connector.Service.Data.Model;
using Connector.Service.Features.DataMapping;
using Connector.Service.Features.DataMapping.Client;
using Connector.Service.services.CloudCredentials;
using Flurl;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.EntityFrameworkCore;
using Smartdoc.Authentication.Hmac.Client;
using Smartdoc.Services.SmartdocConnector.Shared.Consts;
using Smartdoc.Connector.NamedPipes.NamedPipes.Consts;
using Smartdoc.Connector.NamedPipes.NamedPipes.Models;
using Smartdoc.Connector.NamedPipes.NamedPipes.Models.GetLicenseModels;
using Smartdoc.Connector.NamedPipes.NamedPipes.Models.GetUsersModels;
using Smartdoc.Services.SmartdocConnector.Shared.Models.Connector;
using Smartdoc.Services.SmartdocConnector.Shared.Models.Licenses;
using Smartdoc.Services.SmartdocConnector.Shared.Models.Users;

namespace Connector.Service.Lantalix.Cloud;

internal sealed partial class CloudConnectionManager(
    IOptions<CloudOptions> options,
    IServiceScopeFactory serviceScopeFactory,
    IOptions<HmacConfigOptions> hmacOptions,
    IOptions<MapperOptions> mapperOptions,
    ILogger<CloudConnectionManager> logger,
    CloudRequestDispatcher dispatcher)
{
    /// <summary>
    /// Current hub connection, or null between attempts; replaced on each attempt and cleared by
    /// DisposeConnectionCoreAsync.
    /// </summary>
    private HubConnection? _connection;
    /// <summary>
    /// Binary lock that serializes disposal of _connection across the restart loop and Closed
    /// handlers.
    /// </summary>
    private readonly SemaphoreSlim _connectionLock = new(1, 1);
    public bool IsConnected => _connection is {
        State: HubConnectionState.Connected
    };

    /// <summary>
    /// Trace id of the latest WebSocket connect attempt, rewritten each time the socket is
    /// configured; empty until the first attempt.
    /// </summary>
    internal string ConnectTraceId { get; private set; } = string.Empty;
    internal async Task ReStartAsync(CancellationToken cancellationToken = default)
    {
        // Holds the credentials found in this attempt so registration can reuse them without
        // another lookup.
        SmartdocConnection? cachedCredentials = null;
        while(true)
        {
            try
            {
                // Any previous connection is disposed under the lock first, so two hub connections
                // never stay alive side by side.
                await _connectionLock.WaitAsync(cancellationToken);
                try
                {
                    await DisposeConnectionCoreAsync();
                }
                finally
                {
                    _connectionLock.Release();
                }

                cachedCredentials = await InitConnectionAsync(cancellationToken);
                if (cachedCredentials != null)
                {
                    await StartConnectionAsync(cancellationToken);
                }
                // IsConnected reads _connection as it is now, so it is false if a Closed handler
                // has already disposed and cleared it.
                if (IsConnected)
                {

                    logger.LogInformation("Connection started successfully.");
                    await CreateConnectorRegistrationAsync(cachedCredentials, cancellationToken);
                    await TriggerUserMappingAsync(cancellationToken);
                    break;
                }
            }
            finally
            {
                // Runs after both success and failure, including exceptions; an exception still
                // leaves the method after this cleanup rather than looping again.
                if (!IsConnected)
                {
                    await DisposeConnectionAsync(_connection);
                }
            }

            logger.LogWarning("Connection not started, waiting for the connection to be established.");
            // Delay uses the token, so cancellation throws here and ends the loop.
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
        }
    }

    private async Task<SmartdocConnection?> InitConnectionAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("Initializing SignalR connection...");
        SmartdocConnection? credentials;
        // The first lookup runs at once because of the do-while; later lookups run every ten
        // seconds until credentials are found.
        using (PeriodicTimer timer = new(TimeSpan.FromSeconds(10)))
        {
            do
            {
                try
                {
                    // A lookup that throws is logged and treated like a missing row, so the
                    // polling keeps going; only cancellation, thrown by the timer wait, ends it
                    // early.
                    credentials = await GetHmacCredentialsAsync(cancellationToken);
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Error retrieving HMAC credentials");
                    credentials = null;
                }
            }
            while (credentials == null && await timer.WaitForNextTickAsync(cancellationToken));
        }
        logger.LogInformation("Credentials successfully retrieved from the database.");
        _connection = new HubConnectionBuilder()
            .WithUrl(options.Value.Uri.AppendPathSegments("connector", "smartdoc", "hub").ToUri(), opt =>
            {
                // The header is signed over the full hub URI with method GET and an empty body, so
                // the URI is built the same way as the one passed to WithUrl.
                var cloudHubUri = options.Value.Uri.AppendPathSegments("connector", "smartdoc", "hub").ToUri();
                // Negotiation can be skipped only with the WebSockets transport, which is why both
                // are set together.
                opt.SkipNegotiation = true;
                opt.Transports = HttpTransportType.WebSockets;
                opt.Headers.Add("Authorization",
                    HmacAuthenticationHelper.GenerateAuthenticationHeaderString(
                        credentials.ClientId,
                        credentials.ClientSecret,
                        "GET",
                        cloudHubUri.ToString(),
                        ""));
                // This callback runs on each socket setup, so every connect attempt gets a new W3C
                // traceparent: version 00, 32-hex trace id, 16-hex span id, sampled flag 01.
                opt.WebSocketConfiguration = ws =>
                {
                    var activityTraceId = System.Diagnostics.ActivityTraceId.CreateRandom();
                    ConnectTraceId = activityTraceId.ToHexString();
                    ws.SetRequestHeader("traceparent", $"00-{ConnectTraceId}-{System.Diagnostics.ActivitySpanId.CreateRandom().ToHexString()}-01");
                };
            }).Build();

        // Captured so that a late Closed event from this connection cannot dispose a newer one
        // that replaced it in _connection.
        var registeredConnection = _connection;

        _connection.Closed += async error =>
        {
            if (error != null)
            {
                logger.LogError(error, "SignalR connection closed with error");

                // These statuses only add a warning; every close, with or without an error, ends
                // in the same disposal below.
                if (error is HttpRequestException httpEx
                    && httpEx.StatusCode is System.Net.HttpStatusCode.Unauthorized
                        or System.Net.HttpStatusCode.Forbidden
                        or System.Net.HttpStatusCode.NotFound)
                {
                    logger.LogWarning(
                        "Connection closed due to authentication failure or tenant not found (HTTP {Status}). Will reinitialize with fresh credentials on next restart.",
                        httpEx.StatusCode);
                }
            }
            else
            {
                logger.LogInformation("SignalR connection closed gracefully");
            }

            await DisposeConnectionAsync(registeredConnection);
        };

        dispatcher.RegisterHandlers(_connection);

        return credentials;
    }

    private async Task<SmartdocConnection?> GetHmacCredentialsAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Configuration wins only when client id, secret and tenant id are all set; otherwise
            // the database is used.
            if (hmacOptions.Value.ClientId != null && hmacOptions.Value.ClientSecret != null && hmacOptions.Value.TenantId != null)
                {
                    return new SmartdocConnection
                    {
                        ClientId = hmacOptions.Value.ClientId,
                        ClientSecret = hmacOptions.Value.ClientSecret,
                        TenantId = hmacOptions.Value.TenantId, 
                        ConnectorRegistrationId = hmacOptions.Value.ConnectorRegistrationId
                    };
                }
            using (var scope = serviceScopeFactory.CreateScope())
            {
                var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

                // Takes the row with the lowest ClientId; returns null if the table is empty.
                var connection = await dbContext.Connections.OrderBy(c => c.ClientId).FirstOrDefaultAsync(cancellationToken);
                return connection;
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error retrieving HMAC credentials");
            throw;
        }
    }

    private async Task CreateConnectorRegistrationAsync(SmartdocConnection? cachedCredentials, CancellationToken cancellationToken)
    {
        try
        {
            // With no credentials passed, they are loaded again by the same rules as the
            // connection.
            var connection = cachedCredentials ?? await GetHmacCredentialsAsync(cancellationToken);
            if (_connection == null || connection == null)
            {
                logger.LogError("SignalR connection or connection is null");
                return;
            }
            // A registration id already present means nothing has to be created.
            if (connection.ConnectorRegistrationId != null)
            {
                return;
            }
            
            if (_connection.State != HubConnectionState.Connected)
            {
                logger.LogWarning("SignalR connection is not connected when creating the connection registration");
                return;
            }
            logger.LogInformation("Creating connector registration for smartdoc on premise");
            // Guid.Parse throws on a malformed tenant id; the catch below logs it and the
            // connection stays up unregistered.
            var request = new CreateConnectorRegistrationForSmartdocOnPremiseRequest
            {
                TenantId = Guid.Parse(connection.TenantId),
                Name = Environment.MachineName,
                Description = $"Smartdoc connector on {Environment.MachineName}"
            };

            var response = await _connection.InvokeAsync<CreateConnectorRegistrationForSmartdocOnPremiseResponse>("CreateConnectorRegistrationForSmartdocOnPremiseHandlerAsync", request, cancellationToken: cancellationToken);

            using (var scope = serviceScopeFactory.CreateScope())
            {
                var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

                // No matching row means the credentials came from configuration, so the new id
                // goes into the options object instead of the database.
                var cachedConnection = await dbContext.Connections.FirstOrDefaultAsync(c => c.Id == connection.Id, cancellationToken);
                if (cachedConnection == null)
                {
                    // Credentials from configuration: the registration id is kept in their options
                    hmacOptions.Value.ConnectorRegistrationId = response.ConnectorRegistrationId;
                    logger.LogWarning("Connector registration created with id {connectorRegistrationId}; set it as ConnectorRegistrationId in the configuration", response.ConnectorRegistrationId);
                    return;
                }
                cachedConnection.ConnectorRegistrationId = response.ConnectorRegistrationId;
                dbContext.Connections.Update(cachedConnection);
                await dbContext.SaveChangesAsync(cancellationToken);
                logger.LogInformation("Connector registration created with id {connectorRegistrationId}", response.ConnectorRegistrationId);
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error creating connector registration");
        }
    }

    /// <summary>
    /// Wyzwala user mapping podczas nawiązania połączenia z SignalR
    /// </summary>
    private Task TriggerUserMappingAsync(CancellationToken cancellationToken = default)
    {
        // Run on the thread pool, but ReStartAsync awaits the returned task, so the restart
        // finishes only after the delay and the mapping run.
        return Task.Run(async () =>
        {
            try
            {
                var delaySeconds = mapperOptions.Value.DelayBeforeFirstRun;
                // Zero or negative skips the wait; 30 means mapping starts 30 seconds after the
                // connection comes up.
                if (delaySeconds > 0)
                {
                    logger.LogInformation("Waiting {delaySeconds} seconds before triggering user mapping after connection", delaySeconds);
                    await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken);
                }

                logger.LogInformation("Triggering user mapping after SignalR connection establishment");

                // A fresh scope gives the mapping service its own scoped dependencies for this
                // single run.
                using var scope = serviceScopeFactory.CreateScope();
                var userMappingService = scope.ServiceProvider.GetRequiredService<IUserMappingService>();
                var mappingsCount = await userMappingService.RunMappingAsync(cancellationToken);

                logger.LogInformation("User mapping completed on connection with {mappingsCount} mappings", mappingsCount);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error triggering user mapping after connection");
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Disposes the shared connection only if it is still the given instance; a stale or null
    /// reference leaves a newer connection untouched.
    /// </summary>
    private async Task DisposeConnectionAsync(HubConnection? closedConnection)
    {
        // Waits without a token, so cleanup is not abandoned on cancellation.
        await _connectionLock.WaitAsync();
        try
        {
            if (ReferenceEquals(_connection, closedConnection))
            {
                await DisposeConnectionCoreAsync();
            }
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Callers must hold _connectionLock.
    /// </summary>
    private async Task DisposeConnectionCoreAsync()
    {
        if (_connection is not null)
        {
            try
            {
                await _connection.DisposeAsync();
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error disposing SignalR connection");
            }
            finally
            {
                // Cleared even when DisposeAsync throws, so a failed dispose is not retried on the
                // same instance.
                _connection = null;
            }
        }
    }

}
