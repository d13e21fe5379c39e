using System.Diagnostics.CodeAnalysis;

namespace EnrollmentApp.Core.Certificates.Models;

/// <summary>
/// Contains a <see cref="CsrProperties"/> instance for UPC compatible and normal certificates.
/// </summary>
/// <remarks>
/// UPC can be disabled for users when ordering.
/// In this case, we can skip generating the UPC specific CSR.
/// </remarks>
public class CsrSettings
{
    /// <summary>
    /// The default CSR settings.
    /// </summary>
    public required CsrProperties Csr { get; init; }
    
    /// <summary>
    /// The UPC related CSR settings.
    /// </summary>
    public CsrProperties? UpcCsr { get; init; }

    /// <summary>
    /// Gets a value indicating whether the current user account has UPC enabled.
    /// </summary>
    [MemberNotNullWhen(true, nameof(UpcCsr))]
    public bool IsUpc => UpcCsr is not null;
}
