// Stand-in for CommunityToolkit.Maui's FileSaver (not served here): saves into the user's documents
// folder instead of asking where.
namespace CommunityToolkit.Maui.Storage;

public record FileSaverResult(string? FilePath, Exception? Exception);

public class FileSaver
{
    public static FileSaver Default { get; } = new FileSaver();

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
