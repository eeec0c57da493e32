/*
 * Bridges requests arriving over a SignalR hub connection to the local gateway connection, and
 * sends each result back as a hub invocation. RegisterHandlers binds each incoming hub method name
 * to a Process method through HandleSignalRRequest, which starts the work on the thread pool with
 * a five-minute timeout and returns at once. Most Process methods first resolve the request's
 * cloud user ID to a local user through MapUserAsync, which reads the user mapping table in its
 * own DI scope. They then convert the request with mapper extensions, call the gateway, and map
 * the local response back into a cloud response carrying the request's CallId. On any exception a
 * Process method logs it and, if the hub is still connected, sends a Failed response with the same
 * CallId to the same client handler method.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Connector.Service.Data;
using Connector.Service.Lantalix.Gateway;
using Lantalix.Services.LantalixConnector.Shared.Models.Search;
using Lantalix.Services.LantalixConnector.Shared.Models.Template;
using Lantalix.Services.LantalixConnector.Shared.Models.Extension;
using Lantalix.Services.LantalixConnector.Shared.Models.Document;
using Lantalix.Services.LantalixConnector.Shared.Models.Upload;
using Lantalix.Services.LantalixConnector.Shared.Models.Audit;
using CloudModels = Lantalix.Services.LantalixConnector.Shared.Models;
using LocalModels = Lantalix.Connector.NamedPipes.Models;

namespace Connector.Service.Lantalix.Cloud;

/// <summary>
/// Holds no per-request state. The three injected services are shared by every concurrently running
/// handler, so anything tied to one request is created inside the call: the database context and
/// the timeout token.
/// </summary>
internal sealed class CloudRequestDispatcher
{
    /// <summary>
    /// Gateway used by the Process methods. Several requests can call it at the same time, because
    /// HandleSignalRRequest does not wait for one request to finish before the hub delivers the
    /// next.
    /// </summary>
    private readonly LantalixGatewayConnection _gatewayConnection;
    /// <summary>
    /// Used only by MapUserAsync to open a fresh scope per lookup. Each concurrently running
    /// request therefore gets its own ApplicationDbContext, since EF Core does not allow one
    /// context to serve parallel operations.
    /// </summary>
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly ILogger<CloudRequestDispatcher> _logger;

    public CloudRequestDispatcher(
        LantalixGatewayConnection gatewayConnection,
        IServiceScopeFactory serviceScopeFactory,
        ILogger<CloudRequestDispatcher> logger)
    {
        _gatewayConnection = gatewayConnection;
        _serviceScopeFactory = serviceScopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Binds each inbound hub method to its Process method. Every reply goes to a client method of
    /// the same name with "Handler" inserted before "Async"; for example, "SearchAsync" is answered
    /// through "SearchHandlerAsync". The subscriptions returned by On are not kept, so they last as
    /// long as the connection. Each lambda captures this same connection and uses it later to send
    /// the reply.
    /// </summary>
    internal void RegisterHandlers(HubConnection connection)
    {
        // The nameof value is used only as the method name in HandleSignalRRequest's log messages.
        // It has no part in routing.
        connection.On<SearchRequest>("SearchAsync", request => HandleSignalRRequest(
            token => ProcessSearchRequest(connection, request, token), nameof(ProcessSearchRequest)));

        connection.On<GetTemplateRequest>("GetTemplatesAsync", request => HandleSignalRRequest(
            token => ProcessGetTemplateRequest(connection, request, token), nameof(ProcessGetTemplateRequest)));

        connection.On<GetTemplateGroupRequest>("GetTemplateGroupsAsync", request => HandleSignalRRequest(
            token => ProcessGetTemplateGroupRequest(connection, request, token), nameof(ProcessGetTemplateGroupRequest)));

        connection.On<GetExtensionsRequest>("GetExtensionsAsync", request => HandleSignalRRequest(
            token => ProcessGetExtensionsRequest(connection, request, token), nameof(ProcessGetExtensionsRequest)));

        connection.On<GetLinkedFilesForDocumentRequest>("GetLinkedFilesForDocumentAsync", request => HandleSignalRRequest(
            token => ProcessGetLinkedFilesRequest(connection, request, token), nameof(ProcessGetLinkedFilesRequest)));

        connection.On<GetDataForDocumentRequest>("GetDataForDocumentAsync", request => HandleSignalRRequest(
            token => ProcessGetDataForDocumentRequest(connection, request, token), nameof(ProcessGetDataForDocumentRequest)));

        connection.On<GetThumbnailForDocumentRequest>("GetThumbnailForDocumentAsync", request => HandleSignalRRequest(
            token => ProcessGetThumbnailForDocumentRequest(connection, request, token), nameof(ProcessGetThumbnailForDocumentRequest)));

        connection.On<GetIndexesRequest>("GetIndexesAsync", request => HandleSignalRRequest(
            token => ProcessGetIndexesRequest(connection, request, token), nameof(ProcessGetIndexesRequest)));

        connection.On<GetDocumentProtectionsRequest>("GetDocumentProtectionsAsync", request => HandleSignalRRequest(
            token => ProcessGetDocumentProtectionsRequest(connection, request, token), nameof(ProcessGetDocumentProtectionsRequest)));

        connection.On<UpdateDocumentRequest>("UpdateDocumentAsync", request => HandleSignalRRequest(
            token => ProcessUpdateDocumentRequest(connection, request, token), nameof(ProcessUpdateDocumentRequest)));

        connection.On<DeleteDocumentRequest>("DeleteDocumentAsync", request => HandleSignalRRequest(
            token => ProcessDeleteDocumentRequest(connection, request, token), nameof(ProcessDeleteDocumentRequest)));

        connection.On<UploadDocumentRequest>("UploadDocumentAsync", request => HandleSignalRRequest(
            token => ProcessUploadDocumentRequest(connection, request, token), nameof(ProcessUploadDocumentRequest)));

        connection.On<GetAuditRequest>("GetAuditAsync", request => HandleSignalRRequest(
            token => ProcessGetAuditRequest(connection, request, token), nameof(ProcessGetAuditRequest)));

        connection.On<GetAllVersionsForDocumentRequest>("GetAllVersionsForDocumentAsync", request => HandleSignalRRequest(
            token => ProcessGetAllVersionsForDocumentRequest(connection, request, token), nameof(ProcessGetAllVersionsForDocumentRequest)));

        connection.On<UploadNewVersionRequest>("UploadNewVersionAsync", request => HandleSignalRRequest(
            token => ProcessUploadNewVersionRequest(connection, request, token), nameof(ProcessUploadNewVersionRequest)));

        connection.On<SetAsMostRecentVersionRequest>("SetAsMostRecentVersionAsync", request => HandleSignalRRequest(
            token => ProcessSetAsMostRecentVersionRequest(connection, request, token), nameof(ProcessSetAsMostRecentVersionRequest)));

        // The Sync request type is reached through the CloudModels alias because no using
        // directive imports its namespace.
        connection.On<CloudModels.Sync.GetAllSyncsRequest>("GetAllSyncsAsync", request => HandleSignalRRequest(
            token => ProcessGetAllSyncsRequest(connection, request, token), nameof(ProcessGetAllSyncsRequest)));
    }

    /// <summary>
    /// Returns a completed task at once, so the hub client can go on dispatching messages while
    /// processMethod runs on the thread pool. The returned task therefore says nothing about
    /// whether the request succeeded. The outcome shows only in the logs and in the reply the
    /// Process method sends.
    /// </summary>
    private Task HandleSignalRRequest(Func<CancellationToken, Task> processMethod, string methodName)
    {
        // The task is discarded. Every exception it can raise ends in one of the catch blocks
        // below, so it never finishes faulted. Each Process method catches its own errors, so
        // these blocks mostly see failures raised while a Failed reply is being sent.
        _ = Task.Run(async () =>
        {
            // Each request gets its own five-minute budget. The token reaches the user lookup, the
            // gateway call and the success reply, and cancels whichever of them is running when it
            // fires.
            var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            try
            {
                await processMethod(cts.Token);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // The when filter picks out this token's own timeout. A cancellation from any
                // other source falls to the next block and is logged with its exception.
                _logger.LogWarning("{methodName} was cancelled due to timeout (5 minutes).", methodName);
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogWarning(ex, "{methodName} was cancelled.", methodName);
            }
            catch (Exception ex)
            {
                // Any other failure is logged and swallowed, because nothing awaits this task.
                _logger.LogError(ex, "Exception in {methodName}.", methodName);
            }
            finally
            {
                // Disposing releases the timer behind the timeout, whether the work finished,
                // failed or was cancelled.
                cts?.Dispose();
            }
        });
        return Task.CompletedTask;   // the hub client goes on to the next request while this one runs
    }

    /// <summary>
    /// Turns the cloud user ID string carried in a request into the mapped local user entity
    /// through the UserMappings table. It throws ArgumentException when the string is not a GUID,
    /// for example "abc". It throws a plain Exception with the message "User mapping not found"
    /// when no mapping row exists or the row has no linked user. Callers handle both like any other
    /// failure and send a Failed reply.
    /// </summary>
    private async Task<LantalixUser> MapUserAsync(string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The scope, and the DbContext it resolves, is disposed when the method returns, so
            // the returned entity is no longer attached to a context.
            using var scope = _serviceScopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // The ID is parsed before any query runs, so a malformed ID never reaches the
            // database.
            if (!Guid.TryParse(userId, out var cloudUserId))
            {
                _logger.LogError("Invalid user ID format: {UserId}", userId);
                throw new ArgumentException("Invalid user ID format", nameof(userId));
            }

            _logger.LogDebug("Looking up user mapping for cloud user ID {CloudUserId}", cloudUserId);
            // AsNoTracking fits this read-only lookup. Include loads the linked user in the same
            // query, so it can still be read after the scope is disposed.
            var userMapping = await context.UserMappings
                .AsNoTracking()
                .Include(u => u.LantalixUser)
                .FirstOrDefaultAsync(u => u.CloudUserId == cloudUserId, cancellationToken);

            if (userMapping == null)
            {
                // The count and the CloudUsers check run only on this miss path and only feed the
                // warning. Together they show whether the cloud user is unknown or is known but
                // lacks a mapping.
                var totalMappings = await context.UserMappings.CountAsync(cancellationToken);
                var cloudUserExists = await context.CloudUsers.AnyAsync(u => u.Id == cloudUserId, cancellationToken);

                _logger.LogWarning(
                    "No user mapping found for cloud user ID {CloudUserId}. Total mappings in DB: {TotalMappings}. Cloud user exists in CloudUsers table: {CloudUserExists}",
                    cloudUserId, totalMappings, cloudUserExists);
                throw new Exception("User mapping not found");
            }
            // A mapping row can come back without its linked user. This case is thrown with the
            // same message as a missing mapping, so the catch filter below lets it pass without
            // logging it a second time.
            if (userMapping.LantalixUser == null)
            {
                _logger.LogWarning(
                    "User mapping found for cloud user ID {CloudUserId} (mapping ID {MappingLantalixId}) but LantalixUser is null",
                    cloudUserId, userMapping.LantalixUserId);
                throw new Exception("User mapping not found");
            }

            _logger.LogDebug(
                "Resolved cloud user {CloudUserId} -> Lantalix user '{LantalixUsername}' ({LantalixUserId})",
                cloudUserId, userMapping.LantalixUser.Username, userMapping.LantalixUser.Id);

            return userMapping.LantalixUser;
        }
        catch (Exception ex) when (ex is not ArgumentException && ex.Message != "User mapping not found")
        {
            // The filter lets the two expected failures above, already logged where they were
            // thrown, pass without a second entry. It matches the not-found case by its exact
            // message text, so changing that text would make those failures be logged here as
            // well. Anything else, including a cancelled query, is logged here and rethrown
            // unchanged.
            _logger.LogError(ex, "Unexpected error mapping user for userId {UserId}", userId);
            throw;
        }
    }

    /// <summary>
    /// Resolves the user, converts the cloud search into a local search bound to that user's ID,
    /// and replies with one page of results. Page and PageSize are echoed from the request. The
    /// documents and the total count come from the gateway result.
    /// </summary>
    private async Task ProcessSearchRequest(HubConnection connection, SearchRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var user = await MapUserAsync(request.User, cancellationToken);

            // The local search carries the mapped user's ID, not the cloud user string.
            var pipeRequest = request.ToSearchRequest(user.Id);
            var result = await _gatewayConnection.SearchAsync(pipeRequest, cancellationToken);

            var response = new global::Lantalix.Services.LantalixConnector.Shared.Models.Search.SearchResponse
            {
                CallId = request.CallId,
                Page = request.Page,
                PageSize = request.PageSize,
                State = CloudModels.ResponseState.Successful,
                DocumentData = result.DocumentData.ConvertAll(d => d.MapToDocumentData()),
                TotalDocumentsFound = result.TotalDocumentsFound
            };

            // Logs the overall total next to the number of documents actually on this page, for
            // example 60 found with 25 on page 2.
            _logger.LogInformation("Found {documentCount} documents in total for query '{searchQuery}'. {documents} on page {page}", response.TotalDocumentsFound, request.Query, response.DocumentData.Count, response.Page);
            // The success reply is sent with the request token. If the timeout fires during the
            // send, the catch below then attempts a Failed reply.
            await connection.InvokeAsync("SearchHandlerAsync", response, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessSearchRequest for CallId {CallId}", request.CallId);
            // A Failed reply is attempted only while connected. Invoking on a connection that is
            // not connected would throw from inside this catch and escape to HandleSignalRRequest.
            if (connection.State == HubConnectionState.Connected)
            {
                // CancellationToken.None keeps the failure reply from being cancelled by the same
                // timeout that may have caused the failure. Only CallId and State are set, so
                // every other field keeps its default.
                await connection.InvokeAsync("SearchHandlerAsync", new global::Lantalix.Services.LantalixConnector.Shared.Models.Search.SearchResponse
                {
                    CallId = request.CallId,
                    State = CloudModels.ResponseState.Failed
                }, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Needs no user mapping. The request's own TemplateType is passed into its conversion, and the
    /// returned templates are mapped one by one into template info objects.
    /// </summary>
    private async Task ProcessGetTemplateRequest(HubConnection connection, GetTemplateRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var localResponse = await _gatewayConnection.GetTemplatesAsync(request.ToGetTemplatesRequest(request.TemplateType), cancellationToken);

            var response = new global::Lantalix.Services.LantalixConnector.Shared.Models.Template.GetTemplateResponse
            {
                CallId = request.CallId,
                Templates = localResponse.Templates.ConvertAll(t => t.MapToTemplateInfo()),
                State = CloudModels.ResponseState.Successful
            };

            await connection.InvokeAsync("GetTemplatesHandlerAsync", response, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetTemplateRequest for CallId {CallId}", request.CallId);
            if (connection.State == HubConnectionState.Connected)
            {
                await connection.InvokeAsync("GetTemplatesHandlerAsync", new global::Lantalix.Services.LantalixConnector.Shared.Models.Template.GetTemplateResponse
                {
                    CallId = request.CallId,
                    State = CloudModels.ResponseState.Failed
                }, CancellationToken.None);
            }
        }
    }

    private async Task ProcessGetTemplateGroupRequest(HubConnection connection, GetTemplateGroupRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // A new, empty local request is sent, so nothing in the cloud request other than
            // CallId affects the result.
            var localResponse = await _gatewayConnection.GetTemplateGroupsAsync(new LocalModels.Template.GetTemplateGroupsRequest(), cancellationToken);

            var response = new global::Lantalix.Services.LantalixConnector.Shared.Models.Template.GetTemplateGroupResponse
            {
                CallId = request.CallId,
                TemplateGroups = localResponse.Groups.ConvertAll(g => g.MapToTemplateInfo()),
                State = CloudModels.ResponseState.Successful
            };

            await connection.InvokeAsync("GetTemplateGroupsHandlerAsync", response, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetTemplateGroupRequest for CallId {CallId}", request.CallId);
            if (connection.State == HubConnectionState.Connected)
            {
                await connection.InvokeAsync("GetTemplateGroupsHandlerAsync", new global::Lantalix.Services.LantalixConnector.Shared.Models.Template.GetTemplateGroupResponse
                {
                    CallId = request.CallId,
                    State = CloudModels.ResponseState.Failed
                }, CancellationToken.None);
            }
        }
    }

    private async Task ProcessGetExtensionsRequest(HubConnection connection, GetExtensionsRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // As with template groups, an empty local request is sent. Each returned extension
            // value is wrapped in its own Extensions object.
            var localResponse = await _gatewayConnection.GetAllExtensionsAsync(new LocalModels.Extension.GetExtensionsRequest(), cancellationToken);

            var response = new global::Lantalix.Services.LantalixConnector.Shared.Models.Extension.GetExtensionsResponse
            {
                CallId = request.CallId,
                Extensions = localResponse.Extensions.ConvertAll(ext => new global::Lantalix.Services.LantalixConnector.Shared.Models.Extension.Extensions { Extension = ext }),
                State = CloudModels.ResponseState.Successful
            };

            await connection.InvokeAsync("GetExtensionsHandlerAsync", response, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetExtensionsRequest for CallId {CallId}", request.CallId);
            if (connection.State == HubConnectionState.Connected)
            {
                await connection.InvokeAsync("GetExtensionsHandlerAsync", new global::Lantalix.Services.LantalixConnector.Shared.Models.Extension.GetExtensionsResponse
                {
                    CallId = request.CallId,
                    State = CloudModels.ResponseState.Failed
                }, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Resolves the user, then asks the gateway for the files linked to one document on that user's
    /// behalf.
    /// </summary>
    private async Task ProcessGetLinkedFilesRequest(HubConnection connection, GetLinkedFilesForDocumentRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var user = await MapUserAsync(request.User, cancellationToken);

            var localResponse = await _gatewayConnection.GetLinkedFilesForDocumentAsync(
                request.MapToGetLinkedFilesForDocumentRequest(user.Id), cancellationToken);

            // HasLinks is worked out here, not taken from the gateway: zero linked files gives
            // false, and one or more gives true. DocumentState and LinkedFilesState are copied
            // through unchanged.
            var response = new global::Lantalix.Services.LantalixConnector.Shared.Models.Document.GetLinkedFilesResponse
            {
                CallId = request.CallId,
                LinkedFiles = localResponse.LinkedFiles.ConvertAll(f => f.MapToDocumentData()),
                DocumentState = localResponse.DocumentState,
                LinkedFilesState = localResponse.LinkedFilesState,
                HasLinks = localResponse.LinkedFiles.Count > 0,
                State = CloudModels.ResponseState.Successful
            };
            await connection.InvokeAsync("GetLinkedFilesForDocumentHandlerAsync", response, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetLinkedFilesRequest for CallId {CallId}", request.CallId);
            if (connection.State == HubConnectionState.Connected)
            {
                await connection.InvokeAsync("GetLinkedFilesForDocumentHandlerAsync", new global::Lantalix.Services.LantalixConnector.Shared.Models.Document.GetLinkedFilesResponse
                {
                    CallId = request.CallId,
                    State = CloudModels.ResponseState.Failed
                }, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// The gateway returns the content Base64-encoded, together with its MIME type and file name.
    /// DocumentId is echoed from the request rather than read from the gateway response.
    /// </summary>
    private async Task ProcessGetDataForDocumentRequest(HubConnection connection, GetDataForDocumentRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var user = await MapUserAsync(request.User, cancellationToken);

            var localResponse = await _gatewayConnection.GetDataForDocumentAsync(request.MapToGetDataForDocumentRequest(user.Id), cancellationToken);

            var response = new global::Lantalix.Services.LantalixConnector.Shared.Models.Document.GetDataForDocumentResponse
            {
                CallId = request.CallId,
                DocumentId = request.DocumentId,
                Base64Content = localResponse.Base64Content,
                MimeType = localResponse.MimeType,
                DocumentState = localResponse.DocumentState,
                DataState = localResponse.DataState,
                FileName = localResponse.FileName,
                State = CloudModels.ResponseState.Successful
            };

            await connection.InvokeAsync("GetDataForDocumentHandlerAsync", response, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetDataForDocumentRequest for CallId {CallId}", request.CallId);
            if (connection.State == HubConnectionState.Connected)
            {
                // Unlike most failure replies, this one sets the content, MIME type and file name
                // to empty strings instead of leaving them at their defaults. It keeps the
                // request's DocumentId, so the reply still names the document.
                await connection.InvokeAsync("GetDataForDocumentHandlerAsync", new global::Lantalix.Services.LantalixConnector.Shared.Models.Document.GetDataForDocumentResponse
                {
                    CallId = request.CallId,
                    State = CloudModels.ResponseState.Failed,
                    DocumentId = request.DocumentId,
                    Base64Content = string.Empty,
                    MimeType = string.Empty,
                    FileName = string.Empty
                }, CancellationToken.None);
            }
        }
    }

    private async Task ProcessGetThumbnailForDocumentRequest(HubConnection connection, GetThumbnailForDocumentRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var user = await MapUserAsync(request.User, cancellationToken);

            var localResponse = await _gatewayConnection.GetThumbnailForDocumentAsync(
                request.MapToGetThumbnailForDocumentRequest(user.Id), cancellationToken);

            // FileName is always empty on success. Only the content, MIME type and document state
            // come from the gateway, and DocumentId is echoed from the request.
            var response = new global::Lantalix.Services.LantalixConnector.Shared.Models.Document.GetThumbnailForDocumentResponse
            {
                CallId = request.CallId,
                DocumentId = request.DocumentId,
                Base64Content = localResponse.Base64Content,
                MimeType = localResponse.MimeType,
                FileName = string.Empty,
                DocumentState = localResponse.DocumentState,
                State = CloudModels.ResponseState.Successful
            };

            await connection.InvokeAsync("GetThumbnailForDocumentHandlerAsync", response, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetThumbnailForDocumentRequest for CallId {CallId}", request.CallId);
            if (connection.State == HubConnectionState.Connected)
            {
                // Like the document data failure, this reply fills the text fields with empty
                // strings and keeps the DocumentId.
                await connection.InvokeAsync("GetThumbnailForDocumentHandlerAsync", new global::Lantalix.Services.LantalixConnector.Shared.Models.Document.GetThumbnailForDocumentResponse
                {
                    CallId = request.CallId,
                    State = CloudModels.ResponseState.Failed,
                    DocumentId = request.DocumentId,
                    Base64Content = string.Empty,
                    MimeType = string.Empty,
                    FileName = string.Empty
                }, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// No user is resolved for index lookups, so the local request is built from the cloud request
    /// alone.
    /// </summary>
    private async Task ProcessGetIndexesRequest(HubConnection connection, GetIndexesRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var localResponse = await _gatewayConnection.GetIndexesAsync(MapperExtensions.MapToGetIndexesRequest(request), cancellationToken);

            var response = new global::Lantalix.Services.LantalixConnector.Shared.Models.Template.GetIndexesResponse
            {
                CallId = request.CallId,
                Indexes = localResponse.Indexes.ConvertAll(i => i.MapToIndexInfo()),
                State = CloudModels.ResponseState.Successful
            };

            await connection.InvokeAsync("GetIndexesHandlerAsync", response, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetIndexesRequest for CallId {CallId}", request.CallId);
            if (connection.State == HubConnectionState.Connected)
            {
                await connection.InvokeAsync("GetIndexesHandlerAsync", new global::Lantalix.Services.LantalixConnector.Shared.Models.Template.GetIndexesResponse
                {
                    CallId = request.CallId,
                    State = CloudModels.ResponseState.Failed
                }, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Also runs without a user. The conversion takes no user ID, and each protection in the
    /// gateway response is mapped one by one.
    /// </summary>
    private async Task ProcessGetDocumentProtectionsRequest(HubConnection connection, GetDocumentProtectionsRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var localResponse = await _gatewayConnection.GetDocumentProtectionsAsync(request.MapToGetDocumentProtectionsRequest(), cancellationToken);

            var response = new global::Lantalix.Services.LantalixConnector.Shared.Models.Search.GetDocumentProtectionsResponse
            {
                CallId = request.CallId,
                DocumentProtections = localResponse.DocumentProtections.ConvertAll(p => p.MapToDocumentProtection()),
                State = CloudModels.ResponseState.Successful
            };

            await connection.InvokeAsync("GetDocumentProtectionsHandlerAsync", response, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetDocumentProtectionsRequest for CallId {CallId}", request.CallId);
            if (connection.State == HubConnectionState.Connected)
            {
                await connection.InvokeAsync("GetDocumentProtectionsHandlerAsync", new global::Lantalix.Services.LantalixConnector.Shared.Models.Search.GetDocumentProtectionsResponse
                {
                    CallId = request.CallId,
                    State = CloudModels.ResponseState.Failed
                }, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Document changes pass the mapped user's ID into the local request. On success the reply's
    /// DocumentId comes from the gateway response, not from the request.
    /// </summary>
    private async Task ProcessUpdateDocumentRequest(HubConnection connection, UpdateDocumentRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var user = await MapUserAsync(request.User, cancellationToken);

            var localRequest = request.MapToUpdateDocumentRequest(user.Id);
            var localResponse = await _gatewayConnection.UpdateDocumentAsync(localRequest, cancellationToken);

            var response = new global::Lantalix.Services.LantalixConnector.Shared.Models.Document.UpdateDocumentResponse
            {
                CallId = request.CallId,
                DocumentId = localResponse.DocumentId,
                State = CloudModels.ResponseState.Successful
            };

            await connection.InvokeAsync("UpdateDocumentHandlerAsync", response, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessUpdateDocumentRequest for CallId {CallId}", request.CallId);
            if (connection.State == HubConnectionState.Connected)
            {
                // The failure reply sets only CallId and State, so DocumentId keeps its default.
                await connection.InvokeAsync("UpdateDocumentHandlerAsync", new global::Lantalix.Services.LantalixConnector.Shared.Models.Document.UpdateDocumentResponse
                {
                    CallId = request.CallId,
                    State = CloudModels.ResponseState.Failed
                }, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Same flow as the update. The DocumentId returned on success is the one the gateway reports
    /// for the delete.
    /// </summary>
    private async Task ProcessDeleteDocumentRequest(HubConnection connection, DeleteDocumentRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var user = await MapUserAsync(request.User, cancellationToken);

            var localRequest = request.MapToDeleteDocumentRequest(user.Id);
            var localResponse = await _gatewayConnection.DeleteDocumentAsync(localRequest, cancellationToken);

            var response = new global::Lantalix.Services.LantalixConnector.Shared.Models.Document.DeleteDocumentResponse
            {
                CallId = request.CallId,
                DocumentId = localResponse.DocumentId,
                State = CloudModels.ResponseState.Successful
            };

            await connection.InvokeAsync("DeleteDocumentHandlerAsync", response, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessDeleteDocumentRequest for CallId {CallId}", request.CallId);
            if (connection.State == HubConnectionState.Connected)
            {
                await connection.InvokeAsync("DeleteDocumentHandlerAsync", new global::Lantalix.Services.LantalixConnector.Shared.Models.Document.DeleteDocumentResponse
                {
                    CallId = request.CallId,
                    State = CloudModels.ResponseState.Failed
                }, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// The mapped user's ID goes into the local upload request. The DocumentId sent back on success
    /// is the ID the gateway reports for the stored document.
    /// </summary>
    private async Task ProcessUploadDocumentRequest(HubConnection connection, UploadDocumentRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var user = await MapUserAsync(request.User, cancellationToken);

            var localRequest = request.MapToUploadDocumentRequest(user.Id);
            var localResponse = await _gatewayConnection.UploadDocumentAsync(localRequest, cancellationToken);

            var response = new global::Lantalix.Services.LantalixConnector.Shared.Models.Upload.UploadDocumentResponse
            {
                CallId = request.CallId,
                DocumentId = localResponse.DocumentId,
                State = CloudModels.ResponseState.Successful
            };

            await connection.InvokeAsync("UploadDocumentHandlerAsync", response, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessUploadDocumentRequest for CallId {CallId}", request.CallId);
            if (connection.State == HubConnectionState.Connected)
            {
                await connection.InvokeAsync("UploadDocumentHandlerAsync", new global::Lantalix.Services.LantalixConnector.Shared.Models.Upload.UploadDocumentResponse
                {
                    CallId = request.CallId,
                    State = CloudModels.ResponseState.Failed
                }, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Replies with the same UploadDocumentResponse type as a first upload, but sends it to
    /// UploadNewVersionHandlerAsync, so the client tells the two apart by handler name.
    /// </summary>
    private async Task ProcessUploadNewVersionRequest(HubConnection connection, UploadNewVersionRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var user = await MapUserAsync(request.User, cancellationToken);

            var localRequest = request.MapToUploadNewVersionRequest(user.Id);
            var localResponse = await _gatewayConnection.UploadNewVersionAsync(localRequest, cancellationToken);

            var response = new global::Lantalix.Services.LantalixConnector.Shared.Models.Upload.UploadDocumentResponse
            {
                CallId = request.CallId,
                DocumentId = localResponse.DocumentId,
                State = CloudModels.ResponseState.Successful
            };

            await connection.InvokeAsync("UploadNewVersionHandlerAsync", response, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessUploadNewVersionRequest for CallId {CallId}", request.CallId);
            if (connection.State == HubConnectionState.Connected)
            {
                await connection.InvokeAsync("UploadNewVersionHandlerAsync", new global::Lantalix.Services.LantalixConnector.Shared.Models.Upload.UploadDocumentResponse
                {
                    CallId = request.CallId,
                    State = CloudModels.ResponseState.Failed
                }, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Both the audit user list and the audit entry list are converted element by element. The
    /// DocumentId comes from the gateway response.
    /// </summary>
    private async Task ProcessGetAuditRequest(HubConnection connection, GetAuditRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var user = await MapUserAsync(request.User, cancellationToken);

            var localRequest = request.MapToGetAuditRequest(user.Id);
            var localResponse = await _gatewayConnection.GetAuditAsync(localRequest, cancellationToken);

            var response = new global::Lantalix.Services.LantalixConnector.Shared.Models.Audit.GetAuditResponse
            {
                CallId = request.CallId,
                DocumentId = localResponse.DocumentId,
                AuditUsers = localResponse.AuditUsers.ConvertAll(u => u.MapToAuditUser()),
                AuditEntries = localResponse.AuditEntries.ConvertAll(e => e.MapToAuditEntry()),
                State = CloudModels.ResponseState.Successful
            };

            await connection.InvokeAsync("GetAuditHandlerAsync", response, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetAuditRequest for CallId {CallId}", request.CallId);
            if (connection.State == HubConnectionState.Connected)
            {
                await connection.InvokeAsync("GetAuditHandlerAsync", new global::Lantalix.Services.LantalixConnector.Shared.Models.Audit.GetAuditResponse
                {
                    CallId = request.CallId,
                    State = CloudModels.ResponseState.Failed
                }, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Each document version in the gateway response is mapped one by one. The failure reply
    /// carries no versions, only CallId and State.
    /// </summary>
    private async Task ProcessGetAllVersionsForDocumentRequest(HubConnection connection, GetAllVersionsForDocumentRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var user = await MapUserAsync(request.User, cancellationToken);

            var localRequest = request.MapToGetAllVersionsForDocumentRequest(user.Id);
            var localResponse = await _gatewayConnection.GetAllVersionsForDocumentAsync(localRequest, cancellationToken);

            var response = new global::Lantalix.Services.LantalixConnector.Shared.Models.Document.GetAllVersionsForDocumentResponse
            {
                CallId = request.CallId,
                DocumentVersions = localResponse.DocumentVersions.ConvertAll(v => v.MapToDocumentVersion()),
                State = CloudModels.ResponseState.Successful
            };

            await connection.InvokeAsync("GetAllVersionsForDocumentHandlerAsync", response, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetAllVersionsForDocumentRequest for CallId {CallId}", request.CallId);
            if (connection.State == HubConnectionState.Connected)
            {
                await connection.InvokeAsync("GetAllVersionsForDocumentHandlerAsync", new global::Lantalix.Services.LantalixConnector.Shared.Models.Document.GetAllVersionsForDocumentResponse
                {
                    CallId = request.CallId,
                    State = CloudModels.ResponseState.Failed
                }, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// This method and ProcessGetAllSyncsRequest declare the token without a default. The
    /// registered handler always passes the timeout token created in HandleSignalRRequest.
    /// </summary>
    private async Task ProcessSetAsMostRecentVersionRequest(HubConnection connection, SetAsMostRecentVersionRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var user = await MapUserAsync(request.User, cancellationToken);

            var localRequest = request.MapToSetAsMostRecentVersionRequest(user.Id);
            var localResponse = await _gatewayConnection.SetAsMostRecentVersionAsync(localRequest, cancellationToken);

            var response = new global::Lantalix.Services.LantalixConnector.Shared.Models.Document.SetAsMostRecentVersionResponse
            {
                CallId = request.CallId,
                DocumentId = localResponse.DocumentId,
                State = CloudModels.ResponseState.Successful
            };

            await connection.InvokeAsync("SetAsMostRecentVersionHandlerAsync", response, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessSetAsMostRecentVersionRequest for CallId {CallId}", request.CallId);
            if (connection.State == HubConnectionState.Connected)
            {
                // This failure reply also echoes the request's DocumentId, which the update,
                // delete and upload failure replies do not.
                await connection.InvokeAsync("SetAsMostRecentVersionHandlerAsync", new global::Lantalix.Services.LantalixConnector.Shared.Models.Document.SetAsMostRecentVersionResponse
                {
                    CallId = request.CallId,
                    State = CloudModels.ResponseState.Failed,
                    DocumentId = request.DocumentId
                }, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Resolves the user and lists that user's syncs from the gateway, converting each one to the
    /// cloud sync data shape.
    /// </summary>
    private async Task ProcessGetAllSyncsRequest(HubConnection connection, CloudModels.Sync.GetAllSyncsRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var user = await MapUserAsync(request.User, cancellationToken);

            // The conversion is called as a static MapperExtensions method, with the mapped user's
            // ID as its second argument.
            var localRequest = MapperExtensions.MapToGetAllSyncsRequest(request, user.Id);
            var localResponse = await _gatewayConnection.GetAllSyncsAsync(localRequest, cancellationToken);

            var response = new global::Lantalix.Services.LantalixConnector.Shared.Models.Sync.GetAllSyncsResponse
            {
                CallId = request.CallId,
                Syncs = localResponse.Syncs.ConvertAll(s => s.MapToSyncData()),
                State = CloudModels.ResponseState.Successful
            };

            await connection.InvokeAsync("GetAllSyncsHandlerAsync", response, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetAllSyncsRequest for CallId {CallId}", request.CallId);
            if (connection.State == HubConnectionState.Connected)
            {
                await connection.InvokeAsync("GetAllSyncsHandlerAsync", new global::Lantalix.Services.LantalixConnector.Shared.Models.Sync.GetAllSyncsResponse
                {
                    CallId = request.CallId,
                    State = CloudModels.ResponseState.Failed
                }, CancellationToken.None);
            }
        }
    }
}
