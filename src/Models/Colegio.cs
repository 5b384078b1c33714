/*
 * Plain data classes for the school, the certificate print settings, a grade/course and a student,
 * which the certificate PDF service and the placeholder engine read. Parametro carries the
 * template texts, whose {*tag*} markers PlaceholderEngine.Apply fills from a Colegio, an
 * Estudiante and an optional GradoCurso. It also carries the signature image paths and the page
 * margins. Parametro owns the margin rules: ParseMargenMm turns user text into a checked
 * millimetre value, and FormatoMargenMm turns a stored value back into text that ParseMargenMm
 * accepts again.
 */
using System;

namespace ObvoVik.CRT.Models;

/// <summary>Datos del colegio.</summary>
public class Colegio
{
    public int IdColegio { get; set; } = 1;
    public string Nombre { get; set; } = "";
    public string? Alcaldia { get; set; }
    public string? SecretariaEducacion { get; set; }
    public string? Naturaleza { get; set; }
    public string? Nit { get; set; }
    public string? Dane { get; set; }
    public string? Sed { get; set; }
    public string? Resolucion { get; set; }
    public string? Resolucion1 { get; set; }
    public string? Rector { get; set; }
    public string? DocRector { get; set; }
    /// <summary>
    /// CargoRector and CargoSecretaria print in bold under each signature line of the PDF, and a
    /// null prints as an empty line there.
    /// </summary>
    public string? CargoRector { get; set; } = "RECTOR(A)";
    public string? Pei { get; set; }
    public string? Direccion { get; set; }
    public string? Telefono { get; set; }
    public string? PaginaWeb { get; set; }
    public string? Email { get; set; }
    public string? Secretaria { get; set; }
    public string? DocSecretaria { get; set; }
    public string? CargoSecretaria { get; set; } = "SECRETARIO(A)";
    public string? Encabezado { get; set; }
    public string? Resultados { get; set; }
}

/// <summary>Parámetros de impresión y plantillas del certificado.</summary>
public class Parametro
{
    public int IdColegio { get; set; } = 1;
    public string? TituloCertificado { get; set; } = "CERTIFICADO DE ESTUDIOS";
    /// <summary>
    /// The {*...*} tags here are replaced for each student by PlaceholderEngine.Apply. Tags it does
    /// not know stay in the text as written, and {*resolucion*} joins Resolucion and Resolucion1
    /// with a space.
    /// </summary>
    public string? TextoCertificado { get; set; } =
        "Los suscritos Rector y Secretaria del {*nombrecolegio*} Calendario A y de Carácter {*naturaleza*}, aprobado según {*resolucion*}, certifican que: {*nombres*} {*apellidos*}, identificado(a) con {*tipo_docum*} No {*num_docum*}, cursó en esta institución educativa, el grado {*grado*}, durante el año de {*anlectivo*} de acuerdo con los conceptos e intensidad horaria que a continuación se detallan:";
    public string? RutaImagenEncabezado { get; set; }
    public string? RutaFirmaRector { get; set; }
    public string? RutaFirmaSecretaria { get; set; }
    /// <summary>
    /// Only the value 1 enables the header image, and even then only when the caller asks for a
    /// header and the file exists; any other number hides it.
    /// </summary>
    public int MostrarImagenEncabezado { get; set; } = 1;
    public string? PieLegal { get; set; } =
        "ESTE CERTIFICADO ES TOMADO DEL LIBRO FINAL DE NOTAS DEL AÑO {*anlectivo*}. NOTA: ESTE CERTIFICADO NO REQUIERE DE AUTENTICACIÓN DE FIRMAS SEGÚN DECRETO 2150 DE 1995.";

    /// <summary>Encabezados de columna del certificado PDF.</summary>
    public string? TituloColArea { get; set; } = "ÁREA / ASIGNATURA";
    public string? TituloColIh { get; set; } = "I.H.";
    public string? TituloColNota { get; set; } = "NOTA";
    public string? TituloColDesempeno { get; set; } = "DESEMPEÑO";
    /// <summary>
    /// Uses the same 1-only convention: with 1, the PDF adds an issue-date line built from
    /// TextoFechaExpedicion and FechaExpedicion.
    /// </summary>
    public int IncluirFechaExpedicion { get; set; }
    public string? FechaExpedicion { get; set; }
    public string? TextoFechaExpedicion { get; set; } = "Se expide el";

