/*
 * Reads a worksheet or delimited text file into one case-insensitive dictionary per data row,
 * keyed by header text, and writes each row through the repository as the school record, a
 * grade/course, a student or a certificate line, depending on the kind chosen. Import reads every
 * row first, optionally clears the chosen year's table, then imports row by row, counting
 * successes and failures without stopping on a bad row. Get, ParseInt, Digits and the other
 * helpers turn loose cell text into values, falling back to defaults such as the wizard year or
 * school id 1 when a column is missing or blank.
 */
using ClosedXML.Excel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ObvoVik.CRT.Data;
using ObvoVik.CRT.Models;

namespace ObvoVik.CRT.Services;

public sealed class ImportResult
{
    public int Ok { get; set; }
    public int Errors { get; set; }
    public List<string> Messages { get; } = new();
}

public sealed class ImportService
{
    private readonly Repositorio _repo;

    public ImportService(Repositorio repo) => _repo = repo;

    public ImportResult Import(string path, ImportKind kind, ImportMode mode, int anioWizard)
    {
        var result = new ImportResult();
        // ReadRows throws for an unsupported extension, and that exception is not caught here, so
        // it leaves Import before any deletion or write.
        var rows = ReadRows(path);
        if (rows.Count == 0)
        {
            result.Messages.Add("Archivo sin filas de datos.");
            return result;
        }

        // Colegio is excluded because it updates a single school record rather than year-scoped
        // rows. The deletion runs before the first row is imported and is not undone when rows
        // later fail.
        if (mode == ImportMode.ReplaceYear && kind != ImportKind.Colegio)
        {
            var table = kind switch
            {
                ImportKind.GradoCurso => "grado_curso",
                ImportKind.Estudiante => "estudiante",
                ImportKind.Certificado => "certificado_linea",
                _ => ""
            };
            if (table != "")
                _repo.DeleteByAnio(table, anioWizard);
            result.Messages.Add($"Reemplazo año {anioWizard} en {table}.");
        }

        // Each row runs in its own try block: an exception counts as one error and the loop goes
        // on with the next row, so Ok plus Errors equals the number of rows read.
        foreach (var row in rows)
        {
            try
            {
                switch (kind)
                {
                    case ImportKind.Colegio:
                        ImportColegio(row);
                        break;
                    case ImportKind.GradoCurso:
                        ImportGrado(row, anioWizard);
                        break;
                    case ImportKind.Estudiante:
                        ImportEstudiante(row, anioWizard);
                        break;
                    case ImportKind.Certificado:
                        ImportCertificado(row, anioWizard);
                        break;
                }
                result.Ok++;
            }
            catch (Exception ex)
            {
                result.Errors++;
                // The cap counts every message, including the replace-year notice, so at most 30
                // messages are kept; further errors only raise the count.
                if (result.Messages.Count < 30)
                    result.Messages.Add(ex.Message);
            }
        }

        return result;
    }

    /// <summary>
    /// Every row merges into the one stored school record. A blank or missing cell keeps the stored
    /// value, and when there are several rows, later rows overwrite earlier ones field by field.
    /// </summary>
    private void ImportColegio(Dictionary<string, string> row)
    {
        var c = _repo.GetColegio();
        c.Alcaldia = Get(row, "ALCALDIA") ?? c.Alcaldia;
        c.SecretariaEducacion = Get(row, "SECRETARIA", "SECRETARÍA") ?? c.SecretariaEducacion;
        c.Nombre = Get(row, "COLEGIO") ?? c.Nombre;
        c.Naturaleza = Get(row, "NATURALEZA") ?? c.Naturaleza;
        c.Nit = Get(row, "NIT") ?? c.Nit;
        c.Dane = Get(row, "DANE") ?? c.Dane;
        c.Sed = Get(row, "SED") ?? c.Sed;
        c.Resolucion = Get(row, "RESOLUCION") ?? c.Resolucion;
        c.Resolucion1 = Get(row, "RESOLUCION1") ?? c.Resolucion1;
        c.Rector = Get(row, "RECTOR") ?? c.Rector;
        c.DocRector = Get(row, "DocRector") ?? c.DocRector;
        c.CargoRector = Get(row, "CargoRector") ?? c.CargoRector;
        c.Pei = Get(row, "PEI") ?? c.Pei;
        c.Direccion = Get(row, "DIRECCION") ?? c.Direccion;
        c.Telefono = Get(row, "TELEFONO") ?? c.Telefono;
        c.PaginaWeb = Get(row, "PaginaWeb") ?? c.PaginaWeb;
        c.Email = Get(row, "EMAIL") ?? c.Email;
        // The school secretary's name; SECRETARIA is the education authority above.
        c.Secretaria = Get(row, "SECRETARIA_academica") ?? c.Secretaria;
        c.DocSecretaria = Get(row, "DocSecretaria") ?? c.DocSecretaria;
        c.CargoSecretaria = Get(row, "CargoSecretaria") ?? c.CargoSecretaria;
        c.Encabezado = Get(row, "ENCABEZADO") ?? c.Encabezado;
        c.Resultados = Get(row, "Resultados", "RESULTADOS") ?? c.Resultados;
        // The check runs after merging, so a row without a COLEGIO column passes as long as a name
        // is already stored.
        if (string.IsNullOrWhiteSpace(c.Nombre))
            throw new Exception("Colegio sin nombre");
        _repo.SaveColegio(c);
    }

