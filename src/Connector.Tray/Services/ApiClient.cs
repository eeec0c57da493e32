using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Connector.Shared.Utils;

namespace Connector.Tray.Services
{
    /// <summary>
    /// Calls to the cloud API made by the tray
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// Checks the connector key with the cloud (config.json's Api.KeyCheck); throws with a readable message when refused
        /// </summary>
        public async Task LoginWithConnectorKeyAsync(string connectorKey)
        {
            // Declared outside the try so only a failure to send is reported as "Cannot reach the
            // cloud"; a refused key gets its own message below.
            HttpResponseMessage response;
            try
            {
                // The config is loaded again on every attempt, so KeyCheck is read fresh each
                // time.
                using var request = new HttpRequestMessage(HttpMethod.Get, ConfigStore.Load().Api.KeyCheck);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", connectorKey);
                response = await HttpClientFactory.Instance.SendAsync(request);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Cannot reach the cloud: {ex.Message}", ex);
            }

            // Only the status code is checked and the body is never read; the response is disposed
            // whether or not the key is accepted.
            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException($"Connector key refused ({(int)response.StatusCode} {response.ReasonPhrase})");
                }
            }
        }
    }
}
