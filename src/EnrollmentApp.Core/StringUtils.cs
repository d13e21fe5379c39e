namespace EnrollmentApp.Core;

public static class StringUtils
{
    // The characters Windows refuses in a file name, with those of the running system.
    private static readonly char[] InvalidFileNameChars =
        [.. Path.GetInvalidFileNameChars().Union("<>:\"/\\|?*").Union(Enumerable.Range(0, 32).Select(c => (char)c))];

    /// <summary>
    /// Replaces every character that a file name cannot hold with an underscore.
    /// </summary>
    public static string CleanFileName(string name)
    {
        var chars = name.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (InvalidFileNameChars.Contains(chars[i]))
                chars[i] = '_';
        }

        return new string(chars);
    }
}
