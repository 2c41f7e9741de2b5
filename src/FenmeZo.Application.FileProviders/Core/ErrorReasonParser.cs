/*
 * Reads why a server refused a request: the "reason" string of a JSON error body, else the body
 * as it is.
 */
namespace FenmeZo.Application.FileProviders.Core;

using System.Text.Json;

public class ErrorReasonParser
{
    public async Task<string> FromJsonAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("reason", out var reason)
                && reason.ValueKind == JsonValueKind.String)
            {
                return reason.GetString();
            }
        }
        catch (JsonException)
        {
        }

        return body;
    }
}
