/*
 * Lets the user choose an image in the Win32 open-file dialog, copies it into a media folder under
 * a fixed base name and returns a forward-slash relative path; DeleteIfExists later removes such a
 * file by that path or an absolute one.
 */
using System.IO;
using Microsoft.Win32;

namespace ObvoVik.CRT.Services;

public static class MediaService
{
    /// <summary>Copia imagen a carpeta media y devuelve ruta relativa (media/archivo.png). Null si cancela.</summary>
    public static string? PickAndCopy(string mediaFolder, string destBaseNameWithoutExt, string filter)
    {
        var dlg = new OpenFileDialog
        {
            Filter = filter,
            CheckFileExists = true
        };
        if (dlg.ShowDialog() != true) return null;
        Directory.CreateDirectory(mediaFolder);
        var ext = Path.GetExtension(dlg.FileName);
        if (string.IsNullOrWhiteSpace(ext)) ext = ".jpg";
        // The extension is lowercased and the copy overwrites a same-named file, so "Logo.PNG"
        // with base "logo" gives logo.png; a file with that base but another extension stays.
        var fileName = destBaseNameWithoutExt + ext.ToLowerInvariant();
        var dest = Path.Combine(mediaFolder, fileName);
        File.Copy(dlg.FileName, dest, true);
        return Path.Combine("media", fileName).Replace('\\', '/');
    }

    public static void DeleteIfExists(string rootFolder, string? relative)
    {
        if (string.IsNullOrWhiteSpace(relative)) return;
        // Rooted paths are used as given; relative ones are joined to rootFolder.
        var full = Path.IsPathRooted(relative) ? relative : Path.Combine(rootFolder, relative);
        if (File.Exists(full)) File.Delete(full);
    }
}
