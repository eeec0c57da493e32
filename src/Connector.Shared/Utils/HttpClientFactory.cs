using System;
using System.Net.Http;

namespace Connector.Shared.Utils;

/// <summary>
/// Singleton HttpClient factory to prevent socket exhaustion
/// Uses HttpClient correctly as per Microsoft guidance
/// </summary>
public static class HttpClientFactory
{
    /// <summary>
    /// Lazy is thread-safe by default, so one client is built on first access. Its 30-second
    /// timeout and User-Agent apply to every caller.
    /// </summary>
    private static readonly Lazy<HttpClient> _lazyClient = new Lazy<HttpClient>(() =>
    {
        var httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30),
            DefaultRequestHeaders =
            {
                { "User-Agent", "GalvoRo-Connector/1.0" }
            }
        };
        return httpClient;
    });

    /// <summary>
    /// Singleton HttpClient instance - reuse this across all HTTP calls
    /// </summary>
    public static HttpClient Instance => _lazyClient.Value;
}
