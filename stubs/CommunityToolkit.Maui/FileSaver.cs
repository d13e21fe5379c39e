// Stand-in for CommunityToolkit.Maui's FileSaver (not served here): saves into the user's documents
// folder instead of asking where.
namespace CommunityToolkit.Maui.Storage;

public record FileSaverResult(string? FilePath, Exception? Exception)
{
    public bool IsSuccessful => Exception is null;
}

public interface IFileSaver
{
    Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken);
}

public class FileSaver : IFileSaver
{
    public static IFileSaver Default { get; } = new FileSaver();

    public async Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken)
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), fileName);
            await using var file = File.Create(path);
            await stream.CopyToAsync(file, cancellationToken);
            return new FileSaverResult(path, null);
        }
        catch (Exception e)
        {
            return new FileSaverResult(null, e);
        }
    }
}
