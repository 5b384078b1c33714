/*
 * Drives the main window of a desktop tool that keeps one school's certificate data in a SQLite
 * file and turns it into PDF study certificates. Opening a database builds a repository over it,
 * plus import and PDF services that share the same database and repository. Every tab then reads
 * and writes through that repository. The tabs cover school data, the certificate template with
 * its images and margins, grades and courses, students and their print flags, and certificate
 * lines. Handlers call RequireDb first, so with no database open they only report an error. After
 * an import or a database switch, ReloadAll refreshes every tab so the tabs do not show stale
 * data.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using ObvoVik.CRT.Data;
using ObvoVik.CRT.Models;
using ObvoVik.CRT.Services;

namespace ObvoVik.CRT
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Null until OpenDb succeeds; OpenDb replaces all four fields together, so the services
        /// always share the current database.
        /// </summary>
        private AppDatabase? _db;
        private Repositorio? _repo;
        private ImportService? _import;
        private PdfCertificadoService? _pdf;

        /// <summary>
        /// The help text for the import tab is fixed, so it is set once here. The database is
        /// opened from the Loaded handler. If that open fails, the fields stay null and every
        /// handler that calls RequireDb reports it.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            TxtImportAyuda.Text = TextoImportacion;
            Loaded += (_, _) => OpenDb(StartupDbPath());
        }

        /// <summary>
        /// Prefers a database named ObvoVik_CRT.db in the executable's folder. Otherwise it falls
        /// back to AppDatabase.DefaultDbPath(), which is also used when the process path gives no
        /// directory.
        /// </summary>
        private static string StartupDbPath()
        {
            var dir = Path.GetDirectoryName(Environment.ProcessPath);
            if (!string.IsNullOrEmpty(dir))
            {
                var local = Path.Combine(dir, "ObvoVik_CRT.db");
                if (File.Exists(local)) return local;
            }
            return AppDatabase.DefaultDbPath();
        }

        /// <summary>
        /// Handlers call this inside their try blocks, so the exception becomes a message box
        /// rather than a crash.
        /// </summary>
        private void RequireDb()
        {
            if (_db == null || _repo == null)
                throw new InvalidOperationException("Abra una base de datos primero.");
        }

        private void OpenDb(string path)
        {
            // The new file is opened before the previous database is disposed, so a file that
            // cannot be opened leaves the current one in use. The repository and services are
            // rebuilt so that none of them keeps using the old one.
            AppDatabase db;
            try { db = new AppDatabase(path); }
            catch (Exception ex)
            {
                MessageBox.Show($"No se pudo abrir la base de datos {path}:\n{ex.Message}", "Base de datos",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            _db?.Dispose();
            _db = db;
            _repo = new Repositorio(_db);
            _import = new ImportService(_repo);
            _pdf = new PdfCertificadoService(_db, _repo);
            // The status bar shows the path of the database now in use, which may differ from the
            // one requested only when the open failed and this line was never reached.
            TxtStatus.Text = $"BD: {path}";
            // Refreshes every tab so nothing on screen still comes from the previous database.
            ReloadAll();
        }

        /// <summary>
        /// The year combos are filled before the three grid refreshes, because each refresh reads
        /// its year from a combo's text.
        /// </summary>
        private void ReloadAll()
        {
            RequireDb();
            LoadColegioUi();
            LoadPlantillaUi();
            RefreshAnioCombos();
            RefrescarGrados_Click(this, new RoutedEventArgs());
            RefrescarEst_Click(this, new RoutedEventArgs());
            RefrescarCert_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// With no stored years, the current year is offered so the combos and the import year are
        /// never empty. Every combo and the import box start on the first year in the list.
        /// </summary>
        private void RefreshAnioCombos()
        {
            var anios = _repo!.ListAnios();
            if (anios.Count == 0) anios.Add(DateTime.Now.Year);
            foreach (var cb in new[] { CmbAnioGrado, CmbAnioCert })
            {
                cb.ItemsSource = anios.Select(a => a.ToString()).ToList();
                cb.Text = anios[0].ToString();
            }
            CmbAnioEst.ItemsSource = new[] { "Todos" }.Concat(anios.Select(a => a.ToString())).ToList();
            CmbAnioEst.Text = anios[0].ToString();
            TxtAnioImport.Text = anios[0].ToString();
        }

        /// <summary>
        /// Text that is not an integer gives the fallback: "2025" gives 2025, while "" or null
        /// gives fallback, which is 0 unless a caller passes another value.
        /// </summary>
        private int ParseAnio(string? text, int fallback = 0)
        {
            return int.TryParse(text, out var a) ? a : fallback;
        }

        // ---------------- Menú ----------------
        private void AbrirBd_Click(object s, RoutedEventArgs e)
        {
            // A save dialog is used so the user can type a name that does not exist yet.
            // OverwritePrompt is off, so picking an existing file raises no warning; the dialog
            // itself writes nothing.
            var dlg = new SaveFileDialog
            {
                Filter = "SQLite (*.db)|*.db",
                FileName = "ObvoVik_CRT.db",
                Title = "Abrir o crear base de datos del colegio",
                OverwritePrompt = false
            };
            if (dlg.ShowDialog() == true)
                OpenDb(dlg.FileName);
        }

        private void Salir_Click(object s, RoutedEventArgs e) => Close();

        private void Tags_Click(object s, RoutedEventArgs e)
        {
            MostrarTexto("Tags de plantilla", string.Join("\n", PlaceholderEngine.KnownTags));
        }

        private void ComoFunciona_Click(object s, RoutedEventArgs e)
        {
            MostrarTexto("Cómo funciona", TextoComoFunciona);
        }

        private void AcercaDe_Click(object s, RoutedEventArgs e)
        {
            MostrarTexto("Acerca de", TextoAcercaDe);
        }

        /// <summary>
        /// Shows long help text in a modal, read-only, wrapping text box centred on this window.
        /// </summary>
        private void MostrarTexto(string titulo, string texto)
        {
            var w = new Window
            {
                Title = titulo,
                Width = 680,
                Height = 560,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            w.Content = new System.Windows.Controls.TextBox
            {
                Text = texto,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                Margin = new Thickness(16),
                BorderThickness = new Thickness(0),
                FontSize = 14
            };
            w.ShowDialog();
        }

        // ---------------- Colegio ----------------
        private void ContactoLink_Click(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute has to be true for a URI to open in the system's default handler,
            // since ProcessStartInfo defaults it to false on .NET Core. Handled stops the
            // hyperlink from navigating on its own.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        /// <summary>
        /// Text for the Acerca de window; only AcercaDe_Click uses it.
        /// </summary>
        private const string TextoAcercaDe =
            "ObvoVik CRT\r\n" +
            "Certificados de estudios\r\n\r\n" +
            "Desarrollado por Northwind Software SAS. 2026.\r\n\r\n" +
            "www.desarrollador.example\r\n" +
            "www.plataforma.example";

        /// <summary>
        /// User guide shown by ComoFunciona_Click. It walks through the steps: school, template,
        /// import, then PDF generation with its margin and print-flag rules.
        /// </summary>
        private const string TextoComoFunciona =
            "ObvoVik CRT genera el certificado de estudios en PDF a partir de una base propia del colegio, sin conexión a la plataforma.\r\n\r\n" +
            "1. Configurar el colegio\r\n" +
            "Abra la pestaña Colegio y diligencie nombre, naturaleza, NIT, DANE, resolución de aprobación, rector(a) y su cargo, secretaria y su cargo, dirección, teléfono y correo. Pulse Guardar colegio. Esos datos salen en el texto del certificado.\r\n\r\n" +
            "2. Configurar la plantilla\r\n" +
            "En Plantilla escriba el título, el texto del certificado, los títulos de las columnas (área, intensidad horaria, nota y desempeño) y el pie legal. Puede incluir la fecha de expedición: un texto (por ejemplo «Se expide el») y la fecha, que en el PDF sale como «Martes, 1 de Diciembre de 2026». En el texto puede usar etiquetas {*...*}: la lista está en Ayuda, Tags de plantilla. Suba la imagen de encabezado y las firmas de rectoría y secretaría, marque si el PDF debe usar el encabezado y pulse Guardar plantilla. Las imágenes quedan en la carpeta media, junto a la base de datos.\r\n\r\n" +
            "3. Importar los datos\r\n" +
            "En Importar elija el tipo de archivo, el año y el modo. Upsert actualiza lo que ya existe. Reemplazar año borra ese año en grados, estudiantes o líneas y carga el archivo de nuevo. El archivo es Excel (.xlsx) o CSV. La primera fila lleva los nombres de las columnas, en el orden indicado en esa misma pestaña. Importe en este orden: Colegio, Grados/Cursos, Estudiantes y Certificados.\r\n\r\n" +
            "4. Generar los certificados\r\n" +
            "En Certificados/Estudiantes elija el año y pulse Buscar. Para ver a un alumno en todos los años, escriba el documento, el nombre o el código: esa búsqueda no usa el filtro de año. Marque la casilla Imp. de quienes va a imprimir. Antes de generar, escriba los márgenes de la hoja en milímetros (superior, inferior, izquierdo y derecho); el mismo valor está en Plantilla y se guarda con ella. El valor inicial es 14 mm. PDF con encabezado usa el membrete; PDF sin encabezado deja el espacio para papel preimpreso. El PDF incluye solo las filas con Imp. marcada. Si hay texto de búsqueda, solo las filas de ese resultado. Si el año está elegido y la búsqueda está vacía, todas las marcadas de ese año.\r\n\r\n" +
            "Líneas certificado muestra las áreas, la intensidad horaria, la nota y el desempeño de un código de alumno. Grados/Cursos muestra el catálogo del año.";

        /// <summary>
        /// Help shown beside the import controls. It lists the header names each import kind
        /// expects and the order in which the files should be loaded.
        /// </summary>
        private const string TextoImportacion =
            "Archivos Excel (.xlsx) o CSV. La primera fila es el encabezado: el programa reconoce cada columna por su nombre. Use este orden.\r\n\r\n" +
            "1. Colegio\r\n" +
            "Una fila con los datos del colegio.\r\n" +
            "ALCALDIA, SECRETARIA, idcolegio, COLEGIO, NATURALEZA, NIT, DANE, SED, RESOLUCION, RESOLUCION1, RECTOR, DocRector, CargoRector, PEI, DIRECCION, TELEFONO, PaginaWeb, EMAIL, SECRETARIA_academica, DocSecretaria, CargoSecretaria, ENCABEZADO, Resultados\r\n\r\n" +
            "2. Grados/Cursos\r\n" +
            "Un curso por fila. Si el archivo no trae año, se usa el año escrito arriba.\r\n" +
            "IDCOLEGIO, IDCURSO, CURSO, IDGRADO, GRADO, SECCION, NIVEL, HEADER\r\n" +
            "NIVEL es el nivel del grado (PREESCOLAR, PRIMARIA, BACHILLERATO, etc.) y reemplaza {*nivel*} en la plantilla.\r\n\r\n" +
            "3. Estudiantes\r\n" +
            "Un alumno por fila y por año. No (o CODIGO) es obligatorio. ESTUDIANTE se separa en apellidos y nombres. IDENTIFICACION guarda el documento.\r\n" +
            "IDCOLEGIO, AÑO, IDSEDE, SEDE, IDJORNADA, JORNADA, IDGRADO, IDCURSO, No, IDESTUDIANTE, ORDERPRINT, FOLIO, ESTUDIANTE, IDENTIFICACION, IDENTIFICACION1, CODIGO, RESULTADO, IMPRIMIR, OBSERVACIONES\r\n\r\n" +
            "4. Certificados\r\n" +
            "Una fila por área del alumno. Se une al estudiante por año, sede, jornada, curso, grado y No. NOTA es la valoración del área, JV el desempeño e IH la intensidad horaria.\r\n" +
            "ID, IDCOLEGIO, AÑO, IDSEDE, IDJORNADA, IDCURSO, IDGRADO, No, OrderPrint, IDESTUDIANTE, ESTUDIANTE, IDAREA, AREA1, AREA, TipoArea, IH, NOTA, NotaNum, JV\r\n\r\n" +
            "Orden recomendado: Colegio, Grados/Cursos, Estudiantes, Certificados. Upsert actualiza. Reemplazar año borra antes los grados, estudiantes o líneas de ese año.";

        private void ImportarArchivo_Click(object s, RoutedEventArgs e)
        {
            try
            {
                RequireDb();
                var dlg = new OpenFileDialog { Filter = "Excel/CSV|*.xlsx;*.xlsm;*.csv;*.txt|Todos|*.*" };
                if (dlg.ShowDialog() != true) return;
                // The combo index is cast straight to ImportKind, so the combo's items must stay
                // in the same order as the enum. For the mode, index 1 means ReplaceYear and any
                // other index means Upsert.
                var kind = (ImportKind)CmbImportKind.SelectedIndex;
                var mode = CmbImportMode.SelectedIndex == 1 ? ImportMode.ReplaceYear : ImportMode.Upsert;
                // The year box is used when the file has no year of its own. Text that is not a
                // number falls back to the current year.
                var anio = ParseAnio(TxtAnioImport.Text, DateTime.Now.Year);
                // The result carries counts of rows that succeeded and failed, plus one message
                // per line. These are shown as a log rather than in a dialog.
                var r = _import!.Import(dlg.FileName, kind, mode, anio);
                TxtImportLog.Text = $"Archivo: {dlg.FileName}\nOK={r.Ok} Errores={r.Errors}\n" +
                    string.Join("\n", r.Messages);
                // An import can change the school, the years and every grid, so all tabs are
                // reloaded.
                ReloadAll();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Importación", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fills the school tab from the stored record, with null text fields shown as empty boxes.
        /// </summary>
        private void LoadColegioUi()
        {
            var c = _repo!.GetColegio();
            TxtColNombre.Text = c.Nombre;
            TxtColNaturaleza.Text = c.Naturaleza ?? "";
            TxtColNit.Text = c.Nit ?? "";
            TxtColDane.Text = c.Dane ?? "";
            // Both resolution fields share one box, joined by a space, and a blank part is left
            // out. For example, "Res. 10" with a null Resolucion1 shows "Res. 10", and two values
            // show "A B".
            TxtColResolucion.Text = string.Join(" ", new[] { c.Resolucion, c.Resolucion1 }.Where(x => !string.IsNullOrWhiteSpace(x)));
            TxtColRector.Text = c.Rector ?? "";
            TxtColCargoRector.Text = c.CargoRector;
            TxtColSecretaria.Text = c.Secretaria ?? "";
            TxtColCargoSec.Text = c.CargoSecretaria;
            TxtColDireccion.Text = c.Direccion ?? "";
            TxtColTelefono.Text = c.Telefono ?? "";
            TxtColEmail.Text = c.Email ?? "";
        }

        private void GuardarColegio_Click(object s, RoutedEventArgs e)
        {
            try
            {
                RequireDb();
                // Starts from the stored record, so properties that have no box on this tab keep
                // their stored values.
                var c = _repo!.GetColegio();
                // Each value is trimmed before saving; an empty box saves an empty string, not
                // null.
                c.Nombre = TxtColNombre.Text.Trim();
                c.Naturaleza = TxtColNaturaleza.Text.Trim();
                c.Nit = TxtColNit.Text.Trim();
                c.Dane = TxtColDane.Text.Trim();
                // The box shows Resolucion and Resolucion1 joined, so its text replaces both.
                c.Resolucion = TxtColResolucion.Text.Trim();
                c.Resolucion1 = null;
                c.Rector = TxtColRector.Text.Trim();
                c.CargoRector = TxtColCargoRector.Text.Trim();
                c.Secretaria = TxtColSecretaria.Text.Trim();
                c.CargoSecretaria = TxtColCargoSec.Text.Trim();
                c.Direccion = TxtColDireccion.Text.Trim();
                c.Telefono = TxtColTelefono.Text.Trim();
                c.Email = TxtColEmail.Text.Trim();
                _repo.SaveColegio(c);
                MessageBox.Show("Colegio guardado.");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        // ---------------- Plantilla ----------------
        private void LoadPlantillaUi()
        {
            // Blank title, footer and date prefix show as "" or as the default "Se expide el".
            // Flags stored as 1/0 become checkbox states.
            var p = _repo!.GetParametro();
            TxtTituloCert.Text = p.TituloCertificado ?? "";
            TxtTextoCert.Text = p.TextoCertificado;
            TxtPieLegal.Text = p.PieLegal ?? "";
            TxtColArea.Text = p.TituloColArea;
            TxtColIh.Text = p.TituloColIh;
            TxtColNota.Text = p.TituloColNota;
            TxtColDesempeno.Text = p.TituloColDesempeno;
            ChkFechaExp.IsChecked = p.IncluirFechaExpedicion == 1;
            TxtTextoFecha.Text = string.IsNullOrWhiteSpace(p.TextoFechaExpedicion) ? "Se expide el" : p.TextoFechaExpedicion;
            DpFechaExp.SelectedDate = FechaExpedicionFormato.Parse(p.FechaExpedicion);
            ChkMostrarEncabezado.IsChecked = p.MostrarImagenEncabezado == 1;
            // Fills both sets of margin boxes, the Plantilla ones and the Estudiantes ones, from
            // the same stored values.
            CargarMargenesUi(p);
            ActualizarVistaFecha();
            // Shows the stored image paths, or a placeholder word for each image that is missing.
            TxtMediaInfo.Text = $"Encabezado: {p.RutaImagenEncabezado ?? "(ninguno)"} | " +
                $"Firma R: {p.RutaFirmaRector ?? "(ninguna)"} | " +
                $"Firma S: {p.RutaFirmaSecretaria ?? "(ninguna)"}";
        }

        private void GuardarPlantilla_Click(object s, RoutedEventArgs e)
        {
            // The Plantilla margins are copied to the Estudiantes boxes first, so both sets hold
            // what is about to be saved.
            CopiarMargenes(false);
            TryGuardarPlantilla(mostrarAviso: true);
        }

        /// <summary>
        /// Saves the template from the Plantilla tab and returns false on any error. GeneratePdf
        /// calls it silently and stops when it fails, so no PDF is built from unsaved settings.
        /// </summary>
        private bool TryGuardarPlantilla(bool mostrarAviso)
        {
            try
            {
                RequireDb();
                var p = _repo!.GetParametro();
                p.TituloCertificado = TxtTituloCert.Text;
                p.TextoCertificado = TxtTextoCert.Text;
                p.PieLegal = TxtPieLegal.Text;
                // Blank column titles fall back to fixed defaults, and other titles are trimmed; "
                // NOTA " is stored as "NOTA".
                p.TituloColArea = TextoODefault(TxtColArea.Text, "ÁREA / ASIGNATURA");
                p.TituloColIh = TextoODefault(TxtColIh.Text, "I.H.");
                p.TituloColNota = TextoODefault(TxtColNota.Text, "NOTA");
                p.TituloColDesempeno = TextoODefault(TxtColDesempeno.Text, "DESEMPEÑO");
                p.IncluirFechaExpedicion = ChkFechaExp.IsChecked == true ? 1 : 0;
                p.TextoFechaExpedicion = TextoODefault(TxtTextoFecha.Text, "Se expide el");
                // The date is stored as yyyy-MM-dd text. With no date picked, today's date is
                // saved.
                p.FechaExpedicion = (DpFechaExp.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");
                p.MostrarImagenEncabezado = ChkMostrarEncabezado.IsChecked == true ? 1 : 0;
                // If ParseMargenMm throws on any box, the catch below shows its message and
                // nothing is saved.
                p.MargenSuperiorMm = Parametro.ParseMargenMm(TxtMargenSupP.Text, "superior");
                p.MargenInferiorMm = Parametro.ParseMargenMm(TxtMargenInfP.Text, "inferior");
                p.MargenIzquierdoMm = Parametro.ParseMargenMm(TxtMargenIzqP.Text, "izquierdo");
                p.MargenDerechoMm = Parametro.ParseMargenMm(TxtMargenDerP.Text, "derecho");
                _repo.SaveParametro(p);
                // Reloading after the save shows the stored values, including defaults that
                // replaced blank boxes and margins in their stored format.
                LoadPlantillaUi();
                if (mostrarAviso)
                    MessageBox.Show("Plantilla guardada.");
                return true;
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); return false; }
        }

        /// <summary>
        /// Each margin is formatted once and written to both tabs, so the two sets start out the
        /// same.
        /// </summary>
        private void CargarMargenesUi(Parametro p)
        {
            var sup = Parametro.FormatoMargenMm(p.MargenSuperiorMm);
            var inf = Parametro.FormatoMargenMm(p.MargenInferiorMm);
            var izq = Parametro.FormatoMargenMm(p.MargenIzquierdoMm);
            var der = Parametro.FormatoMargenMm(p.MargenDerechoMm);
            TxtMargenSup.Text = sup;
            TxtMargenInf.Text = inf;
            TxtMargenIzq.Text = izq;
            TxtMargenDer.Text = der;
            TxtMargenSupP.Text = sup;
            TxtMargenInfP.Text = inf;
            TxtMargenIzqP.Text = izq;
            TxtMargenDerP.Text = der;
        }

        private void MargenEst_LostFocus(object s, RoutedEventArgs e) => CopiarMargenes(desdeEstudiantes: true);

        private void MargenPlant_LostFocus(object s, RoutedEventArgs e) => CopiarMargenes(desdeEstudiantes: false);

        /// <summary>
        /// Keeps the two copies of the margin boxes in step. desdeEstudiantes picks the source:
        /// true copies from the Estudiantes tab, false from the Plantilla tab.
        /// </summary>
        private void CopiarMargenes(bool desdeEstudiantes)
        {
            if (desdeEstudiantes)
            {
                TxtMargenSupP.Text = TxtMargenSup.Text;
                TxtMargenInfP.Text = TxtMargenInf.Text;
                TxtMargenIzqP.Text = TxtMargenIzq.Text;
                TxtMargenDerP.Text = TxtMargenDer.Text;
                return;
            }
            TxtMargenSup.Text = TxtMargenSupP.Text;
            TxtMargenInf.Text = TxtMargenInfP.Text;
            TxtMargenIzq.Text = TxtMargenIzqP.Text;
            TxtMargenDer.Text = TxtMargenDerP.Text;
        }

        private void TextoFecha_Changed(object s, System.Windows.Controls.TextChangedEventArgs e) => ActualizarVistaFecha();
        private void FechaExp_DateChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e) => ActualizarVistaFecha();
        private void FechaExp_OpcionChanged(object s, RoutedEventArgs e) => ActualizarVistaFecha();

        /// <summary>
        /// Named controls can raise change events during InitializeComponent, before every control
        /// is assigned. The null checks make such early calls do nothing.
        /// </summary>
        private void ActualizarVistaFecha()
        {
            if (TxtFechaPreview == null || TxtTextoFecha == null) return;
            // With no date picked, the preview uses today's date, which is also what
            // TryGuardarPlantilla saves.
            var fecha = DpFechaExp?.SelectedDate ?? DateTime.Today;
            var linea = FechaExpedicionFormato.Linea(TxtTextoFecha.Text, fecha);
            // The preview is shown whether or not the date is enabled; only the leading wording
            // changes.
            TxtFechaPreview.Text = ChkFechaExp.IsChecked == true
                ? "En el PDF: " + linea
                : "Si la activa, en el PDF: " + linea;
        }

        /// <summary>
        /// Blank or null input gives the default, and anything else is trimmed. For example, "   "
        /// gives defecto, and " I.H. " gives "I.H.".
        /// </summary>
        private static string TextoODefault(string? valor, string defecto) =>
            string.IsNullOrWhiteSpace(valor) ? defecto : valor.Trim();

        /// <summary>
        /// Opens a list of known tags; double-clicking one inserts it into the certificate text at
        /// the caret.
        /// </summary>
        private void InsertarTag_Click(object s, RoutedEventArgs e)
        {
            var pick = new Window
            {
                Title = "Insertar tag",
                Width = 320,
                Height = 400,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this
            };
            var list = new System.Windows.Controls.ListBox
            {
                ItemsSource = PlaceholderEngine.KnownTags,
                Margin = new Thickness(8)
            };
            list.MouseDoubleClick += (_, _) =>
            {
                if (list.SelectedItem is string tag)
                {
                    // The tag goes in at the caret and the caret moves past it. With the caret at
                    // 5 and a 10-character tag, the caret ends at 15.
                    var pos = TxtTextoCert.CaretIndex;
                    TxtTextoCert.Text = TxtTextoCert.Text.Insert(pos, tag);
                    TxtTextoCert.CaretIndex = pos + tag.Length;
                    pick.Close();
                }
            };
            pick.Content = list;
            pick.ShowDialog();
        }

        /// <summary>
        /// Fills the tags in the template text as it stands in the box, saved or not. It uses the
        /// first student from the repository and that student's course and grade in the same year.
        /// </summary>
        private void PreviewPlantilla_Click(object s, RoutedEventArgs e)
        {
            try
            {
                RequireDb();
                var est = _repo!.ListEstudiantes().FirstOrDefault();
                if (est == null) { MessageBox.Show("No hay estudiantes para previsualizar."); return; }
                // No matching grade gives null, and that null is passed to Apply as is.
                var grado = _repo.ListGrados(est.Anio).FirstOrDefault(g => g.IdCurso == est.IdCurso && g.IdGrado == est.IdGrado);
                var text = PlaceholderEngine.Apply(TxtTextoCert.Text, _repo.GetColegio(), est, grado);
                MessageBox.Show(text, "Vista previa");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        private void SubirEncabezado_Click(object s, RoutedEventArgs e)
        {
            // Copies the chosen image into the database's media folder and stores the path. If
            // PickAndCopy returns null, the ?? keeps the current path, so cancelling the dialog
            // changes nothing.
            SetMedia(p => p.RutaImagenEncabezado = MediaService.PickAndCopy(_db!.MediaFolder, "encabezado",
                "Imágenes|*.jpg;*.jpeg;*.png") ?? p.RutaImagenEncabezado);
        }

        private void QuitarEncabezado_Click(object s, RoutedEventArgs e)
        {
            ClearMedia(p =>
            {
                // The stored file is deleted relative to the database's root folder before its
                // path is cleared.
                MediaService.DeleteIfExists(_db!.RootFolder, p.RutaImagenEncabezado);
                p.RutaImagenEncabezado = null;
            });
        }

        private void SubirFirmaRector_Click(object s, RoutedEventArgs e)
        {
            SetMedia(p => p.RutaFirmaRector = MediaService.PickAndCopy(_db!.MediaFolder, "firma_rector",
                "JPG|*.jpg;*.jpeg;*.png") ?? p.RutaFirmaRector);
        }

        private void QuitarFirmaRector_Click(object s, RoutedEventArgs e)
        {
            ClearMedia(p =>
            {
                MediaService.DeleteIfExists(_db!.RootFolder, p.RutaFirmaRector);
                p.RutaFirmaRector = null;
            });
        }

        private void SubirFirmaSec_Click(object s, RoutedEventArgs e)
        {
            SetMedia(p => p.RutaFirmaSecretaria = MediaService.PickAndCopy(_db!.MediaFolder, "firma_secretaria",
                "JPG|*.jpg;*.jpeg;*.png") ?? p.RutaFirmaSecretaria);
        }

        private void QuitarFirmaSec_Click(object s, RoutedEventArgs e)
        {
            ClearMedia(p =>
            {
                MediaService.DeleteIfExists(_db!.RootFolder, p.RutaFirmaSecretaria);
                p.RutaFirmaSecretaria = null;
            });
        }

        /// <summary>
        /// Loads the template parameters, applies the change, saves them and reloads the tab, so
        /// every image button goes through the same read-modify-save path.
        /// </summary>
        private void SetMedia(Action<Parametro> apply)
        {
            try
            {
                RequireDb();
                var p = _repo!.GetParametro();
                apply(p);
                _repo.SaveParametro(p);
                LoadPlantillaUi();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// Removal uses the same load, change, save and reload path as upload.
        /// </summary>
        private void ClearMedia(Action<Parametro> apply) => SetMedia(apply);

        // ---------------- Grados ----------------
        private void RefrescarGrados_Click(object s, RoutedEventArgs e)
        {
            try
            {
                RequireDb();
                // A missing or non-numeric year becomes null, meaning no year filter.
                var anio = ParseAnio(CmbAnioGrado.Text, 0);
                int? anioF = anio <= 0 ? null : anio;
                // An ObservableCollection is used so that NuevoGrado can add rows the grid shows
                // at once.
                GridGrados.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<GradoCurso>(
                    _repo!.ListGrados(anioF));
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// Adds a new row only to the grid, with placeholder ids and the combo's year, or the
        /// current year if the combo has none. The row is stored only when it is selected and saved
        /// with GuardarGrado.
        /// </summary>
        private void NuevoGrado_Click(object s, RoutedEventArgs e)
        {
            var anio = ParseAnio(CmbAnioGrado.Text, DateTime.Now.Year);
            if (GridGrados.ItemsSource is System.Collections.ObjectModel.ObservableCollection<GradoCurso> oc)
                oc.Add(new GradoCurso { Anio = anio, IdColegio = 1, IdCurso = "0", IdGrado = 0 });
        }

        private void GuardarGrado_Click(object s, RoutedEventArgs e)
        {
            try
            {
                RequireDb();
                // Only the selected row is saved. The refresh then rebuilds the grid from the
                // repository, so other unsaved new rows disappear from it.
                if (GridGrados.SelectedItem is GradoCurso g)
                {
                    _repo!.UpsertGrado(g);
                    RefrescarGrados_Click(s, e);
                    MessageBox.Show("Grado/curso guardado.");
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        private void EliminarGrado_Click(object s, RoutedEventArgs e)
        {
            try
            {
                RequireDb();
                // Only rows with a positive Id are deleted through the repository; others are left
                // as they are.
                if (GridGrados.SelectedItem is GradoCurso g && g.Id > 0)
                {
                    _repo!.DeleteGrado(g.Id);
                    RefrescarGrados_Click(s, e);
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        // ---------------- Estudiantes ----------------
        private int? AnioEstSeleccionado()
        {
            var raw = (CmbAnioEst.Text ?? "").Trim();
            if (raw.Length == 0 || raw.Equals("Todos", StringComparison.OrdinalIgnoreCase))
                return null;
            var anio = ParseAnio(raw, 0);
            return anio <= 0 ? null : anio;
        }

        private void FiltroEst_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter in the filter box runs the same search as the refresh button. Setting Handled
            // keeps the key from going further.
            if (e.Key != System.Windows.Input.Key.Enter) return;
            RefrescarEst_Click(sender, e);
            e.Handled = true;
        }

        private void RefrescarEst_Click(object s, RoutedEventArgs e)
        {
            try
            {
                RequireDb();
                // Search text switches off the year filter, so a student is found across all
                // years.
                var anio = string.IsNullOrWhiteSpace(TxtFiltroEst.Text) ? AnioEstSeleccionado() : null;
                var rows = _repo!.ListEstudiantes(anio, null, TxtFiltroEst.Text);
                GridEstudiantes.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<Estudiante>(rows);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// Multi-selection in the grid; each selected item is cast to Estudiante.
        /// </summary>
        private IEnumerable<Estudiante> SelectedEstudiantes() =>
            GridEstudiantes.SelectedItems.Cast<Estudiante>();

        private void MarcarImprimir_Click(object s, RoutedEventArgs e)
        {
            try
            {
                RequireDb();
                // Ticks made directly in the grid are saved first, because the refresh below
                // reloads every row from the repository.
                PersistImprimirFromGrid();
                var ids = SelectedEstudiantes().Select(x => x.Id).ToList();
                if (ids.Count == 0) { MessageBox.Show("Seleccione filas en la grilla."); return; }
                // The selected rows are then marked to print, whatever their checkboxes showed.
                _repo!.SetImprimir(ids, 1);
                RefrescarEst_Click(s, e);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        private void DesmarcarImprimir_Click(object s, RoutedEventArgs e)
        {
            try
            {
                RequireDb();
                // As in MarcarImprimir_Click, ticks in other rows are saved before the refresh.
                PersistImprimirFromGrid();
                var ids = SelectedEstudiantes().Select(x => x.Id).ToList();
                // The selected rows are unmarked. An empty selection passes an empty list and
                // shows no message.
                _repo!.SetImprimir(ids, 0);
                RefrescarEst_Click(s, e);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        private void ClearImprimir_Click(object s, RoutedEventArgs e)
        {
            try
            {
                RequireDb();
                _repo!.ClearImprimir(AnioEstSeleccionado());
                RefrescarEst_Click(s, e);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// Writes each grid row's checkbox state back to the repository, one SetImprimir call per
        /// row. If the grid is not bound to students, nothing happens.
        /// </summary>
        private void PersistImprimirFromGrid()
        {
            if (GridEstudiantes.ItemsSource is not IEnumerable<Estudiante> rows) return;
            foreach (var r in rows)
                _repo!.SetImprimir(new[] { r.Id }, r.ImprimirBool ? 1 : 0);
        }

        private void EliminarEst_Click(object s, RoutedEventArgs e)
        {
            try
            {
                RequireDb();
                // Ticks in the other rows are saved first, so the refresh does not discard them.
                PersistImprimirFromGrid();
                // The selection is copied to a list before deleting, so the loop does not read the
                // grid's selection while rows are removed.
                foreach (var est in SelectedEstudiantes().ToList())
                    _repo!.DeleteEstudiante(est.Id);
                RefrescarEst_Click(s, e);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        // ---------------- PDF ----------------
        private void PdfCon_Click(object s, RoutedEventArgs e) => GeneratePdf(true);
        private void PdfSin_Click(object s, RoutedEventArgs e) => GeneratePdf(false);

        /// <summary>
        /// conEncabezado is passed to the PDF service and chooses between the PDF with the header
        /// image and the one without. The steps before the student list is built save all pending
        /// edits first.
        /// </summary>
        private void GeneratePdf(bool conEncabezado)
        {
            try
            {
                RequireDb();
                // Commits an open cell edit and then the row, so a checkbox ticked just before
                // clicking reaches its Estudiante object before PersistImprimirFromGrid reads it.
                GridEstudiantes.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
                GridEstudiantes.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
                PersistImprimirFromGrid();
                // The margins typed on the Estudiantes tab become the template's margins, and then
                // the template is saved silently.
                CopiarMargenes(desdeEstudiantes: true);
                if (!TryGuardarPlantilla(mostrarAviso: false))
                    return;
                var anio = AnioEstSeleccionado();
                var porAlumno = !string.IsNullOrWhiteSpace(TxtFiltroEst.Text);
                List<Estudiante> estudiantes;
                if (porAlumno || anio is null)
                {
                    estudiantes = (GridEstudiantes.ItemsSource as IEnumerable<Estudiante> ?? Enumerable.Empty<Estudiante>())
                        .Where(e => e.ImprimirBool).ToList();
                }
                else
                {
                    estudiantes = _repo!.ListEstudiantes(anio, true, null);
                }
                // The message names the year only when the year query was used.
                if (estudiantes.Count == 0)
                {
                    MessageBox.Show(anio is not null && !porAlumno
                        ? $"No hay estudiantes con la casilla Imp. marcada en el año {anio}."
                        : "No hay estudiantes con la casilla Imp. marcada.");
                    return;
                }
                // The suggested file name carries the current date and time down to the minute.
                var dlg = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = $"certificados_{DateTime.Now:yyyyMMdd_HHmm}.pdf" };
                if (dlg.ShowDialog() != true) return;
                // The service returns how many certificates it wrote, and the message reports that
                // count.
                var n = _pdf!.Generate(dlg.FileName, conEncabezado, estudiantes);
                var alcance = porAlumno || anio is null
                    ? "la selección"
                    : $"el año {anio}";
                MessageBox.Show($"PDF de {alcance} ({n} certificado(s)):\n{dlg.FileName}");
            }
            catch (Exception ex)
            {
                // The full exception text, stack included, is shown here, unlike the other
                // handlers, which show only the message.
                MessageBox.Show(ex.ToString(), "PDF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RefrescarCert_Click(object s, RoutedEventArgs e)
        {
            try
            {
                RequireDb();
                // A year of 0 or non-numeric text means all years. A blank code box passes null,
                // so no code filter applies.
                var anio = ParseAnio(CmbAnioCert.Text, 0);
                int? anioF = anio <= 0 ? null : anio;
                var no = string.IsNullOrWhiteSpace(TxtNoCert.Text) ? null : TxtNoCert.Text.Trim();
                GridCert.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<CertificadoLinea>(
                    _repo!.ListCertificados(anioF, no, null));
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        private void EliminarCert_Click(object s, RoutedEventArgs e)
        {
            try
            {
                RequireDb();
                // Deletes only the single selected line by its Id and then reloads the grid.
                if (GridCert.SelectedItem is CertificadoLinea c)
                {
                    _repo!.DeleteCertificado(c.Id);
                    RefrescarCert_Click(s, e);
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
    }
}
