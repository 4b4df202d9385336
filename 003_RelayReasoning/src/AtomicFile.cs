namespace Relay.Reasoning;

/// <summary>Replaces a file whole, so a crash never leaves it half-written.</summary>
internal static class AtomicFile
{
    /// <summary>Writes a temporary file beside the target and moves it over the target.</summary>
    public static void Write(string path, string text)
    {
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, text);
        File.Move(temporary, path, overwrite: true);
    }
}
