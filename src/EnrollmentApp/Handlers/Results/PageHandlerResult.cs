/*
 * Carries a page handler's outcome: a success flag, an optional error message and optional
 * warnings. Instances are built through the static factories.
 */
namespace EnrollmentApp.Handlers.Results;

public class PageHandlerResult
{
    public bool Succeeded { get; init; }
    public string? Error { get; init; }
    public IEnumerable<string>? Warnings { get; init; }

    public static readonly PageHandlerResult Success = new() { Succeeded = true };
    
    /// <summary>
    /// Succeeded keeps its default of false, so a failed result carries only the error.
    /// </summary>
    public static PageHandlerResult Failed(string error) => new() { Error = error };
    public static PageHandlerResult WithWarnings(IEnumerable<string> warnings) => new() { Succeeded = true, Warnings = warnings };
    public static PageHandlerResult WithWarnings(string warning) => new() { Succeeded = true, Warnings = [warning] };
}
