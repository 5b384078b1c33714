/*
 * Runs each user job end to end against its own Fixture, which exposes the repository, the
 * importer, the PDF generator, the database and a scratch folder. Most tests seed a known course
 * through ImportarCurso, which RuleTests also reuses. Each test then makes the same repository and
 * service calls a job makes and reads the data back through the repository, so every assertion
 * covers both the write and the read path. No test shares its Fixture with another.
 */
using ClosedXML.Excel;
using ObvoVik.CRT.Data;
using ObvoVik.CRT.Models;
using ObvoVik.CRT.Services;
using PdfSharp.Pdf.IO;
using Xunit;

namespace ObvoVik.CRT.Tests;

/// <summary>One test per job of the program, from where MainWindow starts it.</summary>
public class JobTests
{
    /// <summary>Grade 5 of 2024, two marked students and their result lines.</summary>
    internal static void ImportarCurso(Fixture f)
    {
        // The ids 501 and 5 repeat in all three imports, so the students and result lines attach
        // to this course.
        f.Csv(ImportKind.GradoCurso, ImportMode.Upsert, 2024,
            "IDCURSO,CURSO,IDGRADO,GRADO,SECCION,NIVEL", "501,QUINTO A,5,QUINTO,A,PRIMARIA");
        // Student 7 is marked with 1 and student 8 with "si". Job12 prints both of them, so both
        // spellings count as marked.
        f.Csv(ImportKind.Estudiante, ImportMode.Upsert, 2024,
            "IDSEDE,IDJORNADA,IDGRADO,IDCURSO,No,ESTUDIANTE,IDENTIFICACION,IMPRIMIR",
            "1,1,5,501,7,PÉREZ GÓMEZ ANA MARÍA,TI 1.023.456,1",
            "1,1,5,501,8,NÚÑEZ RÍOS LUIS,RC 998877,si");
        // Student 7 gets two lines and student 8 gets one. Job13 and the replace-year rule test
        // depend on these counts.
        f.Csv(ImportKind.Certificado, ImportMode.Upsert, 2024,
            "IDSEDE,IDJORNADA,IDCURSO,IDGRADO,No,IDAREA,AREA,IH,NOTA,JV",
            "1,1,501,5,7,1,MATEMÁTICAS,5,4.5,ALTO",
            "1,1,501,5,7,2,ESPAÑOL,4,3.8,BÁSICO",
            "1,1,501,5,8,1,MATEMÁTICAS,5,4.9,SUPERIOR");
    }

    [Fact]
    public void Job01_AbreLaBaseConTablasYColegioDemo()
    {
        using var f = new Fixture();
        // Opening an empty database must seed these defaults. Tests that edit the school or the
        // template start from them.
        Assert.Equal("COLEGIO DEMO", f.Repo.GetColegio().Nombre);
        var p = f.Repo.GetParametro();
        Assert.Equal("CERTIFICADO DE ESTUDIOS", p.TituloCertificado);
        Assert.Contains("{*nombres*}", p.TextoCertificado);
        Assert.Equal(14, p.MargenSuperiorMm);
        Assert.Empty(f.Repo.ListAnios());
        Assert.True(Directory.Exists(f.Db.MediaFolder));
    }

    [Fact]
    public void Job03_ImportaElColegio()
    {
        using var f = new Fixture();
        // The SECRETARIA_academica column lands in Secretaria. ImportServiceTests shows that a
        // plain SECRETARIA column goes to SecretariaEducacion instead.
        var r = f.Csv(ImportKind.Colegio, ImportMode.Upsert, 2024,
            "COLEGIO,NATURALEZA,RECTOR,SECRETARIA_academica", "COLEGIO SAN JOSÉ,Oficial,ANA RECTORA,LUZ SECRETARIA");
        Assert.Equal((1, 0), (r.Ok, r.Errors));
        var c = f.Repo.GetColegio();
        Assert.Equal(("COLEGIO SAN JOSÉ", "Oficial", "ANA RECTORA", "LUZ SECRETARIA"),
            (c.Nombre, c.Naturaleza, c.Rector, c.Secretaria));
    }

