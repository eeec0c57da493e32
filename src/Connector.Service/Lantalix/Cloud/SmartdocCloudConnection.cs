/*
 * Keeps a SignalR connection to the cloud hub and answers the requests pushed over it through the
 * local gateway connection. ReStartAsync runs dispose, init and start in that order.
 * InitConnectionAsync gets HMAC credentials from configuration or the database, builds a new
 * HubConnection with a signed Authorization header and registers one handler per request type.
 * StartConnectionAsync starts it with 10-second retries, creates a connector registration if none
 * is stored and runs user mapping. Each handler runs on the thread pool with a 5-minute timeout,
 * maps the cloud user to a local user, calls the gateway and replies by invoking a hub handler
 * method with the request's CallId, or with an Error state on failure.
 */
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using Connector.Service.config;
using Connector.Service.Data;
using Connector.Service.Services.UserMapping;
using Connector.Service.Lantalix.Gateway;
using Flurl;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Refit;
using Smartdoc.Services.SmartdocConnector.Shared.Models.Audit;
using Smartdoc.Services.SmartdocConnector.Shared.Models.Connector;
using Smartdoc.Services.SmartdocConnector.Shared.Models.Document;
using Smartdoc.Services.SmartdocConnector.Shared.Models.Extension;
using Smartdoc.Services.SmartdocConnector.Shared.Models.Search;
using Smartdoc.Services.SmartdocConnector.Shared.Models.Sync;
using Smartdoc.Services.SmartdocConnector.Shared.Models.Template;
using Smartdoc.Services.SmartdocConnector.Shared.Models.Upload;

namespace Connector.Service.Lantalix.Cloud;

/// <summary>
/// Manages the SignalR connection to Smartdoc cloud for receiving and processing requests.
/// <para>
/// Each SignalR message handler runs on its own task with its own cancellation timeout.
/// </para>
/// </summary>
internal sealed class SmartdocCloudConnection
{
    /// <summary>
    /// Supplies the base Uri to which InitConnectionAsync appends the hub path; it is read again on
    /// every initialisation, so each restart picks up the current value.
    /// </summary>
    private readonly IOptions<CloudOptions> _cloudOptions;
    /// <summary>
    /// This object lives across many requests, so every database lookup and the user-mapping
    /// service are resolved from a fresh scope. That way no ApplicationDbContext outlives the
    /// single operation that created it.
    /// </summary>
    private readonly IServiceScopeFactory _serviceScopeFactory;
    /// <summary>
    /// Configuration credentials take precedence over the database when ClientId, ClientSecret and
    /// TenantId are all set. CreateConnectorRegistrationAsync may also write a new
    /// ConnectorRegistrationId into this in-memory value.
    /// </summary>
    private readonly IOptions<HmacConfigOptions> _hmacConfigOptions;
    /// <summary>
    /// Only DelayBeforeFirstRun is read from these options, by TriggerUserMappingAsync.
    /// </summary>
    private readonly IOptions<MapperOptions> _mapperOptions;
    private readonly ILogger<SmartdocCloudConnection> _logger;
    /// <summary>
    /// Every Process method forwards its translated request here and maps the gateway's result back
    /// into the hub's response model.
    /// </summary>
    private readonly SmartdocGatewayConnection _gatewayConnection;
    /// <summary>
    /// Replaced by each InitConnectionAsync and set to null by DisposeConnectionCoreAsync. The
    /// Process methods read it when they send, so a reply goes over whatever connection the field
    /// holds at that moment, or is skipped if it is null.
    /// </summary>
    private HubConnection? _signalRConnection;
    /// <summary>
    /// Set during InitConnectionAsync and used twice: as the connection target and as the request
    /// URI that the Authorization header is signed over.
    /// </summary>
    private Uri? _hubUrl;
    /// <summary>
    /// Taken only by DisposeConnectionAsync, so that the Closed handler and the restart or retry
    /// paths never dispose the connection at the same time.
    /// </summary>
    private readonly SemaphoreSlim _connectionLock;

    /// <summary>
    /// Only stores its dependencies and opens nothing; no HubConnection exists until ReStartAsync
    /// has run InitConnectionAsync.
    /// </summary>
    public SmartdocCloudConnection(IOptions<CloudOptions> options,
        IServiceScopeFactory serviceScopeFactory,
        IOptions<HmacConfigOptions> hmacOptions,
        IOptions<MapperOptions> mapperOptions,
        ILogger<SmartdocCloudConnection> logger,
        SmartdocGatewayConnection gatewayConnection)
    {
        _cloudOptions = options;
        _serviceScopeFactory = serviceScopeFactory;
        _hmacConfigOptions = hmacOptions;
        _mapperOptions = mapperOptions;
        _logger = logger;
        // One permit, so the semaphore works as an async mutex around disposal.
        _connectionLock = new SemaphoreSlim(1, 1);
        _gatewayConnection = gatewayConnection;
    }

    /// <summary>
    /// False while no connection has been built or after disposal has nulled the field, and also in
    /// the Connecting, Reconnecting and Disconnected states.
    /// </summary>
    public bool IsConnected => _signalRConnection?.State == HubConnectionState.Connected;

    /// <summary>
    /// Builds and wires a new HubConnection but does not start it; StartConnectionAsync does that.
    /// It overwrites _signalRConnection, so callers dispose the previous connection first, as
    /// ReStartAsync and the retry path in StartConnectionAsync both do.
    /// </summary>
    private async Task InitConnectionAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Initializing SignalR connection...");

        // Paces credential retries at 10 seconds. Because the loop is a do-while, the first
        // attempt runs immediately and the timer is only awaited after a miss.
        using var periodicTimer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        SmartdocConnection? attemptedCredentials;
        do
        {
            try
            {
                // A null result means neither configuration nor the database has credentials yet.
                // A thrown error is logged and treated the same way, so both cases wait for the
                // next tick and try again.
                attemptedCredentials = await GetHmacCredentials(cancellationToken);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error retrieving HMAC credentials");
                attemptedCredentials = null;
            }
        } while (attemptedCredentials == null && await periodicTimer.WaitForNextTickAsync(cancellationToken));

        // The loop only ends with null when the tick wait returns false instead of throwing on
        // cancellation; this turns that case into an ArgumentNullException rather than building a
        // connection without credentials.
        ArgumentNullException.ThrowIfNull(attemptedCredentials);

        _logger.LogInformation("Credentials successfully retrieved from the database.");

