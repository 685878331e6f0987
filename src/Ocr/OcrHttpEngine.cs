/*
 * Runs OCR by posting an image and a profile to a remote service and mapping its JSON answer to an
 * OcrEngineResult. A non-success status, a network failure, a timeout or cancellation, and
 * unreadable JSON all come back as a failed result with a message instead of an exception. On
 * success, the raw text and every returned field are copied into the result.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Melteria.Ris.Ocr;

/// <summary>
/// Posts the image and the profile as a multipart form to the OCR service's "extract" endpoint
/// through the "MelteriaOcr" client, and reads back its fields and raw text.
/// </summary>
public class OcrHttpEngine : IOcrEngine
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<OcrHttpEngine> _logger;

    public OcrHttpEngine(IHttpClientFactory httpClientFactory, ILogger<OcrHttpEngine> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<OcrEngineResult> ExtractAsync(Stream image, OcrProfile profile, CancellationToken cancellationToken = default)
    {
        // "extract" is a relative URI, so the base address must come from the registration of the
        // named client.
        var client = _httpClientFactory.CreateClient("MelteriaOcr");
        // Disposing the multipart content also disposes the StreamContent and, with it, the
        // caller's image stream. The profile is sent as its ToString text.
        using var content = new MultipartFormDataContent
        {
            { new StreamContent(image), "image", "image" },
            { new StringContent(profile.ToString()), "profile" }
        };

        try
        {
            using var response = await client.PostAsync("extract", content, cancellationToken);
            // The body is read before the status check so that a failure answer's error text can
            // be reported. An unparsable body throws JsonException and ends in the catch.
            var answer = await response.Content.ReadFromJsonAsync<OcrServiceAnswer>(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // Example: a 503 answer without an error field gives "OCR service answered 503.".
                return OcrEngineResult.Fail(answer?.Error ?? $"OCR service answered {(int)response.StatusCode}.");
            }

            var result = new OcrEngineResult { Status = OcrEngineStatus.Ok, RawText = answer?.RawText };
            // A missing field map gives an empty set of fields, and each returned key overwrites
            // the result entry of the same name.
            foreach (var field in answer?.Fields ?? new Dictionary<string, string>())
            {
                result.Fields[field.Key] = field.Value;
            }
            return result;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            _logger.LogWarning(ex, "OCR service call failed");
            return OcrEngineResult.Fail($"OCR service unavailable: {ex.Message}");
        }
    }

    /// <summary>
    /// Mirrors the service's JSON. ReadFromJsonAsync uses web defaults, so fields, rawText and
    /// error match these properties regardless of case.
    /// </summary>
    private class OcrServiceAnswer
    {
        public Dictionary<string, string> Fields { get; set; }

        public string RawText { get; set; }

        public string Error { get; set; }
    }
}