    [Fact]
    public void Job04_ImportaGradosDesdeExcel()
    {
        using var f = new Fixture();
        var path = Path.Combine(f.Folder, "grados.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Grados");
            // The sheet has no NIVEL column, and the last assertion expects the SECCION value
            // BACHILLERATO to end up in Nivel.
            string[][] filas = [["IDCURSO", "CURSO", "IDGRADO", "GRADO", "SECCION"], ["601", "SEXTO A", "6", "SEXTO", "BACHILLERATO"]];
            for (var i = 0; i < filas.Length; i++)
                for (var j = 0; j < filas[i].Length; j++)
                    ws.Cell(i + 1, j + 1).Value = filas[i][j];
            wb.SaveAs(path);
        }
        // The sheet has no year column, so the rows take the 2025 passed here.
        var r = f.Import.Import(path, ImportKind.GradoCurso, ImportMode.ReplaceYear, 2025);
        Assert.Equal(1, r.Ok);
        var g = Assert.Single(f.Repo.ListGrados(2025));
        Assert.Equal(("601", 6, "SEXTO", "BACHILLERATO"), (g.IdCurso, g.IdGrado, g.Grado, g.Nivel));
    }

    [Fact]
    public void Job05_ImportaEstudiantes()
    {
        using var f = new Fixture();
        ImportarCurso(f);
        var e = f.Repo.ListEstudiantes(2024).First(x => x.No == "7");
        // Four words split into two surnames and two given names. "TI 1.023.456" becomes type
        // "T.I." and number "1023456" with the dots removed. GradoNombre comes from the imported
        // course.
        Assert.Equal(("PÉREZ GÓMEZ", "ANA MARÍA", "T.I.", "1023456", "QUINTO"),
            (e.Apellidos, e.Nombres, e.TipoDocum, e.NumDocum, e.GradoNombre));

        // A CSV saved in the Windows code page, with no BOM: its AÑO column and accents read right.
        var ansi = Path.Combine(f.Folder, "ansi.csv");
        File.WriteAllLines(ansi, ["AÑO,No,ESTUDIANTE", "2023,9,MUÑOZ RÍOS JOSÉ"], System.Text.Encoding.Latin1);
        f.Import.Import(ansi, ImportKind.Estudiante, ImportMode.Upsert, 2024);
        // The row is stored under 2023, from its AÑO column, even though 2024 was passed to
        // Import.
        Assert.Equal("MUÑOZ RÍOS", Assert.Single(f.Repo.ListEstudiantes(2023)).Apellidos);
    }

    [Fact]
    public void Job06_ImportaLineasDeCertificado()
    {
        using var f = new Fixture();
        ImportarCurso(f);
        var lineas = f.Repo.ListCertificados(2024, "7", "501");
        Assert.Equal(["MATEMÁTICAS", "ESPAÑOL"], lineas.Select(l => l.Area));
        // Values are kept as the text written in the file, so NOTA 4.5 is stored as "4.5".
        Assert.Equal(("5", "4.5", "ALTO"), (lineas[0].Ih, lineas[0].Nota, lineas[0].Jv));
    }

    [Fact]
    public void Job07_GuardaElColegioEditado()
    {
        using var f = new Fixture();
        var c = f.Repo.GetColegio();
        c.Nombre = "COLEGIO NUEVO";
        c.Resolucion = "Res. 1 de 2020";
        c.CargoRector = "DIRECTOR(A)";
        f.Repo.SaveColegio(c);
        var leido = f.Repo.GetColegio();
        // Naturaleza was never edited, so it still reads the seeded "Privado" after the save.
        Assert.Equal(("COLEGIO NUEVO", "Res. 1 de 2020", "DIRECTOR(A)", "Privado"),
            (leido.Nombre, leido.Resolucion, leido.CargoRector, leido.Naturaleza));
    }

    [Fact]
    public void Job08_GuardaLaPlantillaYPrevisualizaElCuerpo()
    {
        using var f = new Fixture();
        ImportarCurso(f);
        var p = f.Repo.GetParametro();
        p.TituloCertificado = "CONSTANCIA";
        p.TextoCertificado = "Certifica que {*nombres*} cursó {*grado*} en {*anlectivo*}.";
        p.TituloColNota = "VALORACIÓN";
        p.IncluirFechaExpedicion = 1;
        p.FechaExpedicion = "2025-04-01";
        // A comma decimal is accepted: "20,5" parses to 20.5 mm.
        p.MargenIzquierdoMm = Parametro.ParseMargenMm("20,5", "izquierdo");
        f.Repo.SaveParametro(p);

        var leido = f.Repo.GetParametro();
        Assert.Equal(("CONSTANCIA", "VALORACIÓN", 1, 20.5), (leido.TituloCertificado, leido.TituloColNota,
            leido.IncluirFechaExpedicion, leido.MargenIzquierdoMm));
        // The ISO date is rendered with a capitalised Spanish weekday and month, after the seeded
        // prefix "Se expide el".
        Assert.Equal("Se expide el Martes, 1 de Abril de 2025", FechaExpedicionFormato.Linea(
            leido.TextoFechaExpedicion, FechaExpedicionFormato.Parse(leido.FechaExpedicion)));
        var est = f.Repo.ListEstudiantes().First();
        // The grade may be null, and Apply accepts that. Here it finds QUINTO, and {*anlectivo*}
        // becomes the student's year, 2024.
        var grado = f.Repo.ListGrados(est.Anio).FirstOrDefault(g => g.IdCurso == est.IdCurso && g.IdGrado == est.IdGrado);
        Assert.Equal("Certifica que ANA MARÍA cursó QUINTO en 2024.",
            PlaceholderEngine.Apply(leido.TextoCertificado, f.Repo.GetColegio(), est, grado));
    }

    [Fact]
    public void Job09_QuitaLaImagenDeEncabezado()
    {
        using var f = new Fixture();
        var archivo = Path.Combine(f.Db.MediaFolder, "encabezado.png");
        // Three bytes are enough, because only whether the file exists is checked.
        File.WriteAllBytes(archivo, [1, 2, 3]);
        var p = f.Repo.GetParametro();
        // The stored path is relative, "media/…", and is resolved against RootFolder when the file
        // is deleted.
        p.RutaImagenEncabezado = "media/encabezado.png";
        f.Repo.SaveParametro(p);

        p = f.Repo.GetParametro();
        // The file is deleted before the path is cleared, because once the path is null there is
        // nothing left to resolve.
        MediaService.DeleteIfExists(f.Db.RootFolder, p.RutaImagenEncabezado);
        p.RutaImagenEncabezado = null;
        f.Repo.SaveParametro(p);
        Assert.False(File.Exists(archivo));
        Assert.Null(f.Repo.GetParametro().RutaImagenEncabezado);
    }

    [Fact]
    public void Job10_AgregaGuardaYEliminaUnGrado()
    {
        using var f = new Fixture();
        // The grade is inserted with ids 0. The one read back carries its database Id, so the
        // second upsert updates that row, and Single proves no duplicate was made.
        f.Repo.UpsertGrado(new GradoCurso { Anio = 2025, IdColegio = 1, IdCurso = "0", IdGrado = 0 });
        var g = Assert.Single(f.Repo.ListGrados(2025));
        g.Grado = "TRANSICIÓN";
        f.Repo.UpsertGrado(g);
        Assert.Equal("TRANSICIÓN", Assert.Single(f.Repo.ListGrados(2025)).Grado);
        f.Repo.DeleteGrado(g.Id);
        Assert.Empty(f.Repo.ListGrados(2025));
    }

    [Fact]
    public void Job11_ListaMarcaYEliminaEstudiantes()
    {
        using var f = new Fixture();
        ImportarCurso(f);
        // Both imported students start out marked. Clearing the year first leaves only the
        // explicit mark below.
        f.Repo.ClearImprimir(2024);
        // A null year and a null mark filter search every year, and the lower-case "luis" still
        // finds "NÚÑEZ RÍOS LUIS".
        var luis = Assert.Single(f.Repo.ListEstudiantes(null, null, "luis"));
        f.Repo.SetImprimir([luis.Id], 1);
        Assert.Equal("8", Assert.Single(f.Repo.ListEstudiantes(2024, true)).No);
        f.Repo.DeleteEstudiante(luis.Id);
        Assert.Equal("7", Assert.Single(f.Repo.ListEstudiantes(2024)).No);
    }

    [Fact]
    public void Job12_GeneraUnPdfConUnaPaginaPorEstudianteMarcado()
    {
        using var f = new Fixture();
        ImportarCurso(f);
        var p = f.Repo.GetParametro();
        p.IncluirFechaExpedicion = 1;
        f.Repo.SaveParametro(p);
        var pdf = Path.Combine(f.Folder, "certificados.pdf");

        // Both students are marked, so the count is 2 and the file has one page per student.
        Assert.Equal(2, f.Pdf.Generate(pdf, conEncabezado: true, f.Repo.ListEstudiantes(2024, true, null)));
        using (var doc = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
            Assert.Equal(2, doc.PageCount);

        var vacio = Path.Combine(f.Folder, "vacio.pdf");
        // An empty student list returns 0 and writes no file at all.
        Assert.Equal(0, f.Pdf.Generate(vacio, true, []));
        Assert.False(File.Exists(vacio));
    }

    [Fact]
    public void Job13_ListaYEliminaLineasDeCertificado()
    {
        using var f = new Fixture();
        ImportarCurso(f);
        // A null course means all courses, and student 8 has exactly one line.
        var lineas = f.Repo.ListCertificados(2024, "8", null);
        f.Repo.DeleteCertificado(Assert.Single(lineas).Id);
        Assert.Empty(f.Repo.ListCertificados(2024, "8", null));
        Assert.Equal(2, f.Repo.ListCertificados(2024, "7", null).Count);
    }
}