        // Flurl appends the segments to the configured base, so a base path of /api becomes
        // /api/connector/smartdoc/hub.
        var uri = _cloudOptions.Value.Uri
            .AppendPathSegments("connector", "smartdoc", "hub");
        _hubUrl = uri.ToUri();
        // The Authorization header is computed once, here at build time. Every StartAsync on this
        // HubConnection sends the same header, and new credentials only take effect when a new
        // connection is built.
        _signalRConnection = new HubConnectionBuilder()
            .WithUrl(_hubUrl, opt =>
            {
                // SignalR only allows skipping the negotiate request when the transport is fixed
                // to WebSockets, which is why both settings go together.
                opt.SkipNegotiation = true;
                opt.Transports = Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets;
                // The signature covers a GET on the full hub URL, with an empty user id, a default
                // timestamp and no content hash.
                opt.Headers.Add("Authorization", global::Smartdoc.Authentication.Hmac.Client.HmacAuthenticationHelper
                    .GenerateAuthenticationHeaderString(attemptedCredentials.ClientId,
                        attemptedCredentials.ClientSecret,
                        httpMethod: "GET",
                        requestUri: _hubUrl.ToString(),
                        userId: string.Empty,
                        requestTimestamp: default,
                        contentHash: null));
            })
            .Build();

        // Captured per connection so that the Closed handler below can tell whether the connection
        // that closed is still the current one.
        var registeredConnection = _signalRConnection;

        // Fires for every close of this connection, graceful or not, and in each case ends by
        // releasing the connection.
        _signalRConnection.Closed += async error =>
        {
            if (error != null)
            {
                _logger.LogError(error, "SignalR connection closed with error");

                // Check if it's an authentication failure
                if (error is HttpRequestException httpEx)
                {
                    // A 401 or 403 only adds a warning here; nothing reconnects from this handler,
                    // and new credentials are fetched only when InitConnectionAsync runs again.
                    if (httpEx.StatusCode == HttpStatusCode.Unauthorized ||
                        httpEx.StatusCode == HttpStatusCode.Forbidden)
                    {
                        _logger.LogWarning(
                            "Connection closed due to authentication failure. Will reinitialize with fresh credentials on next restart.");
                    }
                }
            }
            else
            {
                _logger.LogInformation("SignalR connection closed gracefully");
            }

            // Passing the captured instance means a late Closed event from an older connection
            // cannot dispose a newer one that a restart has already put in the field.
            await DisposeConnectionAsync(registeredConnection);
        };

        // REQUEST Methods: HandleSignalRRequest() + process method
        _signalRConnection.On<SearchRequest>("SearchAsync", request =>
            HandleSignalRRequest(token => ProcessSearchRequest(request, token), nameof(ProcessSearchRequest)));
        
        // Every registration follows the same pattern: the hub method name must match what the
        // cloud sends, and the typed payload is handed to HandleSignalRRequest, which returns at
        // once. The reply is not a return value; the Process method invokes a separate hub method
        // named with a HandlerAsync suffix and carrying the same CallId.
        _signalRConnection.On<GetTemplateRequest>("GetTemplatesAsync", request =>
            HandleSignalRRequest(token => ProcessGetTemplateRequest(request, token), nameof(ProcessGetTemplateRequest)));
        
        _signalRConnection.On<GetTemplateGroupRequest> ("GetTemplateGroupsAsync", request =>
            HandleSignalRRequest(token => ProcessGetTemplateGroupRequest(request, token), nameof(ProcessGetTemplateGroupRequest)));
        
        _signalRConnection.On<GetExtensionsRequest>("GetExtensionsAsync", request =>
            HandleSignalRRequest(token => ProcessGetExtensionsRequest(request, token), nameof(ProcessGetExtensionsRequest)));
        
        _signalRConnection.On<GetLinkedFilesForDocumentRequest>("GetLinkedFilesForDocumentAsync", request =>
            HandleSignalRRequest(token => ProcessGetLinkedFilesRequest(request, token), nameof(ProcessGetLinkedFilesRequest)));
        
        _signalRConnection.On<GetDataForDocumentRequest>("GetDataForDocumentAsync", request =>
            HandleSignalRRequest(token => ProcessGetDataForDocumentRequest(request, token), nameof(ProcessGetDataForDocumentRequest)));
        
        _signalRConnection.On<GetThumbnailForDocumentRequest>("GetThumbnailForDocumentAsync", request =>
            HandleSignalRRequest(token => ProcessGetThumbnailForDocumentRequest(request, token), nameof(ProcessGetThumbnailForDocumentRequest)));
        
        _signalRConnection.On<GetIndexesRequest>("GetIndexesAsync", request =>
            HandleSignalRRequest(token => ProcessGetIndexesRequest(request, token), nameof(ProcessGetIndexesRequest)));
        
        _signalRConnection.On<GetDocumentProtectionsRequest>("GetDocumentProtectionsAsync", request =>
            HandleSignalRRequest(token => ProcessGetDocumentProtectionsRequest(request, token), nameof(ProcessGetDocumentProtectionsRequest)));
        
        _signalRConnection.On<UpdateDocumentRequest>("UpdateDocumentAsync", request =>
            HandleSignalRRequest(token => ProcessUpdateDocumentRequest(request, token), nameof(ProcessUpdateDocumentRequest)));
        
        _signalRConnection.On<DeleteDocumentRequest>("DeleteDocumentAsync", request =>
            HandleSignalRRequest(token => ProcessDeleteDocumentRequest(request, token), nameof(ProcessDeleteDocumentRequest)));
        
        _signalRConnection.On<UploadDocumentRequest>("UploadDocumentAsync", request =>
            HandleSignalRRequest(token => ProcessUploadDocumentRequest(request, token), nameof(ProcessUploadDocumentRequest)));

        _signalRConnection.On<GetAuditRequest>("GetAuditAsync", request =>
            HandleSignalRRequest(token => ProcessGetAuditRequest(request, token), nameof(ProcessGetAuditRequest)));
        
        _signalRConnection.On<GetAllVersionsForDocumentRequest>("GetAllVersionsForDocumentAsync", request =>
            HandleSignalRRequest(token => ProcessGetAllVersionsForDocumentRequest(request, token), nameof(ProcessGetAllVersionsForDocumentRequest)));
        
        _signalRConnection.On<UploadNewVersionRequest>("UploadNewVersionAsync", request =>
            HandleSignalRRequest(token => ProcessUploadNewVersionRequest(request, token), nameof(ProcessUploadNewVersionRequest)));
        
