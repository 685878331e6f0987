using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Melteria.Ris.Ocr;

/// <summary>
/// Text extraction from a document image. Implementations are registered
/// by the host. The outcome is reported on the returned
/// <see cref="OcrEngineResult"/>.
/// </summary>
public interface IOcrEngine
{
    /// <summary>
    /// Outcome is reported on the result's status rather than through the task, so callers must
    /// check it.
    /// </summary>
    Task<OcrEngineResult> ExtractAsync(
        Stream image,
        OcrProfile profile,
        CancellationToken cancellationToken = default
    );
}

/// <summary>
/// Which extraction profile to run.
/// </summary>
public enum OcrProfile
{
    /// <summary>Patient-ID registration card.</summary>
    PatientId,

    /// <summary>Approval-document verification.</summary>
    ApprovalDoc,
}