    private void ImportGrado(Dictionary<string, string> row, int anioWizard)
    {
        // IdColegio defaults to 1 and Anio to the wizard year when the cell is missing, blank or
        // holds no digits; Nivel falls back to the SECCION column.
        var g = new GradoCurso
        {
            IdColegio = ParseInt(Get(row, "IDCOLEGIO"), 1),
            Anio = ParseInt(Get(row, "AÑO", "ANO", "anio"), anioWizard),
            IdCurso = Get(row, "IDCURSO") ?? "",
            IdGrado = ParseInt(Get(row, "IDGRADO"), 0),
            Curso = Get(row, "CURSO"),
            Grado = Get(row, "GRADO"),
            Seccion = Get(row, "SECCION"),
            Nivel = Get(row, "NIVEL") ?? Get(row, "SECCION"),
            Header = Get(row, "HEADER")
        };
        if (string.IsNullOrWhiteSpace(g.IdCurso))
            throw new Exception("Grado/curso sin IDCURSO");
        _repo.UpsertGrado(g);
    }

    private void ImportEstudiante(Dictionary<string, string> row, int anioWizard)
    {
        // The full name splits into surnames and given names, and the identification text yields
        // both the document type and its digits; e.g. "T.I. 1.023.456" gives type "T.I." and
        // number "1023456".
        var nombre = Get(row, "ESTUDIANTE") ?? "";
        SplitNombre(nombre, out var ape, out var nom);
        var ident = Get(row, "IDENTIFICACION", "IDENTIFICACION1") ?? "";
        // CODIGO is the last fallback for both No and IdEstudiante, so a sheet with only a code
        // column still passes the required No check below.
        var e = new Estudiante
        {
            IdColegio = ParseInt(Get(row, "IDCOLEGIO"), 1),
            Anio = ParseInt(Get(row, "AÑO", "ANO"), anioWizard),
            IdSede = Get(row, "IDSEDE"),
            Sede = Get(row, "SEDE"),
            IdJornada = ParseIntN(Get(row, "IDJORNADA")),
            Jornada = Get(row, "JORNADA"),
            IdGrado = ParseIntN(Get(row, "IDGRADO")),
            IdCurso = Get(row, "IDCURSO"),
            No = Get(row, "No", "NO", "CODIGO") ?? "",
            IdEstudiante = Get(row, "IDESTUDIANTE", "CODIGO"),
            Folio = Get(row, "FOLIO"),
            Nombres = nom,
            Apellidos = ape,
            TipoDocum = GuessTipoDoc(ident),
            NumDocum = Digits(ident),
            NombreCompleto = nombre,
            Identificacion = ident,
            Codigo = Get(row, "CODIGO"),
            Resultado = Get(row, "RESULTADO", "RESULTADO1"),
            Imprimir = ParseBoolInt(Get(row, "IMPRIMIR")),
            Observaciones = Get(row, "OBSERVACIONES")
        };
        if (string.IsNullOrWhiteSpace(e.No))
            throw new Exception("Estudiante sin No/código");
        _repo.UpsertEstudiante(e);
    }

