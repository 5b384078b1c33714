/*
 * Builds one PDF file that holds a certificate for each student, each starting on its own
 * Letter-size page. Generate loads the school, the print settings and the grade list once and
 * resolves the header and signature image paths against the database root folder. Then, for each
 * student, it looks up the matching grade, fetches that student's result lines and fills the body
 * and footer templates through PlaceholderEngine.Apply. Each page stacks header space, the title,
 * the body, a four-column results table, optional result, observation and issue-date text, two
 * signature blocks and the legal footer. Margins come from Parametro but are clamped again here.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObvoVik.CRT.Data;
using ObvoVik.CRT.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ObvoVik.CRT.Services;

/// <summary>Un PDF con un certificado por cada estudiante recibido.</summary>
public sealed class PdfCertificadoService
{
    private readonly AppDatabase _db;
    private readonly Repositorio _repo;

    public PdfCertificadoService(AppDatabase db, Repositorio repo)
    {
        _db = db; _repo = repo;
        // The QuestPDF license is a process-wide setting that must be in place before a document
        // is generated, so the constructor sets it.
        QuestPDF.Settings.License = LicenseType.Community;
    }

    public int Generate(string outputPath, bool conEncabezado, IReadOnlyList<Estudiante> estudiantes)
    {
        // An empty list returns 0 without calling QuestPDF, so no file is written to outputPath in
        // that case.
        if (estudiantes.Count == 0) return 0;

        // These three reads happen once per call, and every certificate in the loop shares them.
        var colegio = _repo.GetColegio();
        var param = _repo.GetParametro();
        var grados = _repo.ListGrados();

        // A blank setting resolves to "", and File.Exists returns false for it, so a missing image
        // falls back to blank space instead of failing.
        var imgHeader = PlaceholderEngine.ResolveMediaPath(_db.RootFolder, param.RutaImagenEncabezado);
        var firmaR = PlaceholderEngine.ResolveMediaPath(_db.RootFolder, param.RutaFirmaRector);
        var firmaS = PlaceholderEngine.ResolveMediaPath(_db.RootFolder, param.RutaFirmaSecretaria);
        // The header image needs all three conditions: the caller's conEncabezado,
        // MostrarImagenEncabezado equal to 1 and an existing file.
        var useHeaderImg = conEncabezado && param.MostrarImagenEncabezado == 1
                           && File.Exists(imgHeader);

        Document.Create(container =>
        {
            foreach (var est in estudiantes)
            {
                // The grade is matched on year, course and grade id. When none matches, grado is
                // null and the templates fall back to the student's GradoNombre and IdCurso.
                var grado = grados.FirstOrDefault(g => g.Anio == est.Anio
                                                       && g.IdCurso == est.IdCurso
                                                       && g.IdGrado == est.IdGrado);
                // Result lines are fetched per student by year, No and IdCurso. Each line's Area,
                // Ih, Nota and Jv fill one table row.
                var lineas = _repo.ListCertificados(est.Anio, est.No, est.IdCurso);
                var cuerpo = PlaceholderEngine.Apply(param.TextoCertificado, colegio, est, grado);
                var pie = PlaceholderEngine.Apply(param.PieLegal, colegio, est, grado);
                var titulo = param.TituloCertificado ?? "CERTIFICADO DE ESTUDIOS";

                // There is one Page call per student, so each certificate starts a fresh page, and
                // content that overflows continues on following pages with the same settings.
                container.Page(page =>
                {
                    page.Size(PageSizes.Letter);
                    page.MarginTop(MargenMm(param.MargenSuperiorMm), Unit.Millimetre);
                    page.MarginBottom(MargenMm(param.MargenInferiorMm), Unit.Millimetre);
                    page.MarginLeft(MargenMm(param.MargenIzquierdoMm), Unit.Millimetre);
                    page.MarginRight(MargenMm(param.MargenDerechoMm), Unit.Millimetre);
                    page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Arial"));

                    page.Content().Column(col =>
                    {
                        if (useHeaderImg)
                        {
                            col.Item().Height(70).AlignCenter().Image(imgHeader).FitArea();
                            col.Item().Height(8);
                        }
                        else if (conEncabezado)
                            col.Item().Height(60);

                        col.Item().AlignCenter().Text(titulo).Bold().FontSize(14);
                        col.Item().Height(10);

                        col.Item().Text(cuerpo).Justify().LineHeight(1.3f);
                        col.Item().Height(12);

                        // Tabla de resultados
                        col.Item().Table(t =>
                        {
                            t.ColumnsDefinition(c =>
                            {
                                // The relative widths total 6.8, so the area column takes 3.4/6.8
                                // = 50% of the table width and I.H. takes about 13%.
                                c.RelativeColumn(3.4f);
                                c.RelativeColumn(0.9f);
                                c.RelativeColumn(1.1f);
                                c.RelativeColumn(1.4f);
                            });

                            // Blank or whitespace-only headings fall back to the built-in
                            // defaults; other values are trimmed.
                            string titArea = TextoODefault(param.TituloColArea, "ÁREA / ASIGNATURA");
                            string titIh = TextoODefault(param.TituloColIh, "I.H.");
                            string titNota = TextoODefault(param.TituloColNota, "NOTA");
                            string titDes = TextoODefault(param.TituloColDesempeno, "DESEMPEÑO");

                            t.Header(h =>
                            {
                                h.Cell().Border(1).Padding(3).Text(titArea).Bold().FontSize(9);
                                h.Cell().Border(1).Padding(3).AlignCenter().Text(titIh).Bold().FontSize(9);
                                h.Cell().Border(1).Padding(3).AlignCenter().Text(titNota).Bold().FontSize(9);
                                h.Cell().Border(1).Padding(3).AlignCenter().Text(titDes).Bold().FontSize(9);
                            });
                            // Null fields print as empty cells, so every row still has four cells
                            // and the grid stays aligned. A student with no lines gets only the
                            // header row.
                            foreach (var l in lineas)
                            {
                                t.Cell().Border(1).Padding(3).Text(l.Area ?? "").FontSize(9);
                                t.Cell().Border(1).Padding(3).AlignCenter().Text(l.Ih ?? "").FontSize(9);
                                t.Cell().Border(1).Padding(3).AlignCenter().Text(l.Nota ?? "").FontSize(9);
                                t.Cell().Border(1).Padding(3).AlignCenter().Text(l.Jv ?? "").FontSize(9);
                            }
                        });

                        // The result and observation paragraphs appear only when they are not
                        // blank, each with its own spacer, so absent text leaves no gap.
                        if (!string.IsNullOrWhiteSpace(est.Resultado))
                        {
                            col.Item().Height(12);
                            col.Item().Text(est.Resultado).Justify().FontSize(10);
                        }

                        if (!string.IsNullOrWhiteSpace(est.Observaciones))
                        {
                            col.Item().Height(8);
                            col.Item().Text(est.Observaciones).Justify().FontSize(10);
                        }

                        if (param.IncluirFechaExpedicion == 1)
                        {
                            var fechaExp = FechaExpedicionFormato.Parse(param.FechaExpedicion);
                            col.Item().Height(12);
                            col.Item().Text(FechaExpedicionFormato.Linea(param.TextoFechaExpedicion, fechaExp)).FontSize(10);
                        }

                        col.Item().Height(28);
                        // The secretary signature goes on the left and the rector's on the right,
                        // with a fixed 20-point gutter; the two relative items share the remaining
                        // width equally.
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                DrawFirma(c, firmaS, colegio.CargoSecretaria, colegio.Secretaria);
                            });
                            row.ConstantItem(20);
                            row.RelativeItem().Column(c =>
                            {
                                DrawFirma(c, firmaR, colegio.CargoRector, colegio.Rector);
                            });
                        });

                        col.Item().Height(16);
                        col.Item().AlignCenter().Text(pie).FontSize(8).Italic();
                    });
                });
            }
        }).GeneratePdf(outputPath);
        // The count returned is the number of students received, one certificate each.
        return estudiantes.Count;
    }

    /// <summary>
    /// Clamps to 0–Parametro.MargenMmMaximo. NaN and negatives become 0, and 75 becomes 60.
    /// </summary>
    private static float MargenMm(double mm)
    {
        if (double.IsNaN(mm) || mm < 0) mm = 0;
        if (mm > Parametro.MargenMmMaximo) mm = Parametro.MargenMmMaximo;
        // Narrowed to float because the QuestPDF margin methods take a float.
        return (float)mm;
    }

    private static string TextoODefault(string? valor, string defecto)
    {
        // Returns the trimmed value, so "  NOTA " becomes "NOTA", while null, "" and "   " yield
        // defecto.
        if (!string.IsNullOrWhiteSpace(valor)) return valor.Trim();
        return defecto;
    }

    /// <summary>Misma alineación en todos los certificados, con o sin imagen de firma.</summary>
    private static void DrawFirma(ColumnDescriptor col, string path, string? cargo, string? nombre)
    {
        // When the file does not exist, including when path is "", an empty 45-point box takes the
        // image's place.
        if (File.Exists(path))
            col.Item().Height(45).AlignCenter().Image(path).FitArea();
        else
            col.Item().Height(45);
        // The top border of this item draws the signature line above the position title.
        col.Item().PaddingTop(2).BorderTop(1).AlignCenter().Text(cargo ?? "").Bold().FontSize(9);
        col.Item().AlignCenter().Text(nombre ?? "").FontSize(9);
    }
}
