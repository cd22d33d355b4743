/*
 * Checks whether the central server's health endpoint returns a success status, validating
 * settings first so bad configuration throws before any request.
 */
using BridaLin.Core.Configuration;

namespace BridaLin.Core.Communication;

public sealed class CentralClient(HttpClient http, AppSettings settings)
{
    public async Task<bool> ProbeAsync(CancellationToken cancellationToken = default)
    {
        settings.Validate();
        using var request = new HttpRequestMessage(HttpMethod.Get, settings.BaseUrl.TrimEnd('/') + "/api/pdv/v1/health");
        // Each probe sends a fresh random correlation id.
        request.Headers.Add("X-Correlation-ID", Guid.NewGuid().ToString());
        using var response = await http.SendAsync(request, cancellationToken);
        return response.IsSuccessStatusCode;
    }
}
