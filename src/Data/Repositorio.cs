/*
 * Reads and writes the application's SQLite tables through one shared connection taken from
 * AppDatabase. Two single-row tables, colegio and parametro, are both pinned to id_colegio 1, and
 * three tables hold rows per year: grado_curso, estudiante and certificado_linea. Reads run a
 * SELECT and map each row to a model through the private GetStr, GetIntN, GetDouble and HasCol
 * helpers, which turn NULL into null or a default. Writes map nullable properties to DBNull and
 * use INSERT ... ON CONFLICT DO UPDATE, so a save either creates the row or overwrites the matched
 * one. SetImprimir is the only method that opens a transaction.
 */
using ObvoVik.CRT.Models;
using Microsoft.Data.Sqlite;

namespace ObvoVik.CRT.Data;

/// <summary>Acceso CRUD a las tablas de la aplicación.</summary>
public sealed class Repositorio
{
    /// <summary>
    /// Shared by every method: each call builds its own command on _db.Connection and disposes it,
    /// and nothing in this class opens or closes the connection.
    /// </summary>
    private readonly AppDatabase _db;
    public Repositorio(AppDatabase db) => _db = db;

    // ============================================================
    //  COLEGIO
    // ============================================================
    public Colegio GetColegio()
    {
        // Read is called once and its result is not checked, so a colegio row with id_colegio 1
        // must already exist when this runs; SaveColegio can create it.
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM colegio WHERE id_colegio=1";
        using var r = cmd.ExecuteReader();
        r.Read();
        // Only three fields get fallbacks here: a NULL nombre becomes an empty string, and a NULL
        // cargo_rector or cargo_secretaria becomes RECTOR(A) or SECRETARIO(A). Every other NULL
        // column stays null.
        return new Colegio
        {
            IdColegio = r.GetInt32(r.GetOrdinal("id_colegio")),
            Alcaldia = GetStr(r, "alcaldia"),
            SecretariaEducacion = GetStr(r, "secretaria_educacion"),
            Nombre = GetStr(r, "nombre") ?? "",
            Naturaleza = GetStr(r, "naturaleza"),
            Nit = GetStr(r, "nit"),
            Dane = GetStr(r, "dane"),
            Sed = GetStr(r, "sed"),
            Resolucion = GetStr(r, "resolucion"),
            Resolucion1 = GetStr(r, "resolucion1"),
            Rector = GetStr(r, "rector"),
            DocRector = GetStr(r, "doc_rector"),
            CargoRector = GetStr(r, "cargo_rector") ?? "RECTOR(A)",
            Pei = GetStr(r, "pei"),
            Direccion = GetStr(r, "direccion"),
            Telefono = GetStr(r, "telefono"),
            PaginaWeb = GetStr(r, "pagina_web"),
            Email = GetStr(r, "email"),
            Secretaria = GetStr(r, "secretaria"),
            DocSecretaria = GetStr(r, "doc_secretaria"),
            CargoSecretaria = GetStr(r, "cargo_secretaria") ?? "SECRETARIO(A)",
            Encabezado = GetStr(r, "encabezado"),
            Resultados = GetStr(r, "resultados")
        };
    }

