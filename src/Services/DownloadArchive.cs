/*
 * Copies a file into the folder the Windows shell returns for the known-folder id below. It picks
 * a name that does not collide with an existing file and deletes its own partial copy if copying
 * fails. The native path buffer is freed before any file work starts.
 */
using System.Runtime.InteropServices;

namespace qrvCAT.Services;

public static class DownloadArchive
{
    public static async Task SaveAsync(string sourcePath)
    {
        var downloadsGuid = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        Marshal.ThrowExceptionForHR(SHGetKnownFolderPath(ref downloadsGuid, 0, nint.Zero, out var pathPtr));

        string downloads;
        try
        {
            downloads = Marshal.PtrToStringUni(pathPtr) ?? throw new IOException("Downloads folder not found.");
        }
        finally
        {
            // The shell allocates the path string with the COM task allocator, so it is freed here
            // even when the conversion throws.
            Marshal.FreeCoTaskMem(pathPtr);
        }

        Directory.CreateDirectory(downloads);
        var fileName = Path.GetFileName(sourcePath);
        var destination = Path.Combine(downloads, fileName);
        if (File.Exists(destination))
        {
            // On a name clash the name gets a random 32-hex-digit suffix and the extension becomes
            // .adi, so log.adi becomes log-<hex>.adi.
            destination = Path.Combine(
                downloads,
                $"{Path.GetFileNameWithoutExtension(fileName)}-{Guid.NewGuid():N}.adi");
        }

        var created = false;
        try
        {
            await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write);
            // This is set only after CreateNew succeeds, so a file that appeared in the meantime
            // is never deleted below.
            created = true;
            await using var input = File.OpenRead(sourcePath);
            await input.CopyToAsync(output);
            await output.FlushAsync();
        }
        catch
        {
            if (created)
            {
                try { File.Delete(destination); } catch { }
            }
            throw;
        }
    }

    [DllImport("shell32.dll", ExactSpelling = true)]
    private static extern int SHGetKnownFolderPath(
        ref Guid folderId, uint flags, nint token, out nint path);
}