    private void ImportCertificado(Dictionary<string, string> row, int anioWizard)
    {
        var c = new CertificadoLinea
        {
            IdColegio = ParseInt(Get(row, "IDCOLEGIO"), 1),
            Anio = ParseInt(Get(row, "AÑO", "ANO"), anioWizard),
            IdSede = Get(row, "IDSEDE"),
            IdJornada = ParseIntN(Get(row, "IDJORNADA")),
            IdCurso = Get(row, "IDCURSO"),
            IdGrado = ParseIntN(Get(row, "IDGRADO")),
            No = Get(row, "No", "NO") ?? "",
            IdArea = ParseIntN(Get(row, "IDAREA")),
            Area = Get(row, "AREA", "AREA1"),
            Ih = Get(row, "IH"),
            Nota = Get(row, "NOTA"),
            Jv = Get(row, "JV")
        };
        if (string.IsNullOrWhiteSpace(c.No))
            throw new Exception("Certificado sin No");
        // Without an IDAREA, the id is derived from the area text, so the same area name maps to
        // the same id across rows and runs, unlike string.GetHashCode, which .NET randomises per
        // process. Math.Abs of a remainder of 100000 keeps the id between 0 and 99999; an empty
        // area gives 17.
        if (!c.IdArea.HasValue)
            c.IdArea = Math.Abs(StableHash(c.Area ?? "") % 100000);
        _repo.UpsertCertificado(c);
    }

    /// <summary>
    /// unchecked lets the multiply wrap on overflow instead of throwing, even in a checked build;
    /// e.g. "A" gives 17 * 31 + 65 = 592.
    /// </summary>
    private static int StableHash(string s)
    {
        var h = 17;
        foreach (var ch in s)
            h = unchecked(h * 31 + ch);
        return h;
    }