    public void SaveColegio(Colegio c)
    {
        using var cmd = _db.Connection.CreateCommand();
        // The id is fixed to 1 in VALUES and id_colegio is the conflict target, so the first save
        // inserts and every later save overwrites that same row. The excluded.* names refer to the
        // values this statement tried to insert.
        cmd.CommandText = @"INSERT INTO colegio (id_colegio, alcaldia, secretaria_educacion, nombre, naturaleza, nit, dane, sed,
  resolucion, resolucion1, rector, doc_rector, cargo_rector, pei, direccion, telefono, pagina_web, email,
  secretaria, doc_secretaria, cargo_secretaria, encabezado, resultados)
VALUES (1,$a,$se,$n,$nat,$nit,$dane,$sed,$res,$res1,$rec,$drec,$crec,$pei,$dir,$tel,$web,$em,$sec,$dsec,$csec,$enc,$resu)
ON CONFLICT(id_colegio) DO UPDATE SET
  alcaldia=excluded.alcaldia, secretaria_educacion=excluded.secretaria_educacion, nombre=excluded.nombre,
  naturaleza=excluded.naturaleza, nit=excluded.nit, dane=excluded.dane, sed=excluded.sed,
  resolucion=excluded.resolucion, resolucion1=excluded.resolucion1, rector=excluded.rector,
  doc_rector=excluded.doc_rector, cargo_rector=excluded.cargo_rector, pei=excluded.pei,
  direccion=excluded.direccion, telefono=excluded.telefono, pagina_web=excluded.pagina_web, email=excluded.email,
  secretaria=excluded.secretaria, doc_secretaria=excluded.doc_secretaria, cargo_secretaria=excluded.cargo_secretaria,
  encabezado=excluded.encabezado, resultados=excluded.resultados;";
        // When a property is null, DBNull.Value is sent instead so the column stores SQL NULL. The
        // same mapping recurs in every writer below.
        cmd.Parameters.AddWithValue("$a", (object?)c.Alcaldia ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$se", (object?)c.SecretariaEducacion ?? DBNull.Value);
        // Nombre, CargoRector and CargoSecretaria are bound as they are, without the DBNull
        // mapping. A Colegio loaded through GetColegio carries the cargo defaults, so saving it
        // back writes RECTOR(A) and SECRETARIO(A) into columns that were NULL.
        cmd.Parameters.AddWithValue("$n", c.Nombre);
        cmd.Parameters.AddWithValue("$nat", (object?)c.Naturaleza ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$nit", (object?)c.Nit ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$dane", (object?)c.Dane ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$sed", (object?)c.Sed ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$res", (object?)c.Resolucion ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$res1", (object?)c.Resolucion1 ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$rec", (object?)c.Rector ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$drec", (object?)c.DocRector ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$crec", c.CargoRector);
        cmd.Parameters.AddWithValue("$pei", (object?)c.Pei ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$dir", (object?)c.Direccion ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$tel", (object?)c.Telefono ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$web", (object?)c.PaginaWeb ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$em", (object?)c.Email ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$sec", (object?)c.Secretaria ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$dsec", (object?)c.DocSecretaria ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$csec", c.CargoSecretaria);
        cmd.Parameters.AddWithValue("$enc", (object?)c.Encabezado ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$resu", (object?)c.Resultados ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    // ============================================================
    //  PARAMETRO
    // ============================================================
    public Parametro GetParametro()
    {
        using var cmd = _db.Connection.CreateCommand();
        // Same single-row pattern as GetColegio: Read is unchecked, so a parametro row for
        // id_colegio 1 must exist before this is called.
        cmd.CommandText = "SELECT * FROM parametro WHERE id_colegio=1";
        using var r = cmd.ExecuteReader();
        r.Read();
        // IdColegio is set to 1 to match the WHERE clause rather than read from the row.
        // mostrar_imagen_encabezado is read with GetInt32 and no NULL check, while a NULL
        // incluir_fecha_expedicion maps to 0. The four margins go through GetDouble, so a table
        // with no margen_* columns, or with NULL there, yields Parametro.MargenMmDefecto for that
        // side. SELECT * is what lets HasCol see which columns exist. The certificate text and the
        // column titles fall back to the fixed strings shown when their column is NULL.
        return new Parametro
        {
            IdColegio = 1,
            TituloCertificado = GetStr(r, "titulo_certificado"),
            TextoCertificado = GetStr(r, "texto_certificado") ?? "Los suscritos Rector y Secretaria del {*nombrecolegio*} Calendario A y de Carácter {*naturaleza*}, aprobado según {*resolucion*}, certifican que: {*nombres*} {*apellidos*}, identificado(a) con {*tipo_docum*} No {*num_docum*}, cursó en esta institución educativa, el grado {*grado*}, durante el año de {*anlectivo*} de acuerdo con los conceptos e intensidad horaria que a continuación se detallan:",
            RutaImagenEncabezado = GetStr(r, "ruta_imagen_encabezado"),
            MostrarImagenEncabezado = r.GetInt32(r.GetOrdinal("mostrar_imagen_encabezado")),
            RutaFirmaRector = GetStr(r, "ruta_firma_rector"),
            RutaFirmaSecretaria = GetStr(r, "ruta_firma_secretaria"),
            PieLegal = GetStr(r, "pie_legal"),
            TituloColArea = GetStr(r, "col_titulo_area") ?? "ÁREA / ASIGNATURA",
            TituloColIh = GetStr(r, "col_titulo_ih") ?? "I.H.",
            TituloColNota = GetStr(r, "col_titulo_nota") ?? "NOTA",
            TituloColDesempeno = GetStr(r, "col_titulo_desempeno") ?? "DESEMPEÑO",
            IncluirFechaExpedicion = r.IsDBNull(r.GetOrdinal("incluir_fecha_expedicion")) ? 0 : r.GetInt32(r.GetOrdinal("incluir_fecha_expedicion")),
            TextoFechaExpedicion = GetStr(r, "texto_fecha_expedicion") ?? "Se expide el",
            FechaExpedicion = GetStr(r, "fecha_expedicion"),
            MargenSuperiorMm = GetDouble(r, "margen_sup", Parametro.MargenMmDefecto),
            MargenInferiorMm = GetDouble(r, "margen_inf", Parametro.MargenMmDefecto),
            MargenIzquierdoMm = GetDouble(r, "margen_izq", Parametro.MargenMmDefecto),
            MargenDerechoMm = GetDouble(r, "margen_der", Parametro.MargenMmDefecto)
        };
    }

    public void SaveParametro(Parametro p)
    {
        using var cmd = _db.Connection.CreateCommand();
        // Same upsert-on-id-1 scheme as SaveColegio. All nineteen columns, margins included,
        // appear in both the INSERT and the update, so this write needs the margen_* columns to
        // exist even though GetParametro reads without them.
        cmd.CommandText = @"INSERT INTO parametro (id_colegio, titulo_certificado, texto_certificado, ruta_imagen_encabezado,
  mostrar_imagen_encabezado, ruta_firma_rector, ruta_firma_secretaria, pie_legal,
  col_titulo_area, col_titulo_ih, col_titulo_nota, col_titulo_desempeno,
  incluir_fecha_expedicion, texto_fecha_expedicion, fecha_expedicion,
  margen_sup, margen_inf, margen_izq, margen_der)
VALUES (1,$t,$x,$img,$m,$fr,$fs,$pie,$ca,$ci,$cn,$cd,$ife,$tfe,$fe,$ms,$mi,$miz,$md)
ON CONFLICT(id_colegio) DO UPDATE SET
  titulo_certificado=excluded.titulo_certificado, texto_certificado=excluded.texto_certificado,
  ruta_imagen_encabezado=excluded.ruta_imagen_encabezado,
  mostrar_imagen_encabezado=excluded.mostrar_imagen_encabezado,
  ruta_firma_rector=excluded.ruta_firma_rector, ruta_firma_secretaria=excluded.ruta_firma_secretaria,
  pie_legal=excluded.pie_legal,
  col_titulo_area=excluded.col_titulo_area, col_titulo_ih=excluded.col_titulo_ih,
  col_titulo_nota=excluded.col_titulo_nota, col_titulo_desempeno=excluded.col_titulo_desempeno,
  incluir_fecha_expedicion=excluded.incluir_fecha_expedicion,
  texto_fecha_expedicion=excluded.texto_fecha_expedicion,
  fecha_expedicion=excluded.fecha_expedicion,
  margen_sup=excluded.margen_sup, margen_inf=excluded.margen_inf,
  margen_izq=excluded.margen_izq, margen_der=excluded.margen_der;";
        cmd.Parameters.AddWithValue("$t", (object?)p.TituloCertificado ?? DBNull.Value);
        // TextoCertificado, the four column titles and TextoFechaExpedicion are bound without
        // DBNull mapping; a Parametro loaded through GetParametro carries their defaults, so
        // saving it back stores them. The flags and margins are value types and cannot be null.
        cmd.Parameters.AddWithValue("$x", p.TextoCertificado);
        cmd.Parameters.AddWithValue("$img", (object?)p.RutaImagenEncabezado ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$m", p.MostrarImagenEncabezado);
        cmd.Parameters.AddWithValue("$fr", (object?)p.RutaFirmaRector ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$fs", (object?)p.RutaFirmaSecretaria ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$pie", (object?)p.PieLegal ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ca", p.TituloColArea);
        cmd.Parameters.AddWithValue("$ci", p.TituloColIh);
        cmd.Parameters.AddWithValue("$cn", p.TituloColNota);
        cmd.Parameters.AddWithValue("$cd", p.TituloColDesempeno);
        cmd.Parameters.AddWithValue("$ife", p.IncluirFechaExpedicion);
        cmd.Parameters.AddWithValue("$tfe", p.TextoFechaExpedicion);
        cmd.Parameters.AddWithValue("$fe", (object?)p.FechaExpedicion ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ms", p.MargenSuperiorMm);
        cmd.Parameters.AddWithValue("$mi", p.MargenInferiorMm);
        cmd.Parameters.AddWithValue("$miz", p.MargenIzquierdoMm);
        cmd.Parameters.AddWithValue("$md", p.MargenDerechoMm);
        cmd.ExecuteNonQuery();
    }

    // ============================================================
    //  GRADO_CURSO
    // ============================================================
    public List<int> ListAnios()
    {
        using var cmd = _db.Connection.CreateCommand();
        // UNION, unlike UNION ALL, drops duplicates across the three tables, so each year appears
        // once however many rows carry it. For example, if estudiante holds years 7 and 5 and
        // grado_curso holds 7, the result is [7, 5].
        cmd.CommandText = @"SELECT anio FROM estudiante
UNION SELECT anio FROM grado_curso
UNION SELECT anio FROM certificado_linea
ORDER BY anio DESC";
        var list = new List<int>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetInt32(0));
        return list;
    }

    public List<GradoCurso> ListGrados(int? anio = null)
    {
        using var cmd = _db.Connection.CreateCommand();
        // With no year, the list spans all years, newest first. With a year, the anio sort key is
        // dropped because every row shares it. Both variants then order by id_grado and id_curso.
        cmd.CommandText = anio is null
            ? "SELECT * FROM grado_curso ORDER BY anio DESC, id_grado, id_curso"
            : "SELECT * FROM grado_curso WHERE anio=$a ORDER BY id_grado, id_curso";
        // $a is added only in the branch whose SQL mentions it.
        if (anio is not null) cmd.Parameters.AddWithValue("$a", anio.Value);
        var list = new List<GradoCurso>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // id_curso, id_grado and anio are read with GetString or GetInt32 and no NULL check,
            // so these key columns must be non-NULL, unlike the descriptive columns read through
            // GetStr.
            list.Add(new GradoCurso
            {
                Id = r.GetInt64(r.GetOrdinal("id")),
                IdColegio = r.GetInt32(r.GetOrdinal("id_colegio")),
                Anio = r.GetInt32(r.GetOrdinal("anio")),
                IdCurso = r.GetString(r.GetOrdinal("id_curso")),
                IdGrado = r.GetInt32(r.GetOrdinal("id_grado")),
                Curso = GetStr(r, "curso"),
                Grado = GetStr(r, "grado"),
                Seccion = GetStr(r, "seccion"),
                Nivel = GetStr(r, "nivel"),
                Header = GetStr(r, "header")
            });
        }
        return list;
    }

    public void UpsertGrado(GradoCurso g)
    {
        using var cmd = _db.Connection.CreateCommand();
        // SQLite accepts this conflict target only when a unique index or constraint covers
        // exactly (id_colegio, anio, id_curso, id_grado). On a match, only the five descriptive
        // columns are replaced and the row keeps its id.
        cmd.CommandText = @"INSERT INTO grado_curso (id_colegio, anio, id_curso, id_grado, curso, grado, seccion, nivel, header)
VALUES ($c,$a,$ic,$ig,$cu,$gr,$se,$nv,$h)
ON CONFLICT(id_colegio, anio, id_curso, id_grado) DO UPDATE SET
  curso=excluded.curso, grado=excluded.grado, seccion=excluded.seccion, nivel=excluded.nivel, header=excluded.header;";
        cmd.Parameters.AddWithValue("$c", g.IdColegio);
        cmd.Parameters.AddWithValue("$a", g.Anio);
        cmd.Parameters.AddWithValue("$ic", g.IdCurso);
        cmd.Parameters.AddWithValue("$ig", g.IdGrado);
        cmd.Parameters.AddWithValue("$cu", (object?)g.Curso ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$gr", (object?)g.Grado ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$se", (object?)g.Seccion ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$nv", (object?)g.Nivel ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$h", (object?)g.Header ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    public void DeleteGrado(long id)
    {
        using var cmd = _db.Connection.CreateCommand();
        // Deletes by the surrogate id in GradoCurso.Id, not by the natural key that UpsertGrado
        // matches on. An unknown id deletes nothing and raises no error.
        cmd.CommandText = "DELETE FROM grado_curso WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    // ============================================================
    //  ESTUDIANTE
    // ============================================================
    public List<Estudiante> ListEstudiantes(int? anio = null, bool? soloImprimir = null, string? filtro = null)
    {
        using var cmd = _db.Connection.CreateCommand();
        // Starting with WHERE 1=1 lets each optional filter below be appended as " AND ..."
        // without tracking which one comes first. The LEFT JOIN on the four grade key columns
        // keeps students with no matching grado_curso row; their grado_nombre comes back NULL.
        var where = "SELECT e.*, g.grado AS grado_nombre\nFROM estudiante e\nLEFT JOIN grado_curso g ON g.id_colegio=e.id_colegio AND g.anio=e.anio\n  AND g.id_curso=e.id_curso AND g.id_grado=e.id_grado\nWHERE 1=1";
        if (anio is not null) where += " AND e.anio=$a";
        // Only true adds a condition; false and null both return students with any imprimir value.
        if (soloImprimir == true) where += " AND e.imprimir=1";
        if (!string.IsNullOrWhiteSpace(filtro))
            where += " AND (e.estudiante LIKE $f OR e.nombres LIKE $f OR e.apellidos LIKE $f OR e.no LIKE $f OR e.num_docum LIKE $f)";
        where += " ORDER BY e.anio DESC, e.id_sede, e.id_jornada, e.id_curso, e.no";
        cmd.CommandText = where;
        if (anio is not null) cmd.Parameters.AddWithValue("$a", anio.Value);
        // The single $f parameter serves all five LIKE comparisons. The filter is trimmed and
        // wrapped in %, so " ana " becomes %ana% and matches anywhere in the name, surname, full
        // name, no or document number. SQLite LIKE ignores case only for ASCII letters. A blank or
        // whitespace-only filter adds no condition.
        if (!string.IsNullOrWhiteSpace(filtro)) cmd.Parameters.AddWithValue("$f", "%" + filtro.Trim() + "%");
        var list = new List<Estudiante>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadEstudiante(r));
        return list;
    }

    /// <summary>
    /// Maps the current row of the estudiante SELECT. grado_nombre exists only when the query
    /// selects that alias, as ListEstudiantes does; HasCol guards it, so a SELECT without the alias
    /// gets null. id_jornada and id_grado go through GetIntN, so NULL stays null, and a NULL no
    /// becomes an empty string.
    /// </summary>
    private static Estudiante ReadEstudiante(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")),
        IdColegio = r.GetInt32(r.GetOrdinal("id_colegio")),
        Anio = r.GetInt32(r.GetOrdinal("anio")),
        IdSede = GetStr(r, "id_sede"),
        Sede = GetStr(r, "sede"),
        IdJornada = GetIntN(r, "id_jornada"),
        Jornada = GetStr(r, "jornada"),
        IdGrado = GetIntN(r, "id_grado"),
        IdCurso = GetStr(r, "id_curso"),
        No = GetStr(r, "no") ?? "",
        IdEstudiante = GetStr(r, "id_estudiante"),
        Folio = GetStr(r, "folio"),
        Nombres = GetStr(r, "nombres"),
        Apellidos = GetStr(r, "apellidos"),
        TipoDocum = GetStr(r, "tipo_docum"),
        NumDocum = GetStr(r, "num_docum"),
        NombreCompleto = GetStr(r, "estudiante"),
        Identificacion = GetStr(r, "identificacion"),
        Codigo = GetStr(r, "codigo"),
        Resultado = GetStr(r, "resultado"),
        Imprimir = r.GetInt32(r.GetOrdinal("imprimir")),
        Observaciones = GetStr(r, "observaciones"),
        GradoNombre = HasCol(r, "grado_nombre") ? GetStr(r, "grado_nombre") : null
    };

    public void UpsertEstudiante(Estudiante e)
    {
        using var cmd = _db.Connection.CreateCommand();
        // The conflict key is the seven columns (id_colegio, anio, id_sede, id_jornada, id_curso,
        // id_grado, no). On a match, those columns are never updated, only the other fourteen.
        // SQLite never treats NULLs in a unique key as equal, so a student whose id_sede,
        // id_jornada, id_curso or id_grado is null never matches and is inserted as a new row on
        // each call.
        cmd.CommandText = @"INSERT INTO estudiante (id_colegio, anio, id_sede, sede, id_jornada, jornada, id_grado, id_curso, no,
  id_estudiante, folio, nombres, apellidos, tipo_docum, num_docum, estudiante, identificacion, codigo,
  resultado, imprimir, observaciones)
VALUES ($c,$a,$is,$s,$ij,$j,$ig,$ic,$no,$ie,$fo,$nom,$ape,$td,$nd,$est,$id,$cod,$res,$imp,$obs)
ON CONFLICT(id_colegio, anio, id_sede, id_jornada, id_curso, id_grado, no) DO UPDATE SET
  sede=excluded.sede, jornada=excluded.jornada, id_estudiante=excluded.id_estudiante, folio=excluded.folio,
  nombres=excluded.nombres, apellidos=excluded.apellidos, tipo_docum=excluded.tipo_docum, num_docum=excluded.num_docum,
  estudiante=excluded.estudiante, identificacion=excluded.identificacion, codigo=excluded.codigo,
  resultado=excluded.resultado, imprimir=excluded.imprimir, observaciones=excluded.observaciones;";
        // The $ names that BindEstudiante binds must match the placeholders in this SQL one for
        // one.
        BindEstudiante(cmd, e);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Marca o desmarca a imprimir en lote por IDs.</summary>
    public void SetImprimir(IEnumerable<long> ids, int valor)
    {
        // All updates share one transaction so they commit together. If any update throws,
        // disposing tran without Commit rolls back the ones already run. An empty ids sequence
        // commits an empty transaction.
        using var tran = _db.Connection.BeginTransaction();
        foreach (var id in ids)
        {
            using var cmd = _db.Connection.CreateCommand();
            // Microsoft.Data.Sqlite requires a command to carry the connection's pending
            // transaction, so each command is attached to tran before it executes.
            cmd.Transaction = tran;
            cmd.CommandText = "UPDATE estudiante SET imprimir=$v WHERE id=$id";
            // valor is written as given, with no check that it is 0 or 1. An id with no matching
            // row updates nothing.
            cmd.Parameters.AddWithValue("$v", valor);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        tran.Commit();
    }

    /// <summary>Desmarca a imprimir todos los estudiantes (de un año si se indica).</summary>
    public void ClearImprimir(int? anio = null)
    {
        using var cmd = _db.Connection.CreateCommand();
        // With no year, every student row is cleared; with a year, only rows of that anio are
        // cleared.
        cmd.CommandText = anio is null ? "UPDATE estudiante SET imprimir=0" : "UPDATE estudiante SET imprimir=0 WHERE anio=$a";
        if (anio is not null) cmd.Parameters.AddWithValue("$a", anio.Value);
        cmd.ExecuteNonQuery();
    }

    public void DeleteEstudiante(long id)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "DELETE FROM estudiante WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    // ============================================================
    //  CERTIFICADO_LINEA
    // ============================================================
    public List<CertificadoLinea> ListCertificados(int? anio = null, string? no = null, string? idCurso = null)
    {
        using var cmd = _db.Connection.CreateCommand();
        // Same 1=1 pattern as ListEstudiantes, but no and idCurso match exactly and are skipped
        // only when null or empty, so a whitespace-only value still filters. Lines sharing a year
        // and no come out together, ordered by id_area.
        var where = "SELECT * FROM certificado_linea WHERE 1=1";
        if (anio is not null) where += " AND anio=$a";
        if (!string.IsNullOrEmpty(no)) where += " AND no=$no";
        if (!string.IsNullOrEmpty(idCurso)) where += " AND id_curso=$cur";
        where += " ORDER BY anio DESC, no, id_area";
        cmd.CommandText = where;
        if (anio is not null) cmd.Parameters.AddWithValue("$a", anio.Value);
        if (!string.IsNullOrEmpty(no)) cmd.Parameters.AddWithValue("$no", no);
        if (!string.IsNullOrEmpty(idCurso)) cmd.Parameters.AddWithValue("$cur", idCurso);
        var list = new List<CertificadoLinea>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Area falls back to area1 when area is NULL; UpsertCertificado writes the same value
            // into both columns.
            list.Add(new CertificadoLinea
            {
                Id = r.GetInt64(r.GetOrdinal("id")),
                IdColegio = r.GetInt32(r.GetOrdinal("id_colegio")),
                Anio = r.GetInt32(r.GetOrdinal("anio")),
                IdSede = GetStr(r, "id_sede"),
                IdJornada = GetIntN(r, "id_jornada"),
                IdCurso = GetStr(r, "id_curso"),
                IdGrado = GetIntN(r, "id_grado"),
                No = GetStr(r, "no") ?? "",
                IdArea = GetIntN(r, "id_area"),
                Area = GetStr(r, "area") ?? GetStr(r, "area1"),
                Ih = GetStr(r, "ih"),
                Nota = GetStr(r, "nota"),
                Jv = GetStr(r, "jv")
            });
        }
        return list;
    }

    public void UpsertCertificado(CertificadoLinea c)
    {
        using var cmd = _db.Connection.CreateCommand();
        // $ar appears twice in VALUES, so area and area1 receive the same value on both insert and
        // update. The eight-column key gives one line per student slot and id_area. As with the
        // estudiante upsert, a NULL in id_sede, id_jornada, id_curso, id_grado or id_area never
        // matches an existing row, so the call inserts again.
        cmd.CommandText = @"INSERT INTO certificado_linea (id_colegio, anio, id_sede, id_jornada, id_curso, id_grado, no,
  id_area, area, area1, ih, nota, jv)
VALUES ($c,$a,$is,$ij,$ic,$ig,$no,$ia,$ar,$ar,$ih,$n,$jv)
ON CONFLICT(id_colegio, anio, id_sede, id_jornada, id_curso, id_grado, no, id_area) DO UPDATE SET
  area=excluded.area, area1=excluded.area1, ih=excluded.ih, nota=excluded.nota, jv=excluded.jv;";
        cmd.Parameters.AddWithValue("$c", c.IdColegio);
        cmd.Parameters.AddWithValue("$a", c.Anio);
        cmd.Parameters.AddWithValue("$is", (object?)c.IdSede ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ij", (object?)c.IdJornada ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ic", (object?)c.IdCurso ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ig", (object?)c.IdGrado ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$no", c.No);
        cmd.Parameters.AddWithValue("$ia", (object?)c.IdArea ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ar", (object?)c.Area ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ih", (object?)c.Ih ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$n", (object?)c.Nota ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$jv", (object?)c.Jv ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    public void DeleteCertificado(long id)
    {
        using var cmd = _db.Connection.CreateCommand();
        // Removes a single line by its surrogate id; other lines of the same student are
        // untouched.
        cmd.CommandText = "DELETE FROM certificado_linea WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Elimina los registros de un año en una tabla.</summary>
    public void DeleteByAnio(string tabla, int anio)
    {
        // A table name cannot be bound as a parameter, so it is interpolated into the SQL. This
        // check limits it to the three per-year tables: any other name, colegio and parametro
        // included, throws ArgumentException before a command is built. anio is still bound as a
        // parameter.
        if (tabla != "grado_curso" && tabla != "estudiante" && tabla != "certificado_linea")
            throw new ArgumentException("Tabla no permitida");
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = $"DELETE FROM {tabla} WHERE anio=$a";
        cmd.Parameters.AddWithValue("$a", anio);
        cmd.ExecuteNonQuery();
    }

    // --- helpers ---
    private static void BindEstudiante(SqliteCommand cmd, Estudiante e)
    {
        // Binds the twenty-one placeholders in UpsertEstudiante's VALUES. IdColegio, Anio, No and
        // Imprimir go in directly; every other property maps null to DBNull.
        cmd.Parameters.AddWithValue("$c", e.IdColegio);
        cmd.Parameters.AddWithValue("$a", e.Anio);
        cmd.Parameters.AddWithValue("$is", (object?)e.IdSede ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$s", (object?)e.Sede ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ij", (object?)e.IdJornada ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$j", (object?)e.Jornada ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ig", (object?)e.IdGrado ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ic", (object?)e.IdCurso ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$no", e.No);
        cmd.Parameters.AddWithValue("$ie", (object?)e.IdEstudiante ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$fo", (object?)e.Folio ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$nom", (object?)e.Nombres ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ape", (object?)e.Apellidos ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$td", (object?)e.TipoDocum ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$nd", (object?)e.NumDocum ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$est", (object?)e.NombreCompleto ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", (object?)e.Identificacion ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$cod", (object?)e.Codigo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$res", (object?)e.Resultado ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$imp", e.Imprimir);
        cmd.Parameters.AddWithValue("$obs", (object?)e.Observaciones ?? DBNull.Value);
    }

    private static string? GetStr(SqliteDataReader r, string col)
    {
        // GetOrdinal throws when the column is missing from the result, so GetStr suits only
        // columns the SELECT always returns; optional ones go through HasCol first. A NULL value
        // gives null.
        int i = r.GetOrdinal(col);
        return r.IsDBNull(i) ? null : r.GetString(i);
    }

    private static double GetDouble(SqliteDataReader r, string col, double defecto)
    {
        if (!HasCol(r, col)) return defecto;
        int i = r.GetOrdinal(col);
        return r.IsDBNull(i) ? defecto : Convert.ToDouble(r.GetValue(i));
    }

    private static int? GetIntN(SqliteDataReader r, string col)
    {
        int i = r.GetOrdinal(col);
        // Convert.ToInt32 accepts the long that SQLite returns for integers, turning 3L into 3,
        // and numeric text such as "7"; a value outside int range throws OverflowException.
        return r.IsDBNull(i) ? null : Convert.ToInt32(r.GetValue(i));
    }

    private static bool HasCol(SqliteDataReader r, string col)
    {
        // GetOrdinal throws when the name is not in the result, and any exception here is taken to
        // mean the column is absent.
        try { r.GetOrdinal(col); return true; }
        catch { return false; }
    }
}
