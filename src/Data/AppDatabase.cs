/*
 * Opens a SQLite database file and keeps one connection open for the object's lifetime. The
 * constructor creates the root and media folders beside the file, opens the connection, and
 * creates the tables. It then adds any columns an existing file lacks. Finally, when the colegio
 * table is empty, it seeds one school row and its parametro row. Callers reach the same connection
 * through Connection, and Dispose closes it. DefaultDbPath supplies a path under the user's
 * Documents folder.
 */
using System;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace ObvoVik.CRT.Data
{
    public sealed class AppDatabase : IDisposable
    {
        /// <summary>
        /// The single connection opened in the constructor and held until Dispose; every command in
        /// this class and every caller of Connection share it.
        /// </summary>
        private readonly SqliteConnection _conn;

        public string DbPath { get; }
        public string RootFolder { get; }
        public string MediaFolder { get; }

        public AppDatabase(string dbPath)
        {
            DbPath = dbPath;
            // GetDirectoryName returns null for a root path and "" for a bare file name, and "."
            // then puts the folders under the working directory.
            var dir = Path.GetDirectoryName(dbPath);
            RootFolder = string.IsNullOrEmpty(dir) ? "." : dir;
            MediaFolder = Path.Combine(RootFolder, "media");
            // CreateDirectory does nothing when the folder already exists, so reopening a database
            // is harmless; the folder must exist before Open, which can create the file but not
            // its directory.
            Directory.CreateDirectory(RootFolder);
            Directory.CreateDirectory(MediaFolder);

            _conn = new SqliteConnection($"Data Source={DbPath}");
            _conn.Open();

            // Schema must come before seeding because EnsureSeed inserts into colegio and
            // parametro.
            EnsureSchema();
            EnsureSeed();
        }

        /// <summary>
        /// Returns the shared open connection, not a new one; it is unusable once this object is
        /// disposed.
        /// </summary>
        public SqliteConnection Connection => _conn;

        public void Dispose() => _conn.Dispose();

        private void EnsureSchema()
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = @"
PRAGMA foreign_keys = ON;

CREATE TABLE IF NOT EXISTS colegio (
  id_colegio INTEGER PRIMARY KEY,
  alcaldia TEXT,
  secretaria_educacion TEXT,
  nombre TEXT NOT NULL DEFAULT '',
  naturaleza TEXT,
  nit TEXT,
  dane TEXT,
  sed TEXT,
  resolucion TEXT,
  resolucion1 TEXT,
  rector TEXT,
  doc_rector TEXT,
  cargo_rector TEXT DEFAULT 'RECTOR(A)',
  pei TEXT,
  direccion TEXT,
  telefono TEXT,
  pagina_web TEXT,
  email TEXT,
  secretaria TEXT,
  doc_secretaria TEXT,
  cargo_secretaria TEXT DEFAULT 'SECRETARIO(A)',
  encabezado TEXT,
  resultados TEXT
);

CREATE TABLE IF NOT EXISTS parametro (
  id_colegio INTEGER PRIMARY KEY REFERENCES colegio(id_colegio),
  titulo_certificado TEXT,
  texto_certificado TEXT NOT NULL,
  ruta_imagen_encabezado TEXT,
  mostrar_imagen_encabezado INTEGER NOT NULL DEFAULT 1,
  ruta_firma_rector TEXT,
  ruta_firma_secretaria TEXT,
  pie_legal TEXT,
  col_titulo_area TEXT NOT NULL DEFAULT 'ÁREA / ASIGNATURA',
  col_titulo_ih TEXT NOT NULL DEFAULT 'I.H.',
  col_titulo_nota TEXT NOT NULL DEFAULT 'NOTA',
  col_titulo_desempeno TEXT NOT NULL DEFAULT 'DESEMPEÑO',
  incluir_fecha_expedicion INTEGER NOT NULL DEFAULT 0,
  texto_fecha_expedicion TEXT NOT NULL DEFAULT 'Se expide el',
  fecha_expedicion TEXT,
  margen_sup REAL NOT NULL DEFAULT 14,
  margen_inf REAL NOT NULL DEFAULT 14,
  margen_izq REAL NOT NULL DEFAULT 14,
  margen_der REAL NOT NULL DEFAULT 14
);

CREATE TABLE IF NOT EXISTS grado_curso (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  id_colegio INTEGER NOT NULL,
  anio INTEGER NOT NULL,
  id_curso TEXT NOT NULL,
  id_grado INTEGER NOT NULL,
  curso TEXT,
  grado TEXT,
  seccion TEXT,
  nivel TEXT,
  header TEXT,
  UNIQUE (id_colegio, anio, id_curso, id_grado)
);

CREATE TABLE IF NOT EXISTS estudiante (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  id_colegio INTEGER NOT NULL,
  anio INTEGER NOT NULL,
  id_sede TEXT,
  sede TEXT,
  id_jornada INTEGER,
  jornada TEXT,
  id_grado INTEGER,
  id_curso TEXT,
  no TEXT NOT NULL,
  id_estudiante TEXT,
  order_print TEXT,
  folio TEXT,
  nombres TEXT,
  apellidos TEXT,
  tipo_docum TEXT,
  num_docum TEXT,
  estudiante TEXT,
  identificacion TEXT,
  codigo TEXT,
  resultado TEXT,
  resultado1 TEXT,
  imprimir INTEGER NOT NULL DEFAULT 0,
  observaciones TEXT,
  UNIQUE (id_colegio, anio, id_sede, id_jornada, id_curso, id_grado, no)
);

CREATE TABLE IF NOT EXISTS certificado_linea (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  id_colegio INTEGER NOT NULL,
  anio INTEGER NOT NULL,
  id_sede TEXT,
  id_jornada INTEGER,
  id_curso TEXT,
  id_grado INTEGER,
  no TEXT NOT NULL,
  order_print REAL,
  id_estudiante TEXT,
  estudiante TEXT,
  id_area INTEGER,
  area1 TEXT,
  area TEXT,
  tipo_area TEXT,
  ih TEXT,
  nota TEXT,
  nota_num TEXT,
  jv TEXT,
  nota1 TEXT,
  jv1 TEXT,
  UNIQUE (id_colegio, anio, id_sede, id_jornada, id_curso, id_grado, no, id_area)
);

CREATE INDEX IF NOT EXISTS ix_est_anio ON estudiante(anio, imprimir);
CREATE INDEX IF NOT EXISTS ix_cert_keys ON certificado_linea(anio, no, id_area);";
            cmd.ExecuteNonQuery();

            // A table that already exists keeps its column set, so these calls add columns that
            // the CREATE text lists but the file lacks.
            EnsureNivelColumn();
            EnsureParametroColumnas();
        }

        private void EnsureParametroColumnas()
        {
            // SQLite accepts ADD COLUMN with NOT NULL only when a non-null default is given, which
            // each NOT NULL definition here supplies; rows already present receive that default.
            EnsureColumn("parametro", "col_titulo_area", "TEXT NOT NULL DEFAULT 'ÁREA / ASIGNATURA'");
            EnsureColumn("parametro", "col_titulo_ih", "TEXT NOT NULL DEFAULT 'I.H.'");
            EnsureColumn("parametro", "col_titulo_nota", "TEXT NOT NULL DEFAULT 'NOTA'");
            EnsureColumn("parametro", "col_titulo_desempeno", "TEXT NOT NULL DEFAULT 'DESEMPEÑO'");
            EnsureColumn("parametro", "incluir_fecha_expedicion", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn("parametro", "texto_fecha_expedicion", "TEXT NOT NULL DEFAULT 'Se expide el'");
            EnsureColumn("parametro", "fecha_expedicion", "TEXT");
            EnsureColumn("parametro", "margen_sup", "REAL NOT NULL DEFAULT 14");
            EnsureColumn("parametro", "margen_inf", "REAL NOT NULL DEFAULT 14");
            EnsureColumn("parametro", "margen_izq", "REAL NOT NULL DEFAULT 14");
            EnsureColumn("parametro", "margen_der", "REAL NOT NULL DEFAULT 14");
        }

        private void EnsureColumn(string table, string column, string ddl)
        {
            using (var check = _conn.CreateCommand())
            {
                check.CommandText = $"SELECT COUNT(*) FROM pragma_table_info('{table}') WHERE name=$n";
                check.Parameters.AddWithValue("$n", column);
                if (Convert.ToInt32(check.ExecuteScalar()) > 0) return;
            }

            using var add = _conn.CreateCommand();
            add.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {ddl}";
            add.ExecuteNonQuery();
        }

        /// <summary>
        /// Adds nivel to grado_curso when absent, then fills it from seccion for rows whose nivel
        /// is blank.
        /// </summary>
        private void EnsureNivelColumn()
        {
            using (var check = _conn.CreateCommand())
            {
                check.CommandText = "SELECT COUNT(*) FROM pragma_table_info('grado_curso') WHERE name='nivel'";
                if (Convert.ToInt32(check.ExecuteScalar()) == 0)
                {
                    using var add = _conn.CreateCommand();
                    add.CommandText = "ALTER TABLE grado_curso ADD COLUMN nivel TEXT";
                    add.ExecuteNonQuery();
                }
            }

            using var cmd = _conn.CreateCommand();
            // Runs on every open. For example, a row with nivel NULL and seccion 'B' gets nivel
            // 'B', and a row with nivel 'Media' is left alone. A row whose seccion is '  ' is
            // skipped because TRIM makes it empty.
            cmd.CommandText =
@"UPDATE grado_curso
SET nivel = seccion
WHERE (nivel IS NULL OR TRIM(nivel) = '')
  AND seccion IS NOT NULL AND TRIM(seccion) <> '';";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Seeds only an empty colegio table, so a database holding any school row, whatever its
        /// id, is left unchanged.
        /// </summary>
        private void EnsureSeed()
        {
            using var check = _conn.CreateCommand();
            check.CommandText = "SELECT COUNT(*) FROM colegio";
            if (Convert.ToInt32(check.ExecuteScalar()) > 0) return;

            // Both inserts share one transaction. If either throws, the transaction is disposed
            // without Commit and rolled back, leaving colegio empty so the next open retries the
            // seed.
            using var tx = _conn.BeginTransaction();

            using (var c = _conn.CreateCommand())
            {
                // Microsoft.Data.Sqlite requires a command to carry the connection's pending
                // transaction, otherwise execution throws.
                c.Transaction = tx;
                c.CommandText =
@"INSERT INTO colegio (id_colegio, nombre, naturaleza, cargo_rector, cargo_secretaria)
VALUES (1, 'COLEGIO DEMO', 'Privado', 'RECTOR(A)', 'SECRETARIO(A)');";
                c.ExecuteNonQuery();
            }

            // parametro.id_colegio references colegio, and with foreign keys on, the school row
            // must be inserted first; texto_certificado is NOT NULL, so the seed supplies it.
            using (var p = _conn.CreateCommand())
            {
                p.Transaction = tx;
                p.CommandText =
@"INSERT INTO parametro (id_colegio, titulo_certificado, texto_certificado, mostrar_imagen_encabezado, pie_legal)
VALUES (1, $t, $x, 1, $p);";
                p.Parameters.AddWithValue("$t", "CERTIFICADO DE ESTUDIOS");
                // The certificate and footer texts contain {*...*} tokens that are stored as
                // written; this class performs no substitution.
                p.Parameters.AddWithValue("$x",
                    "Los suscritos Rector y Secretaria del {*nombrecolegio*} Calendario A y de Carácter {*naturaleza*}, aprobado según {*resolucion*}, certifican que: {*nombres*} {*apellidos*}, identificado(a) con {*tipo_docum*} No {*num_docum*}, cursó en esta institución educativa, el grado {*grado*}, durante el año de {*anlectivo*} de acuerdo con los conceptos e intensidad horaria que a continuación se detallan:");
                p.Parameters.AddWithValue("$p",
                    "ESTE CERTIFICADO ES TOMADO DEL LIBRO FINAL DE NOTAS DEL AÑO {*anlectivo*}. NOTA: ESTE CERTIFICADO NO REQUIERE DE AUTENTICACIÓN DE FIRMAS SEGÚN DECRETO 2150 DE 1995.");
                p.ExecuteNonQuery();
            }

            tx.Commit();
        }

        /// <summary>
        /// Builds a path in a folder under the user's Documents directory, creating that folder on
        /// each call.
        /// </summary>
        public static string DefaultDbPath()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ObvoVikCRT");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "ObvoVik_CRT.db");
        }
    }
}
