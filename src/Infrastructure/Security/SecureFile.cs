/*
 * Zero-fills files of 1 to 7,999,999 bytes before deleting them; an IOException while overwriting
 * is swallowed, but the delete still runs and may throw.
 */
namespace TelvoBex.Infrastructure.Security;

public static class SecureFile
{
    public static void OverwriteAndDelete(string path)
    {
        if (!File.Exists(path))
            return;

        try
        {
            var length = new FileInfo(path).Length;
            if (length > 0 && length < 8_000_000)
                File.WriteAllBytes(path, new byte[length]);
        }
        catch (IOException)
        {
            // Best-effort before delete
        }

        File.Delete(path);
    }
}