    /// <summary>Márgenes del PDF en mm (0–60).</summary>
    public const double MargenMmDefecto = 14;
    /// <summary>
    /// ParseMargenMm rejects margins above this, and PdfCertificadoService.MargenMm clamps to it.
    /// </summary>
    public const double MargenMmMaximo = 60;

    public double MargenSuperiorMm { get; set; } = MargenMmDefecto;
    public double MargenInferiorMm { get; set; } = MargenMmDefecto;
    public double MargenIzquierdoMm { get; set; } = MargenMmDefecto;
    public double MargenDerechoMm { get; set; } = MargenMmDefecto;

    public static double ParseMargenMm(string? texto, string lado)
    {
        // The comma becomes a dot so that "12,5" and "12.5" both parse under the invariant
        // culture; null becomes empty and is rejected below.
        var t = (texto ?? "").Trim().Replace(',', '.');
        if (t.Length == 0)
            throw new InvalidOperationException($"Escriba el margen {lado} en milímetros.");
        if (!double.TryParse(t, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var mm))
            throw new InvalidOperationException($"El margen {lado} no es un número válido.");
        // Both bounds are inclusive, so 0 and 60 pass, while -0.1 or 60.1 throw with the side name
        // in the message.
        if (mm < 0 || mm > MargenMmMaximo)
            throw new InvalidOperationException($"El margen {lado} debe estar entre 0 y {MargenMmMaximo:0} mm.");
        // Rounds to one decimal with the default to-even rule, so " 12,34 " becomes 12.34 and then
        // 12.3, and 12.25 becomes 12.2.
        return Math.Round(mm, 1);
    }

    /// <summary>
    /// Shows at most one decimal in the current culture, so 14 gives "14" and 12.5 gives "12,5"
    /// under a comma-decimal culture. ParseMargenMm reads that back because it swaps commas for
    /// dots.
    /// </summary>
    public static string FormatoMargenMm(double mm) => mm.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
}

/// <summary>Grado y curso.</summary>
public class GradoCurso
{
    public long Id { get; set; }
    public int IdColegio { get; set; } = 1;
    public int Anio { get; set; }
    public int IdGrado { get; set; }
    /// <summary>
    /// The PDF service matches IdCurso, together with Anio and IdGrado, against a student's fields
    /// to find that student's grade.
    /// </summary>
    public string IdCurso { get; set; } = "";
    public string? Curso { get; set; }
    public string? Grado { get; set; }
    public string? Seccion { get; set; }
    public string? Nivel { get; set; }
    public string? Header { get; set; }
}

/// <summary>Estudiante.</summary>
public class Estudiante
{
    public long Id { get; set; }
    public int IdColegio { get; set; } = 1;
    public int Anio { get; set; }
    public string No { get; set; } = "";
    public string? IdSede { get; set; }
    public string? Sede { get; set; }
    public int? IdJornada { get; set; }
    public string? Jornada { get; set; }
    public int? IdGrado { get; set; }
    public string? IdCurso { get; set; }
    public string? IdEstudiante { get; set; }
    public string? Folio { get; set; }
    public string? Nombres { get; set; }
    public string? Apellidos { get; set; }
    public string? TipoDocum { get; set; }
    public string? NumDocum { get; set; }
    public string? NombreCompleto { get; set; }
    /// <summary>
    /// Identificacion is the fallback for {*num_docum*} when NumDocum is null.
    /// </summary>
    public string? Identificacion { get; set; }
    public string? Codigo { get; set; }
    public string? Resultado { get; set; }
    public int Imprimir { get; set; }
    /// <summary>
    /// Exposes the integer Imprimir as a bool: setting true stores 1 and false stores 0, and
    /// reading treats any nonzero value as true.
    /// </summary>
    public bool ImprimirBool { get => Imprimir != 0; set => Imprimir = value ? 1 : 0; }
    public string? Observaciones { get; set; }

    /// <summary>
    /// GradoNombre is the fallback for {*grado*} when no matching GradoCurso is found or its Grado
    /// is null.
    /// </summary>
    public string? GradoNombre { get; set; }
}
