/*
 * Gives each test its own temporary folder with a database file and the repository, import and PDF
 * services built on it. Csv writes lines to a uniquely named file and imports it; Dispose closes
 * the database, then deletes the folder.
 */
using System.Text;
using ObvoVik.CRT.Data;
using ObvoVik.CRT.Services;

namespace ObvoVik.CRT.Tests;

/// <summary>A database file in a new temporary folder, joined as MainWindow.OpenDb joins it.</summary>
public sealed class Fixture : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("obvovik-").FullName;
    public AppDatabase Db { get; }
    public Repositorio Repo { get; }
    public ImportService Import { get; }
    public PdfCertificadoService Pdf { get; }

    public Fixture()
    {
        Db = new AppDatabase(Path.Combine(Folder, "ObvoVik_CRT.db"));
        Repo = new Repositorio(Db);
        Import = new ImportService(Repo);
        Pdf = new PdfCertificadoService(Db, Repo);
    }

    /// <summary>Writes lines into a file of the folder and returns its path.</summary>
    public string File(string name, params string[] lines)
    {
        var path = Path.Combine(Folder, name);
        // The encoding writes a UTF-8 byte order mark at the start of each file.
        System.IO.File.WriteAllLines(path, lines, new UTF8Encoding(true));
        return path;
    }

    public ImportResult Csv(ImportKind kind, ImportMode mode, int anio, params string[] lines) =>
        Import.Import(File($"{kind}-{Guid.NewGuid():N}.csv", lines), kind, mode, anio);

    public void Dispose()
    {
        Db.Dispose();
        // Pooled connections may still hold the database file open; clearing them comes before the
        // folder is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}
