namespace Melteria.Ris.Ocr;

/// <summary>
/// The "Ocr" configuration section.
/// </summary>
public class OcrOptions
{
    public bool UseFakeEngine { get; set; }

    /// <summary>Address of the OCR service; empty when none is configured.</summary>
    public string BaseUrl { get; set; }

    public int TimeoutSeconds { get; set; }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(BaseUrl);
}
