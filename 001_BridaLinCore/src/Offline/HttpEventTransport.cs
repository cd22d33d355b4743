/*
 * Posts one pending event to the server's events endpoint and reads back its durable receipt.
 * Settings are validated and a bearer token fetched before each send; a blank token, a non-success
 * status or an empty body throws instead of returning.
 */
using System.Net.Http.Json;

using System.Net.Http.Headers;

using BridaLin.Core.Configuration;

using BridaLin.Core.Authentication;

namespace BridaLin.Core.Offline;

public sealed class HttpEventTransport(HttpClient http, AppSettings settings, IAccessTokenProvider tokens) : IEventTransport
{
    public async Task<DurableReceipt> SendAsync(PendingEvent item, CancellationToken token)
    {
        settings.Validate();
        var access = await tokens.GetTokenAsync(token);
        if (string.IsNullOrWhiteSpace(access)) throw new UnauthorizedAccessException("TOKEN_REQUIRED");
        using var request = new HttpRequestMessage(HttpMethod.Post, settings.BaseUrl.TrimEnd('/') + "/api/pdv/v1/events");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        // The event id serves as the idempotency key, while the attempt count travels only in the
        // JSON body.
        request.Headers.Add("Idempotency-Key", item.Id);
        request.Content = JsonContent.Create(new { eventId = item.Id, saleId = item.SaleId, kind = item.Kind, payload = item.Payload, payloadHash = item.Hash, attempt = item.Attempt });
        using var response = await http.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<DurableReceipt>(cancellationToken: token) ?? throw new InvalidDataException("ACK_EMPTY");
    }
}