        _signalRConnection.On<SetAsMostRecentVersionRequest>("SetAsMostRecentVersionAsync", request =>
            HandleSignalRRequest(token => ProcessSetAsMostRecentVersionRequest(request, token), nameof(ProcessSetAsMostRecentVersionRequest)));
        
        // Unlike most handlers, ProcessGetAllSyncsRequest and ProcessSetAsMostRecentVersionRequest
        // have no default for their token; the lambda always supplies one.
        _signalRConnection.On<GetAllSyncsRequest>("GetAllSyncsAsync", request =>
            HandleSignalRRequest(token => ProcessGetAllSyncsRequest(request, token),
                nameof(ProcessGetAllSyncsRequest)));
    }

    /// <summary>
    /// Process a Search request. 
    /// USER MAPPING & TOKEN:
    /// - Maps the cloud user to the local Smartdoc user
    /// - Cancellation token passed as parameter
    /// - Maps SignalR SearchRequest to NamedPipes SearchRequest
    /// - Calls SmartdocGatewayConnection.SearchAsync()
    /// - Maps NamedPipes SearchResult to SignalR SearchResponse
    /// - Sends back via Hub method with same CallId pattern
    /// </summary>
    private async Task ProcessSearchRequest(SearchRequest request, CancellationToken cancellationToken = default)
    {
        // The try covers user mapping, the gateway call, result mapping and the send. Any failure,
        // including timeout cancellation, ends in an Error response as long as the connection is
        // still up.
        try
        {
            // MapUserAsync throws when the id is not a Guid or has no mapping, so an unmapped user
            // always ends in an Error response.
            var user = await MapUserAsync(request.User, cancellationToken);

            var result = await _gatewayConnection.SearchAsync(request.ToSearchRequest(user.Id), cancellationToken);

            // Page and PageSize are echoed from the request. TotalDocumentsFound counts matches
            // across all pages, while DocumentData holds only this page's documents, so a total of
            // 120 with a page size of 25 gives up to 25 entries.
            var searchResponse = new SearchResponse
            {
                CallId = request.CallId,
                Page = request.Page,
                PageSize = request.PageSize, 
                State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Success,
                DocumentData = result.DocumentData.ConvertAll(d => d.MapToDocumentData()),
                TotalDocumentsFound = result.TotalDocumentsFound
            };
            
            _logger.LogInformation(
                "Found {documentCount} documents in total for query '{searchQuery}'. {documents} on page {page}",
                searchResponse.TotalDocumentsFound, request.Query, searchResponse.DocumentData.Count,
                searchResponse.Page);

            // The null-forgiving read throws NullReferenceException if the connection was disposed
            // meanwhile; the catch then sees a null field and skips the error reply. The token is
            // the 5-minute timeout from HandleSignalRRequest.
            await _signalRConnection!.InvokeAsync("SearchHandlerAsync", searchResponse, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessSearchRequest for CallId {CallId}", request.CallId);

            // Send error response back to Hub
            if (_signalRConnection?.State == HubConnectionState.Connected)
            {
                // IMPORTANT DO NOT CANCEL NOW!!
                await _signalRConnection.InvokeAsync("SearchHandlerAsync", new SearchResponse
                {
                    CallId = request.CallId,
                    State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Error
                });
            }
        }
    }

    /// <summary>
    /// Process a GetTemplate request. 
    /// </summary>
    private async Task ProcessGetTemplateRequest(GetTemplateRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // No user mapping here: templates are requested only by TemplateType, so the request's
            // user is not used.
            var result = await _gatewayConnection.GetTemplatesAsync(request.ToGetTemplatesRequest(request.TemplateType),
                cancellationToken);

            var templatesResponse = new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Template.GetTemplateResponse()
            {
                CallId = request.CallId,
                Templates = result.Templates.ConvertAll(t => t.MapToTemplateInfo()),
                State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Success,
            };

            // Same reply pattern as search: the result goes to GetTemplatesHandlerAsync with the
            // request's CallId.
            await _signalRConnection!.InvokeAsync("GetTemplatesHandlerAsync", templatesResponse, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetTemplateRequest for CallId {CallId}", request.CallId);

            // Send error response back to Hub
            if (_signalRConnection?.State == HubConnectionState.Connected)
            {
                // The error reply is sent without the token, because an already-cancelled timeout
                // token would make the send throw and the hub would get no reply.
                await _signalRConnection.InvokeAsync("GetTemplatesHandlerAsync",
                    new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Template.GetTemplateResponse()
                    {
                        CallId = request.CallId,
                        State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Error,
                    });
            }
        }
    }

    private async Task ProcessGetTemplateGroupRequest(GetTemplateGroupRequest request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The incoming request contributes only its CallId; the gateway gets an empty groups
            // request and returns all groups.
            var groupsResult =
                await _gatewayConnection.GetTemplateGroupsAsync(new global::Smartdoc.Connector.NamedPipes.Models.Template.GetTemplateGroupsRequest(), cancellationToken);
            var groupResponse = new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Template.GetTemplateGroupResponse
            {
                // Groups are mapped with the same MapToTemplateInfo extension used for templates,
                // so the hub receives them in the template info shape.
                CallId = request.CallId,
                TemplateGroups = groupsResult.Groups.ConvertAll(g => g.MapToTemplateInfo()),
                State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Success
            };

            await _signalRConnection!.InvokeAsync("GetTemplateGroupsHandlerAsync", groupResponse, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetTemplateGroupRequest for CallId {CallId}", request.CallId);

            // Send error response back to Hub
            if (_signalRConnection?.State == HubConnectionState.Connected)
            {
                await _signalRConnection.InvokeAsync("GetTemplateGroupsHandlerAsync",
                    new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Template.GetTemplateGroupResponse()
                    {
                        CallId = request.CallId,
                        State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Error,
                    });
            }
        }
    }
    
    private async Task ProcessGetExtensionsRequest(GetExtensionsRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // No user mapping and no request fields: the gateway is asked for all extensions.
            var result = await _gatewayConnection.GetAllExtensionsAsync(new global::Smartdoc.Connector.NamedPipes.Models.Extension.GetExtensionsRequest(), cancellationToken);

            var extensionResponse = new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Extension.GetExtensionsResponse
            {
                // Each extension value the gateway returns is wrapped in its own Extensions object
                // before sending.
                CallId = request.CallId,
                Extensions = result.Extensions.ConvertAll(ext => new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Extension.Extensions()
                {
                    Extension = ext
                }),
                State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Success
            };

            await _signalRConnection!.InvokeAsync("GetExtensionsHandlerAsync", extensionResponse, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetExtensionsRequest for CallId {CallId}", request.CallId);

            // Send error response back to Hub
            if (_signalRConnection?.State == HubConnectionState.Connected)
            {
                await _signalRConnection.InvokeAsync("GetExtensionsHandlerAsync",
                    new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Extension.GetExtensionsResponse()
                    {
                        CallId = request.CallId,
                        State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Error,
                    });
            }
        }
    }

    private async Task ProcessGetLinkedFilesRequest(GetLinkedFilesForDocumentRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // Linked files are looked up for the mapped local user, so document permissions are
            // those of that user.
            var user = await MapUserAsync(request.User, cancellationToken);

            var result = await _gatewayConnection.GetLinkedFilesForDocumentAsync(
                request.MapToGetLinkedFilesForDocumentRequest(user.Id), cancellationToken);

            var linkedFilesResponse = new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Document.GetLinkedFilesResponse()
            {
                // HasLinks is derived from the gateway list, so 0 linked files gives false and 3
                // gives true. DocumentState and LinkedFilesState are passed through unchanged.
                CallId = request.CallId,
                LinkedFiles = result.LinkedFiles.ConvertAll(f => f.MapToDocumentData()),
                DocumentState = result.DocumentState,
                LinkedFilesState = result.LinkedFilesState,
                HasLinks = result.LinkedFiles.Count > 0,
                State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Success
            };

            await _signalRConnection!.InvokeAsync("GetLinkedFilesForDocumentHandlerAsync", linkedFilesResponse,
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetLinkedFilesRequest for CallId {CallId}", request.CallId);

            // Send error response back to Hub
            if (_signalRConnection?.State == HubConnectionState.Connected)
            {
                await _signalRConnection.InvokeAsync("GetLinkedFilesForDocumentHandlerAsync",
                    new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Document.GetLinkedFilesResponse()
                    {
                        CallId = request.CallId,
                        State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Error,
                    });
            }
        }
    }
    
    private async Task ProcessGetDataForDocumentRequest(GetDataForDocumentRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // Content is requested as the mapped local user, whose id is put into the gateway
            // request.
            var user = await MapUserAsync(request.User, cancellationToken);

            var result = await _gatewayConnection.GetDataForDocumentAsync(
                request.MapToGetDataForDocumentRequest(user.Id), cancellationToken);

            var dataForDocumentResponse = new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Document.GetDataForDocumentResponse()
            {
                // DocumentId is echoed from the request, not taken from the gateway result. The
                // file content travels Base64-encoded inside the response.
                CallId = request.CallId,
                DocumentId = request.DocumentId,
                Base64Content = result.Base64Content,
                MimeType = result.MimeType,
                DocumentState = result.DocumentState,
                DataState = result.DataState,
                FileName = result.FileName,
                State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Success
            };

            await _signalRConnection!.InvokeAsync("GetDataForDocumentHandlerAsync", dataForDocumentResponse,
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetDataForDocumentRequest for CallId {CallId}", request.CallId);

            // Send error response back to Hub
            if (_signalRConnection?.State == HubConnectionState.Connected)
            {
                await _signalRConnection.InvokeAsync("GetDataForDocumentHandlerAsync",
                    new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Document.GetDataForDocumentResponse()
                    {
                        // Unlike most error replies, this one fills DocumentId and uses empty
                        // strings for the content, type and name fields instead of leaving them
                        // unset.
                        CallId = request.CallId,
                        State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Error,
                        DocumentId = request.DocumentId,
                        Base64Content = string.Empty,
                        MimeType = string.Empty,
                        FileName = string.Empty,
                    });
            }
        }
    }
    
    private async Task ProcessGetThumbnailForDocumentRequest(GetThumbnailForDocumentRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // The thumbnail is requested as the mapped local user.
            var user = await MapUserAsync(request.User, cancellationToken);

            var result = await _gatewayConnection.GetThumbnailForDocumentAsync(
                request.MapToGetThumbnailForDocumentRequest(user.Id), cancellationToken);

            var thumbnailForDocumentResponse = new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Document.GetThumbnailForDocumentResponse()
            {
                // FileName is always an empty string here, even on success, because the gateway
                // result is not read for it.
                CallId = request.CallId,
                DocumentId = request.DocumentId,
                Base64Content = result.Base64Content,
                MimeType = result.MimeType,
                FileName = string.Empty,
                DocumentState = result.DocumentState,
                State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Success
            };

            await _signalRConnection!.InvokeAsync("GetThumbnailForDocumentHandlerAsync", thumbnailForDocumentResponse,
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetThumbnailForDocumentRequest for CallId {CallId}", request.CallId);

            // Send error response back to Hub
            if (_signalRConnection?.State == HubConnectionState.Connected)
            {
                await _signalRConnection.InvokeAsync("GetThumbnailForDocumentHandlerAsync",
                    new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Document.GetThumbnailForDocumentResponse()
                    {
                        // The error reply is shaped like the one for document data, with the
                        // request's DocumentId and empty strings.
                        CallId = request.CallId,
                        State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Error,
                        DocumentId = request.DocumentId,
                        Base64Content = string.Empty,
                        MimeType = string.Empty,
                        FileName = string.Empty,
                    });
            }
        }
    }
    
    private async Task ProcessGetIndexesRequest(GetIndexesRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // No user mapping: index definitions are requested without a user id.
            var result = await _gatewayConnection.GetIndexesAsync(request.MapToGetIndexesRequest(), cancellationToken);

            var indexesResponse = new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Template.GetIndexesResponse()
            {
                CallId = request.CallId,
                Indexes = result.Indexes.ConvertAll(i => i.MapToIndexInfo()),
                State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Success
            };

            // Indexes are mapped one by one with MapToIndexInfo before the reply is sent.
            await _signalRConnection!.InvokeAsync("GetIndexesHandlerAsync", indexesResponse, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetIndexesRequest for CallId {CallId}", request.CallId);

            // Send error response back to Hub
            if (_signalRConnection?.State == HubConnectionState.Connected)
            {
                await _signalRConnection.InvokeAsync("GetIndexesHandlerAsync",
                    new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Template.GetIndexesResponse()
                    {
                        CallId = request.CallId,
                        State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Error,
                    });
            }
        }
    }
    
    private async Task ProcessGetDocumentProtectionsRequest(GetDocumentProtectionsRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // No user mapping: protections are requested without a user id.
            var result = await _gatewayConnection.GetDocumentProtectionsAsync(
                request.MapToGetDocumentProtectionsRequest(), cancellationToken);

            var documentProtectionsResponse = new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Search.GetDocumentProtectionsResponse()
            {
                CallId = request.CallId,
                DocumentProtections = result.DocumentProtections.ConvertAll(p => p.MapToDocumentProtection()),
                State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Success
            };

            // The reply goes to GetDocumentProtectionsHandlerAsync with the mapped protection
            // list.
            await _signalRConnection!.InvokeAsync("GetDocumentProtectionsHandlerAsync", documentProtectionsResponse,
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetDocumentProtectionsRequest for CallId {CallId}", request.CallId);

            // Send error response back to Hub
            if (_signalRConnection?.State == HubConnectionState.Connected)
            {
                await _signalRConnection.InvokeAsync("GetDocumentProtectionsHandlerAsync",
                    new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Search.GetDocumentProtectionsResponse()
                    {
                        CallId = request.CallId,
                        State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Error,
                    });
            }
        }
    }
    
    private async Task ProcessUpdateDocumentRequest(UpdateDocumentRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // Updates run as the mapped local user.
            var user = await MapUserAsync(request.User, cancellationToken);

            var result = await _gatewayConnection.UpdateDocumentAsync(request.MapToUpdateDocumentRequest(user.Id),
                cancellationToken);

            var updateDocumentResponse = new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Document.UpdateDocumentResponse()
            {
                // DocumentId comes from the gateway result, which is the document the gateway
                // reports as updated.
                CallId = request.CallId,
                DocumentId = result.DocumentId,
                State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Success
            };

            await _signalRConnection!.InvokeAsync("UpdateDocumentHandlerAsync", updateDocumentResponse,
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessUpdateDocumentRequest for CallId {CallId}", request.CallId);

            // Send error response back to Hub
            if (_signalRConnection?.State == HubConnectionState.Connected)
            {
                await _signalRConnection.InvokeAsync("UpdateDocumentHandlerAsync",
                    new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Document.UpdateDocumentResponse()
                    {
                        CallId = request.CallId,
                        State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Error,
                    });
            }
        }
    }

    private async Task ProcessDeleteDocumentRequest(DeleteDocumentRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // Deletes run as the mapped local user.
            var user = await MapUserAsync(request.User, cancellationToken);

            var result = await _gatewayConnection.DeleteDocumentAsync(request.MapToDeleteDocumentRequest(user.Id),
                cancellationToken);

            var deleteDocumentResponse = new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Document.DeleteDocumentResponse()
            {
                // DocumentId comes from the gateway result; the error reply below carries no
                // DocumentId.
                CallId = request.CallId,
                DocumentId = result.DocumentId,
                State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Success
            };

            await _signalRConnection!.InvokeAsync("DeleteDocumentHandlerAsync", deleteDocumentResponse,
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessDeleteDocumentRequest for CallId {CallId}", request.CallId);

            // Send error response back to Hub
            if (_signalRConnection?.State == HubConnectionState.Connected)
            {
                await _signalRConnection.InvokeAsync("DeleteDocumentHandlerAsync",
                    new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Document.DeleteDocumentResponse()
                    {
                        CallId = request.CallId,
                        State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Error,
                    });
            }
        }
    }
    
    private async Task ProcessUploadDocumentRequest(UploadDocumentRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // Uploads run as the mapped local user.
            var user = await MapUserAsync(request.User, cancellationToken);

            var result = await _gatewayConnection.UploadDocumentAsync(request.MapToUploadDocumentRequest(user.Id),
                cancellationToken);

            var uploadDocumentResponse = new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Upload.UploadDocumentResponse()
            {
                // DocumentId is the id the gateway returns for the stored document, since the
                // request has none yet.
                CallId = request.CallId,
                DocumentId = result.DocumentId,
                State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Success
            };

            await _signalRConnection!.InvokeAsync("UploadDocumentHandlerAsync", uploadDocumentResponse,
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessUploadDocumentRequest for CallId {CallId}", request.CallId);

            // Send error response back to Hub
            if (_signalRConnection?.State == HubConnectionState.Connected)
            {
                await _signalRConnection.InvokeAsync("UploadDocumentHandlerAsync",
                    new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Upload.UploadDocumentResponse()
                    {
                        CallId = request.CallId,
                        State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Error,
                    });
            }
        }
    }
    
    private async Task ProcessGetAuditRequest(GetAuditRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // The audit trail is requested as the mapped local user.
            var user = await MapUserAsync(request.User, cancellationToken);

            var result = await _gatewayConnection.GetAuditAsync(request.MapToGetAuditRequest(user.Id),
                cancellationToken);

            var getAuditResponse = new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Audit.GetAuditResponse()
            {
                // Users and entries are mapped separately, so the response holds two independent
                // lists from the gateway result.
                CallId = request.CallId,
                DocumentId = result.DocumentId,
                AuditUsers = result.AuditUsers.ConvertAll<AuditUser>(u => u.MapToAuditUser()),
                AuditEntries = result.AuditEntries.ConvertAll<AuditEntry>(e => e.MapToAuditEntry()),
                State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Success
            };

            await _signalRConnection!.InvokeAsync("GetAuditHandlerAsync", getAuditResponse,
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetAuditRequest for CallId {CallId}", request.CallId);

            // Send error response back to Hub
            if (_signalRConnection?.State == HubConnectionState.Connected)
            {
                await _signalRConnection.InvokeAsync("GetAuditHandlerAsync",
                    new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Audit.GetAuditResponse()
                    {
                        CallId = request.CallId,
                        State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Error,
                    });
            }
        }
    }
    
    private async Task ProcessGetAllVersionsForDocumentRequest(GetAllVersionsForDocumentRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // Versions are listed for the mapped local user.
            var user = await MapUserAsync(request.User, cancellationToken);
            
            var result = await _gatewayConnection.GetAllVersionsForDocumentAsync(
                request.MapToGetAllVersionsForDocumentRequest(user.Id),
                cancellationToken);

            var getAllVersionsForDocumentResponse = new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Document.GetAllVersionsForDocumentResponse()
            {
                // Each gateway version is mapped with MapToDocumentVersion; the error reply
                // carries only CallId and state.
                CallId = request.CallId,
                DocumentVersions = result.DocumentVersions.ConvertAll(u => u.MapToDocumentVersion()),
                State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Success
            };

            await _signalRConnection!.InvokeAsync("GetAllVersionsForDocumentHandlerAsync",
                getAllVersionsForDocumentResponse,
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetAllVersionsForDocumentRequest for CallId {CallId}", request.CallId);

            // Send error response back to Hub
            if (_signalRConnection?.State == HubConnectionState.Connected)
            {
                await _signalRConnection.InvokeAsync("GetAllVersionsForDocumentHandlerAsync",
                    new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Document.GetAllVersionsForDocumentResponse()
                    {
                        CallId = request.CallId,
                        State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Error,
                    });
            }
        }
    }
    
    private async Task ProcessUploadNewVersionRequest(UploadNewVersionRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // New versions are stored as the mapped local user.
            var user = await MapUserAsync(request.User, cancellationToken);

            var result = await _gatewayConnection.UploadNewVersionAsync(request.MapToUploadNewVersionRequest(user.Id),
                cancellationToken);

            // The reply reuses UploadDocumentResponse but goes to UploadNewVersionHandlerAsync, so
            // the hub tells the two operations apart by method name, not by type.
            var uploadNewVersionResponse = new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Upload.UploadDocumentResponse()
            {
                CallId = request.CallId,
                DocumentId = result.DocumentId,
                State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Success
            };

            await _signalRConnection!.InvokeAsync("UploadNewVersionHandlerAsync", uploadNewVersionResponse,
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessUploadNewVersionRequest for CallId {CallId}", request.CallId);

            // Send error response back to Hub
            if (_signalRConnection?.State == HubConnectionState.Connected)
            {
                await _signalRConnection.InvokeAsync("UploadNewVersionHandlerAsync",
                    new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Upload.UploadDocumentResponse()
                    {
                        CallId = request.CallId,
                        State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Error,
                    });
            }
        }
    }
    
    private async Task ProcessSetAsMostRecentVersionRequest(SetAsMostRecentVersionRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // The version change runs as the mapped local user.
            var user = await MapUserAsync(request.User, cancellationToken);

            var result =
                await _gatewayConnection.SetAsMostRecentVersionAsync(request.MapToSetAsMostRecentVersionRequest(user.Id),
                    cancellationToken);

            var setAsMostRecentVersionResponse =
                new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Document.SetAsMostRecentVersionResponse()
                {
                    // On success DocumentId comes from the gateway result; the error reply below
                    // uses the request's DocumentId instead, so both replies name a document.
                    CallId = request.CallId,
                    State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Success,
                    DocumentId = result.DocumentId
                };

            await _signalRConnection!.InvokeAsync(
                "SetAsMostRecentVersionHandlerAsync",
                setAsMostRecentVersionResponse,
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessSetAsMostRecentVersionRequest for CallId {CallId}", request.CallId);
            
            // Send error response back to Hub
            if (_signalRConnection?.State == HubConnectionState.Connected)
            {
                await _signalRConnection.InvokeAsync("SetAsMostRecentVersionHandlerAsync",
                    new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Document.SetAsMostRecentVersionResponse()
                    {
                        CallId = request.CallId,
                        State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Error,
                        DocumentId = request.DocumentId,
                    });
            }
        }
    }
    
    private async Task ProcessGetAllSyncsRequest(GetAllSyncsRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // Syncs are listed for the mapped local user.
            var user = await MapUserAsync(request.User, cancellationToken);

            var result =
                await _gatewayConnection.GetAllSyncsAsync(request.MapToGetAllSyncsRequest(user.Id),
                    cancellationToken);

            var getAllSyncsResponse = new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Sync.GetAllSyncsResponse()
            {
                // Each gateway sync entry is mapped with MapToSyncData.
                CallId = request.CallId,
                State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Success,
                Syncs = result.Syncs.ConvertAll(s => s.MapToSyncData())
            };

            await _signalRConnection!.InvokeAsync(
                "GetAllSyncsHandlerAsync",
                getAllSyncsResponse,
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ProcessGetAllSyncsRequest for CallId {CallId}", request.CallId);
            
            // Send error response back to Hub
            if (_signalRConnection?.State == HubConnectionState.Connected)
            {
                await _signalRConnection.InvokeAsync("GetAllSyncsHandlerAsync",
                    new global::Smartdoc.Services.SmartdocConnector.Shared.Models.Sync.GetAllSyncsResponse()
                    {
                        CallId = request.CallId,
                        State = global::Smartdoc.Services.SmartdocConnector.Shared.Models.ResponseState.Error,
                    });
            }
        }
    }
    
    /// <summary>
    /// Runs one request's work off the hub client's callback so slow gateway calls don't hold up
    /// incoming messages. The Process methods catch their own exceptions, so the catches here
    /// mostly see what escapes their error path, such as a failed error reply.
    /// </summary>
    private Task HandleSignalRRequest(Func<CancellationToken, Task> processMethod, string methodName)
    {
        // The task is discarded on purpose; nothing awaits it, so its outcome is only visible in
        // the log.
        _ = Task.Run(async () =>
        {
            // Created inside the task, so the 5 minutes count from when the work starts on the
            // thread pool, not from when the message arrived.
            var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));

            try
            {
                await processMethod(timeoutCts.Token);
            }
            catch (OperationCanceledException ex)
            {
                // If the timeout fired, the cancellation is reported as a timeout; any other
                // cancellation is logged with its exception.
                if (timeoutCts.IsCancellationRequested)
                {
                    _logger.LogWarning("{methodName} was cancelled due to timeout (5 minutes).", methodName);
                }
                else
                {
                    _logger.LogWarning(ex, "{methodName} was cancelled.", methodName);
                }
            }
            catch (Exception ex)
            {
                // Anything other than cancellation is logged here and then dropped, because no
                // caller awaits the task.
                _logger.LogError(ex, "Exception in {methodName}.", methodName);
            }
            finally
            {
                // Dispose the CancellationTokenSource to prevent memory leaks
                timeoutCts?.Dispose();
            }
        });
        return Task.CompletedTask;   // the hub client goes on to the next request while this one runs
    }

    /// <summary>
    /// Fully rebuilds the connection on the thread pool. Errors, including cancellation, are logged
    /// and not rethrown, so the returned task always completes successfully. Credentials are read
    /// again during init, so changed configuration or database rows are picked up.
    /// </summary>
    internal Task ReStartAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(async () =>
        {
            try
            {
                // Step 1: Dispose the current connection
                await DisposeConnectionAsync();

                // Step 2: Reinitialize connection (gets fresh credentials)
                await InitConnectionAsync(cancellationToken);

                // Step 3: Start the new connection
                await StartConnectionAsync(cancellationToken);
                // Reached only after start has returned, which also covers the registration check
                // and the awaited user mapping.
                _logger.LogInformation("Connector reinitialized successfully.");
            }
            catch (Exception ex)
            {
                // A failure at any step leaves _signalRConnection null or not started; nothing
                // retries until the next ReStartAsync call.
                _logger.LogError(ex, "Error reinitializing connector.");
            }
        });
    }

    /// <summary>
    /// Starts the connection built by InitConnectionAsync and, on failure, rebuilds it and tries
    /// again every 10 seconds until it starts or the token is cancelled.
    /// </summary>
    private async Task StartConnectionAsync(CancellationToken cancellationToken)
    {
        if (_signalRConnection == null)
        {
            _logger.LogError("Cannot start SignalR connection because it is null.");
            return;
        }

        // Prevents a second StartAsync on a live connection, which the SignalR client would
        // reject.
        if (_signalRConnection.State == HubConnectionState.Connected)
        {
            _logger.LogInformation("SignalR connection is already connected.");
            return;
        }

        // The timer is only awaited after a failed attempt, so the first start happens at once and
        // later ones at 10-second ticks.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        do
        {
            try
            {
                // StartAsync uses the header signed in InitConnectionAsync, so a refused handshake
                // surfaces as an exception caught below.
                await _signalRConnection.StartAsync(cancellationToken);
                // Runs after the start so the registration hub call has a live connection. It
                // catches and logs its own errors, so a failed registration never fails the start.
                await CreateConnectorRegistrationAsync(cancellationToken);

                // The connection can already have closed again by this point; user mapping is only
                // triggered while it is still connected.
                if (_signalRConnection.State == HubConnectionState.Connected)
                {
                    _logger.LogInformation("SignalR connection connected.");

                    // Awaiting this also waits for the configured delay and the full mapping run,
                    // so this method only returns once mapping has finished or failed.
                    await TriggerUserMappingAsync(cancellationToken);
                }

                // Leaves after one successful StartAsync, whatever the state check above found.
                return;
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("SignalR connection cancelled.");
                // Cancellation ends the retries and reaches ReStartAsync, which logs it.
                throw;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "SignalR connection failed to start.");
                // The failed HubConnection is discarded and a new one is built with freshly read
                // credentials and a newly signed header before the next tick.
                await DisposeConnectionAsync();
                await InitConnectionAsync(cancellationToken);
            }
        } while (await timer.WaitForNextTickAsync(cancellationToken));
    }

    /// <summary>
    /// Returns configuration credentials when ClientId, ClientSecret and TenantId are all non-null;
    /// empty strings count as set. Otherwise it returns the first database connection by ClientId,
    /// or null when the table is empty. Errors are logged and rethrown.
    /// </summary>
    private async Task<SmartdocConnection?> GetHmacCredentials(CancellationToken cancellationToken)
    {
        try
        {
            // First, check if credentials are provided via configuration (for on-premise)
            if (_hmacConfigOptions.Value.ClientId != null &&
                _hmacConfigOptions.Value.ClientSecret != null &&
                _hmacConfigOptions.Value.TenantId != null)
            {
                // A new object on each call, whose ConnectorRegistrationId reflects whatever the
                // options value holds at that moment, including an id written in memory by
                // CreateConnectorRegistrationAsync.
                return new SmartdocConnection
                {
                    ClientId = _hmacConfigOptions.Value.ClientId,
                    ClientSecret = _hmacConfigOptions.Value.ClientSecret,
                    TenantId = _hmacConfigOptions.Value.TenantId,
                    ConnectorRegistrationId = _hmacConfigOptions.Value.ConnectorRegistrationId
                };
            }

            // Fall back to checking the database
            using var scope = _serviceScopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // Ordering by ClientId makes the choice stable when several rows exist: the row with
            // the lowest ClientId always wins.
            var connection = await dbContext.Connections
                .OrderBy(c => c.ClientId)
                .FirstOrDefaultAsync(cancellationToken);

            return connection;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving HMAC credentials");
            throw;
        }
    }

    /// <summary>
    /// Creates a CreateConnectorRegistration and stores the ID in the connection.
    /// TenantId comes from the connection record.
    /// </summary>
    private async Task CreateConnectorRegistrationAsync(CancellationToken cancellationToken)
    {
        // Asks the hub to create a connector registration once per credential set and stores the
        // returned id, in the database row or in the in-memory options. Every failure, including
        // an unparsable TenantId, is logged and swallowed.
        try
        {
            // Credentials are read again rather than reused from initialisation, so an id saved
            // since then is seen and no second registration is created.
            var connection = await GetHmacCredentials(cancellationToken);

            if (_signalRConnection == null || connection == null)
            {
                _logger.LogError("SignalR connection or connection is null");
                return;
            }

            // An existing id, from configuration, the database or an earlier in-memory write,
            // means there is nothing to register.
            if (connection.ConnectorRegistrationId != null)
            {
                return;
            }

            if (_signalRConnection.State != HubConnectionState.Connected)
            {
                _logger.LogWarning("SignalR connection is not connected when creating the connection registration");
                return;
            }

            _logger.LogInformation("Creating connector registration for smartdoc on premise");

            // Guid.Parse throws FormatException when TenantId is not a Guid; the catch below logs
            // it and the connection continues without a registration.
            var connectorRegistrationRequest = new CreateConnectorRegistrationForSmartdocOnPremiseRequest
            {
                TenantId = Guid.Parse(connection.TenantId),
                Name = Environment.MachineName,
                Description = $"Smartdoc connector on {Environment.MachineName}"
            };


            // A typed InvokeAsync waits for the hub method's return value, unlike the Process
            // replies, which expect none.
            var response = await _signalRConnection
                .InvokeAsync<CreateConnectorRegistrationForSmartdocOnPremiseResponse>(
                    "CreateConnectorRegistrationForSmartdocOnPremiseHandlerAsync", connectorRegistrationRequest,
                    cancellationToken);

            using var scope = _serviceScopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // Looks up the row by the Id of the credentials object. A configuration-built object
            // was never loaded from the table, so this normally finds nothing for it.
            var connectionToUpdate = await dbContext.Connections.FirstOrDefaultAsync(c => c.Id == connection.Id, cancellationToken);

            // When no row matches, the id can only be kept in memory for this process, so the log
            // asks for it to be put in configuration to avoid a new registration after every
            // process start.
            if (connectionToUpdate == null)
            {
                // Credentials from configuration: the registration id is kept in their options
                _hmacConfigOptions.Value.ConnectorRegistrationId = response.ConnectorRegistrationId;
                _logger.LogWarning("Connector registration created with id {connectorRegistrationId}; set it as ConnectorRegistrationId in the configuration",
                    response.ConnectorRegistrationId);
                return;
            }

            // The row is tracked by this context, so setting the property and saving persists it;
            // Update marks every column as modified.
            connectionToUpdate.ConnectorRegistrationId = response.ConnectorRegistrationId;
            dbContext.Connections.Update(connectionToUpdate);
            await dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Connector registration created with id {connectorRegistrationId}",
                response.ConnectorRegistrationId);
        }
        catch (Exception ex)
        {
            // Swallowed so that StartConnectionAsync still counts the start as successful and goes
            // on to user mapping.
            _logger.LogError(ex, "Error creating connector registration");
        }
    }

    /// <summary>
    /// Maps a cloud user ID to a local Smartdoc user using the mapped UserMapping table.
    /// </summary>
    private async Task<SmartdocUser> MapUserAsync(string userId, CancellationToken cancellationToken = default)
    {
        // Resolves the local user for a cloud user id string. Format errors throw
        // ArgumentException, a missing mapping or a mapping without its user throws an Exception
        // with the message User mapping not found, and other errors are logged and rethrown.
        try
        {
            using var scope = _serviceScopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            
            // TryParse returns false for null, empty or malformed strings, so any id that is not a
            // Guid ends here as ArgumentException.
            if (!Guid.TryParse(userId, out var cloudUserId))
            {
                _logger.LogError("Invalid user ID format: {UserId}", userId);
                throw new ArgumentException("Invalid user ID format", nameof(userId));
            }
            
            _logger.LogDebug("Looking up user mapping for cloud user ID {CloudUserId}", cloudUserId);
                
            // AsNoTracking fits the read-only use; Include loads SmartdocUser in the same query so
            // it can be checked for null below.
            var mapping = await context.UserMappings
                .AsNoTracking()
                .Include(u => u.SmartdocUser)
                .FirstOrDefaultAsync(u => u.CloudUserId == cloudUserId, cancellationToken);

            if (mapping == null)
            {
                // These two extra queries only feed the warning, telling apart a mapping run that
                // has not covered this user from a cloud user missing entirely.
                var totalMappings = await context.UserMappings.CountAsync(cancellationToken);
                var cloudUserExists = await context.CloudUsers.AnyAsync(u => u.Id == cloudUserId, cancellationToken);

                _logger.LogWarning(
                    "No user mapping found for cloud user ID {CloudUserId}. Total mappings in DB: {TotalMappings}. Cloud user exists in CloudUsers table: {CloudUserExists}",
                    cloudUserId,
                    totalMappings,
                    cloudUserExists);
                throw new Exception("User mapping not found");
            }

            // Check if SmartdocUser navigation property is null (broken mapping)
            if (mapping.SmartdocUser == null)
            {
                // Reports the stored SmartdocUserId so the broken reference can be found in the
                // database.
                _logger.LogWarning(
                    "User mapping found for cloud user ID {CloudUserId} (mapping ID {MappingSmartdocId}) but SmartdocUser is null",
                    cloudUserId,
                    mapping.SmartdocUserId);
                throw new Exception("User mapping not found");
            }

            _logger.LogDebug(
                "Resolved cloud user {CloudUserId} -> Smartdoc user '{SmartdocUsername}' ({SmartdocUserId})",
                cloudUserId, mapping.SmartdocUser.Username, mapping.SmartdocUser.Id);

            return mapping.SmartdocUser;
        }
        catch (Exception ex) when (ex is not ArgumentException && ex.Message != "User mapping not found")
        {
            // The filter skips the ArgumentException and both User mapping not found cases, which
            // are logged above, so only unexpected errors such as database failures or
            // cancellation are logged a second time here. All of them still propagate to the
            // Process method.
            _logger.LogError(ex, "Unexpected error mapping user for userId {UserId}", userId);
            throw;
        }
    }

    /// <summary>
    /// Triggers user mapping after SignalR connection is established.
    /// </summary>
    private Task TriggerUserMappingAsync(CancellationToken cancellationToken = default)
    {
        // Runs on the thread pool and is awaited by StartConnectionAsync. Errors inside are
        // logged, not thrown; only a token already cancelled before the task starts makes the
        // awaited task cancelled.
        return Task.Run(async () =>
        {
            try
            {
                // Measured in seconds; zero or a negative value skips the wait entirely.
                var delaySeconds = _mapperOptions.Value.DelayBeforeFirstRun;
                if (delaySeconds > 0)
                {
                    _logger.LogInformation("Waiting {delaySeconds} seconds before triggering user mapping after connection", delaySeconds);
                    await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken);
                }

                _logger.LogInformation("Triggering user mapping after SignalR connection establishment");

                using var scope = _serviceScopeFactory.CreateScope();
                var userMappingService = scope.ServiceProvider.GetRequiredService<IUserMappingService>();

                // The service comes from its own scope, disposed when this block ends; the
                // returned count is only logged.
                var mappingsCount = await userMappingService.RunMappingAsync(cancellationToken);
                _logger.LogInformation("User mapping completed on connection with {mappingsCount} mappings", mappingsCount);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error triggering user mapping after connection");
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Disposes the current SignalR connection if it is not null (given a closed connection: only while it is the current one).
    /// </summary>
    private async Task DisposeConnectionAsync(HubConnection? closedConnection = null)
    {
        // Waits without a token, so disposal always goes ahead once any earlier disposal has
        // released the lock.
        await _connectionLock.WaitAsync();
        try
        {
            // Without an argument the current connection is always disposed. With one, disposal
            // happens only if that instance is still in the field, so a stale Closed event from a
            // replaced connection does nothing.
            if (closedConnection == null || ReferenceEquals(_signalRConnection, closedConnection))
                await DisposeConnectionCoreAsync();
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Disposes the SignalR connection. Caller must hold _connectionLock.
    /// </summary>
    private async Task DisposeConnectionCoreAsync()
    {
        // Makes repeated disposal harmless: a second call after the field was cleared returns at
        // once.
        if (_signalRConnection == null)
        {
            return;
        }

        try
        {
            // DisposeAsync also stops the connection if it is still running.
            await _signalRConnection.DisposeAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error disposing SignalR connection");
        }
        finally
        {
            // Cleared in finally so that even a failed dispose leaves the field null, which makes
            // IsConnected false and lets InitConnectionAsync install a new connection.
            _signalRConnection = null;
        }
    }
}