    private static List<Dictionary<string, string>> ReadRows(string path)
    {
        // Only the extension decides the reader; .txt is parsed as CSV.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".csv" or ".txt" => ReadCsv(path),
            ".xlsx" or ".xlsm" => ReadExcel(path),
            _ => throw new Exception("Formato no soportado. Use .xlsx o .csv")
        };
    }

    private static List<Dictionary<string, string>> ReadExcel(string path)
    {
        using var wb = new XLWorkbook(path);
        // Only the first worksheet is read, and its first used row is taken as the header row.
        var ws = wb.Worksheets.First();
        var range = ws.RangeUsed();
        if (range == null)
            return new();

        var firstRow = range.FirstRow().RowNumber();
        var lastRow = range.LastRow().RowNumber();
        var headers = new List<string>();
        var headerRow = ws.Row(firstRow);
        // Header cells are read from column 1, not from the range's first column, so headers index
        // c - 1 lines up with column number c.
        var lastCol = range.LastColumn().ColumnNumber();
        for (var c = 1; c <= lastCol; c++)
            headers.Add(Norm(headerRow.Cell(c).GetString()));

        var list = new List<Dictionary<string, string>>();
        for (var r = firstRow + 1; r <= lastRow; r++)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A row whose cells are all blank is dropped; rows with any value keep their blank
            // cells as empty strings, which Get treats as missing.
            var empty = true;
            for (var c = 1; c <= lastCol; c++)
            {
                var key = headers[c - 1];
                if (string.IsNullOrEmpty(key)) continue;
                var val = ws.Cell(r, c).GetFormattedString()?.Trim() ?? "";
                if (val != "") empty = false;
                // Duplicate header names, compared ignoring case, collapse into one key and the
                // rightmost column wins; the CSV reader behaves the same way.
                dict[key] = val;
            }
            if (!empty)
                list.Add(dict);
        }
        return list;
    }

    private static List<Dictionary<string, string>> ReadCsv(string path)
    {
        var lines = File.ReadAllLines(path, DetectEncoding(path));
        if (lines.Length == 0)
            return new();
        // The separator is chosen from the header line only: any semicolon there selects ';',
        // otherwise ','.
        var sep = lines[0].Contains(';') ? ';' : ',';
        var headers = SplitCsv(lines[0], sep).Select(Norm).ToList();
        var list = new List<Dictionary<string, string>>();
        for (var i = 1; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            var parts = SplitCsv(lines[i], sep);
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Fields beyond the header count are ignored, and missing trailing fields are simply
            // absent from the dictionary.
            for (var j = 0; j < headers.Count && j < parts.Count; j++)
                dict[headers[j]] = parts[j].Trim();
            list.Add(dict);
        }
        return list;
    }

    private static Encoding DetectEncoding(string path)
    {
        var bytes = new byte[3];
        using var fs = File.OpenRead(path);
        fs.Read(bytes, 0, 3);
        if (bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF)
            return Encoding.UTF8;
        // Without a BOM, a file that is not valid UTF-8 was saved in the Windows code page, as
        // Excel saves CSV on a Spanish Windows.
        try { new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path)); }
        catch (DecoderFallbackException) { return CodePagesEncodingProvider.Instance.GetEncoding(1252)!; }
        return Encoding.UTF8;
    }

    private static List<string> SplitCsv(string line, char sep)
    {
        var list = new List<string>();
        var cur = new StringBuilder();
        var quoted = false;
        foreach (var ch in line)
        {
            // Quote characters toggle quoted mode and are never copied into the value, so a
            // separator inside quotes stays in the field; e.g. a;"b;c" gives [a, b;c].
            if (ch == '"') { quoted = !quoted; continue; }
            if (ch == sep && !quoted) { list.Add(cur.ToString()); cur.Clear(); continue; }
            cur.Append(ch);
        }
        list.Add(cur.ToString());
        return list;
    }

    /// <summary>
    /// Whitespace is trimmed before quotes, so ` "NIT " ` becomes `NIT ` with the inner space kept.
    /// </summary>
    private static string Norm(string? s) => (s ?? "").Trim().Trim('"');

    /// <summary>
    /// Keys are tried in the order given and the first non-blank match wins, so a blank cell under
    /// the first alias falls through to the next alias. Both sides are normalised and compared
    /// ignoring case.
    /// </summary>
    private static string? Get(Dictionary<string, string> row, params string[] keys)
    {
        foreach (var k in keys)
        {
            foreach (var kv in row)
            {
                if (string.Equals(Norm(kv.Key), Norm(k), StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(kv.Value))
                    return kv.Value.Trim();
            }
        }
        return null;
    }

    /// <summary>
    /// Digits strips everything but digits first, so "2024-A" gives 2024 and "1.023.456" gives
    /// 1023456. A minus sign is dropped too, and text with no digits or a value too large for int
    /// falls back to def.
    /// </summary>
    private static int ParseInt(string? s, int def)
    {
        if (int.TryParse(Digits(s), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
            return v;
        return def;
    }

    private static int? ParseIntN(string? s)
    {
        if (int.TryParse(Digits(s), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
            return v;
        return null;
    }

    /// <summary>
    /// Anything outside the listed truthy words, such as "no" or "2", yields 0.
    /// </summary>
    private static int ParseBoolInt(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        s = s.Trim().ToLowerInvariant();
        return s is "1" or "true" or "si" or "sí" or "x" or "yes" ? 1 : 0;
    }

    private static string Digits(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var d = new string(s.Where(char.IsDigit).ToArray());
        // When there are no digits the trimmed original is returned, which then fails int parsing
        // in ParseInt and ParseIntN.
        return d.Length > 0 ? d : s.Trim();
    }

    private static string GuessTipoDoc(string ident)
    {
        if (string.IsNullOrWhiteSpace(ident)) return "Documento";
        // Dots are dropped first, so "T.I. 1.023.456" reads as "TI 1023456". These are substring
        // checks in this order, so "TI" is matched before "CC" and "RC" wherever it appears.
        var u = ident.ToUpperInvariant().Replace(".", "");
        if (u.Contains("TI")) return "T.I.";
        if (u.Contains("CC")) return "C.C.";
        if (u.Contains("RC")) return "R.C.";
        return "Documento";
    }

    /// <summary>
    /// One word becomes the given name only, and two words split into one surname and one name.
    /// From three words on, the first two are surnames; e.g. "PEREZ GOMEZ ANA MARIA" gives "PEREZ
    /// GOMEZ" and "ANA MARIA".
    /// </summary>
    private static void SplitNombre(string full, out string ape, out string nom)
    {
        ape = "";
        nom = "";
        if (string.IsNullOrWhiteSpace(full)) return;
        // Formato típico: APELLIDO1 APELLIDO2 NOMBRE1 NOMBRE2
        var p = full.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (p.Length == 1) { nom = p[0]; return; }
        if (p.Length == 2) { ape = p[0]; nom = p[1]; return; }
        ape = string.Join(' ', p.Take(2));
        nom = string.Join(' ', p.Skip(2));
    }
}
