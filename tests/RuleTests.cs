/*
 * Pins down the detailed rules behind the jobs. These cover reopening the database and upgrading
 * an old schema, and how the importer maps columns, splits names, merges repeated rows and handles
 * bad input. They also cover how the repository filters by year, search text and print mark, and
 * how template tags, issue dates, margins and media paths are handled. Each test builds its own
 * Fixture, and several reuse JobTests.ImportarCurso for a 2024 course with students 7 and 8 and
 * three result lines.
 */
using ObvoVik.CRT.Data;
using ObvoVik.CRT.Models;
using ObvoVik.CRT.Services;
using Xunit;

namespace ObvoVik.CRT.Tests;

public class AppDatabaseTests
{
    [Fact]
    public void ReabrirConservaLosDatos()
    {
        using var f = new Fixture();
        JobTests.ImportarCurso(f);
        var c = f.Repo.GetColegio();
        c.Nombre = "COLEGIO A";
        f.Repo.SaveColegio(c);
        // A second connection is opened on the same file while the first is still open, so the
        // saves must already be visible to it.
        using var otra = new AppDatabase(f.Db.DbPath);
        var repo = new Repositorio(otra);
        Assert.Equal(2, repo.ListEstudiantes(2024).Count);
        Assert.Equal("COLEGIO A", repo.GetColegio().Nombre);
    }

    [Fact]
    public void UnaTablaParametroAntiguaSeActualizaConMargenesDe14()
    {
        using var f = new Fixture();
        using (var cmd = f.Db.Connection.CreateCommand())
        {
            // The parametro table as it was before the column titles, issue date and margins.
            cmd.CommandText = string.Join(";", new[] { "col_titulo_area", "col_titulo_ih", "col_titulo_nota",
                "col_titulo_desempeno", "incluir_fecha_expedicion", "texto_fecha_expedicion", "fecha_expedicion",
                "margen_sup", "margen_inf", "margen_izq", "margen_der" }.Select(c => $"ALTER TABLE parametro DROP COLUMN {c}"));
            cmd.ExecuteNonQuery();
        }

        // Reopening must add the dropped columns back with their defaults: 14 mm margins, the NOTA
        // column title and the "Se expide el" prefix. The certificate title was not dropped and
        // keeps its seeded value.
        using var db = new AppDatabase(f.Db.DbPath);
        var p = new Repositorio(db).GetParametro();
        Assert.Equal((14.0, 14.0, 14.0, 14.0), (p.MargenSuperiorMm, p.MargenInferiorMm, p.MargenIzquierdoMm, p.MargenDerechoMm));
        Assert.Equal(("NOTA", "Se expide el", "CERTIFICADO DE ESTUDIOS"), (p.TituloColNota, p.TextoFechaExpedicion, p.TituloCertificado));
    }
}

public class ImportServiceTests
{
    [Fact]
    public void ElColegioSeFusionaYSecretariaEsLaSecretariaDeEducacion()
    {
        using var f = new Fixture();
        f.Csv(ImportKind.Colegio, ImportMode.Upsert, 2024,
            "COLEGIO,NIT,RESOLUCION,SECRETARIA_academica", "COLEGIO A,900,Res. 100 de 2010,LUZ SECRETARIA");
        // Blank cells in the second row do not overwrite: the name and the academic secretary stay
        // as before, while NIT 901 replaces 900. The plain SECRETARIA column fills
        // SecretariaEducacion.
        f.Csv(ImportKind.Colegio, ImportMode.Upsert, 2024,
            "COLEGIO,NIT,SECRETARIA,SECRETARIA_academica", ",901,SECRETARÍA DE EDUCACIÓN MUNICIPAL,");
        var c = f.Repo.GetColegio();
        Assert.Equal(("COLEGIO A", "901", "Res. 100 de 2010"), (c.Nombre, c.Nit, c.Resolucion));
        Assert.Equal(("LUZ SECRETARIA", "SECRETARÍA DE EDUCACIÓN MUNICIPAL"), (c.Secretaria, c.SecretariaEducacion));
    }

    [Fact]
    public void EstudiantesSeparaNombresYAdivinaElDocumento()
    {
        using var f = new Fixture();
        // "ANA" alone becomes a given name with empty surnames. A number with no prefix, or no
        // number at all, gets the type "Documento". "CC" becomes "C.C." with the dots removed from
        // the number.
        f.Csv(ImportKind.Estudiante, ImportMode.Upsert, 2024, "No,ESTUDIANTE,IDENTIFICACION",
            "1,ANA,CC 52.111", "2,PEREZ LUIS,12345", "3,,");
        var e = f.Repo.ListEstudiantes(2024).ToDictionary(x => x.No);
        Assert.Equal(("", "ANA", "C.C.", "52111"), (e["1"].Apellidos, e["1"].Nombres, e["1"].TipoDocum, e["1"].NumDocum));
        Assert.Equal(("PEREZ", "LUIS", "Documento"), (e["2"].Apellidos, e["2"].Nombres, e["2"].TipoDocum));
        Assert.Equal(("", "Documento"), (e["3"].Nombres, e["3"].TipoDocum));
    }

    [Fact]
    public void SinIdAreaLaLineaTomaUnIdDelNombreDelArea()
    {
        using var f = new Fixture();
        f.Csv(ImportKind.Certificado, ImportMode.Upsert, 2024, "IDSEDE,IDJORNADA,IDCURSO,IDGRADO,No,AREA,NOTA", "1,1,501,5,7,A,4.0");
        // There is no IDAREA column, so the id comes from the area name. The same name gives the
        // same id both times, so the second import updates the line to 4.5 instead of adding one.
        f.Csv(ImportKind.Certificado, ImportMode.Upsert, 2024, "IDSEDE,IDJORNADA,IDCURSO,IDGRADO,No,AREA,NOTA", "1,1,501,5,7,A,4.5");
        var linea = Assert.Single(f.Repo.ListCertificados(2024, "7"));
        Assert.Equal((592, "4.5"), (linea.IdArea, linea.Nota));
    }

    [Fact]
    public void UpsertDosVecesCambiaLasFilasSinDuplicarlas()
    {
        using var f = new Fixture();
        JobTests.ImportarCurso(f);
        // Rows are matched on their ids: the course's name changes, and student 7 is updated to
        // "PÉREZ GÓMEZ ANA" with only the given name ANA. The student count stays 2, and area 1 of
        // student 7 becomes 3.0.
        f.Csv(ImportKind.GradoCurso, ImportMode.Upsert, 2024, "IDCURSO,IDGRADO,GRADO", "501,5,QUINTO GRADO");
        f.Csv(ImportKind.Estudiante, ImportMode.Upsert, 2024,
            "IDSEDE,IDJORNADA,IDGRADO,IDCURSO,No,ESTUDIANTE", "1,1,5,501,7,PÉREZ GÓMEZ ANA");
        f.Csv(ImportKind.Certificado, ImportMode.Upsert, 2024,
            "IDSEDE,IDJORNADA,IDCURSO,IDGRADO,No,IDAREA,AREA,NOTA", "1,1,501,5,7,1,MATEMÁTICAS,3.0");
        Assert.Equal("QUINTO GRADO", Assert.Single(f.Repo.ListGrados(2024)).Grado);
        Assert.Equal(2, f.Repo.ListEstudiantes(2024).Count);
        Assert.Equal("ANA", f.Repo.ListEstudiantes(2024).Single(e => e.No == "7").Nombres);
        Assert.Equal("3.0", f.Repo.ListCertificados(2024, "7").Single(l => l.IdArea == 1).Nota);
    }

    [Fact]
    public void ReemplazarAnioBorraSoloEseAnioDeEsaTabla()
    {
        using var f = new Fixture();
        JobTests.ImportarCurso(f);
        f.Csv(ImportKind.Estudiante, ImportMode.Upsert, 2023, "No,ESTUDIANTE", "5,ANTIGUO ALUMNO");
        // ReplaceYear for students clears only the 2024 students. The 2023 student, the 2024
        // course and its three lines stay.
        var r = f.Csv(ImportKind.Estudiante, ImportMode.ReplaceYear, 2024, "No,ESTUDIANTE", "9,NUEVO ALUMNO");
        Assert.Equal(1, r.Ok);
        Assert.Equal("9", Assert.Single(f.Repo.ListEstudiantes(2024)).No);
        Assert.Single(f.Repo.ListEstudiantes(2023));
        Assert.Single(f.Repo.ListGrados(2024));
        Assert.Equal(3, f.Repo.ListCertificados(2024).Count);
    }

    [Fact]
    public void UnaFilaSinNoEsUnErrorYLasDemasSeImportan()
    {
        using var f = new Fixture();
        // The row with no No counts as one error with a message, and the rows around it still
        // import, giving (2, 1).
        var r = f.Csv(ImportKind.Estudiante, ImportMode.Upsert, 2024, "No,ESTUDIANTE", "1,ANA", ",SIN CODIGO", "2,LUIS");
        Assert.Equal((2, 1), (r.Ok, r.Errors));
        Assert.Contains("Estudiante sin No/código", r.Messages);
        Assert.Equal(2, f.Repo.ListEstudiantes(2024).Count);
    }

    [Fact]
    public void UnArchivoXlsSeRechazaAntesDeBorrar()
    {
        using var f = new Fixture();
        JobTests.ImportarCurso(f);
        var xls = f.File("estudiantes.xls", "No,ESTUDIANTE", "9,ANA");
        // The 2024 students are still there after the throw, so the .xls file is rejected before
        // ReplaceYear deletes anything.
        var ex = Assert.ThrowsAny<Exception>(() => f.Import.Import(xls, ImportKind.Estudiante, ImportMode.ReplaceYear, 2024));
        Assert.Contains(".xlsx", ex.Message);
        Assert.Equal(2, f.Repo.ListEstudiantes(2024).Count);
    }

    [Fact]
    public void CsvConPuntoYComaYCampoEntreComillas()
    {
        using var f = new Fixture();
        // The semicolon separator is detected from the header, and the quoted field keeps its
        // inner semicolon.
        var r = f.Csv(ImportKind.Colegio, ImportMode.Upsert, 2024, "COLEGIO;DIRECCION", "COLEGIO B;\"Calle 1; Barrio Centro\"");
        Assert.Equal(1, r.Ok);
        Assert.Equal("Calle 1; Barrio Centro", f.Repo.GetColegio().Direccion);
    }

    [Fact]
    public void UnArchivoSinFilasDeDatosLoDice()
    {
        using var f = new Fixture();
        var r = f.Csv(ImportKind.Estudiante, ImportMode.ReplaceYear, 2024, "No,ESTUDIANTE");
        // A file with only a header yields exactly one message, checked as the whole list.
        Assert.Equal(["Archivo sin filas de datos."], r.Messages);
    }
}

public class RepositorioTests
{
    [Fact]
    public void ListAniosReuneLasTresTablas()
    {
        using var f = new Fixture();
        f.Csv(ImportKind.GradoCurso, ImportMode.Upsert, 2022, "IDCURSO,IDGRADO", "1,1");
        f.Csv(ImportKind.Estudiante, ImportMode.Upsert, 2024, "No", "1");
        f.Csv(ImportKind.Certificado, ImportMode.Upsert, 2023, "No,IDAREA", "1,1");
        f.Csv(ImportKind.Certificado, ImportMode.Upsert, 2024, "No,IDAREA", "1,1");
        // The years of grades, students and lines are merged, each year once, newest first. 2024
        // appears in two tables but is listed once.
        Assert.Equal([2024, 2023, 2022], f.Repo.ListAnios());
    }

    [Fact]
    public void ListEstudiantesBuscaPorNombreYDocumentoEnTodosLosAnios()
    {
        using var f = new Fixture();
        JobTests.ImportarCurso(f);
        f.Csv(ImportKind.Estudiante, ImportMode.Upsert, 2023, "No,ESTUDIANTE,IDENTIFICACION", "8,NÚÑEZ RÍOS LUIS,RC 998877");
        // The document number matches student 8 in both years. "ana" matches only student 7, in
        // any case. Blank search text applies no filter, so all three students are listed.
        Assert.Equal(2, f.Repo.ListEstudiantes(null, null, "998877").Count);
        Assert.Equal("7", Assert.Single(f.Repo.ListEstudiantes(2024, null, "ana")).No);
        Assert.Equal(3, f.Repo.ListEstudiantes(null, null, "   ").Count);
    }

    [Fact]
    public void ClearImprimirDesmarcaSoloEseAnio()
    {
        using var f = new Fixture();
        JobTests.ImportarCurso(f);
        // "x" in IMPRIMIR also marks the student. ClearImprimir with a year unmarks only that
        // year, and with no argument it unmarks every year.
        f.Csv(ImportKind.Estudiante, ImportMode.Upsert, 2023, "No,IMPRIMIR", "5,x");
        f.Repo.ClearImprimir(2024);
        Assert.Empty(f.Repo.ListEstudiantes(2024, true));
        Assert.Single(f.Repo.ListEstudiantes(2023, true));
        f.Repo.ClearImprimir();
        Assert.Empty(f.Repo.ListEstudiantes(null, true));
    }
}

public class PlantillaTests
{
    private static readonly Colegio Colegio = new() { Nombre = "COLEGIO A", Resolucion = "Res. 1", Resolucion1 = "Res. 2" };
    private static readonly Estudiante Ana = new() { Nombres = "ANA", Anio = 2024, IdCurso = "501", GradoNombre = "QUINTO", Identificacion = "TI 9" };

    [Fact]
    public void ApplyLlenaLosTagsConOSinGrado()
    {
        const string plantilla = "{* Nombres *} {*grado*} {*curso*} {*nivel*} {*num_docum*} {*resolucion*} {*otro*}";
        // Tag names ignore case and spaces inside the markers. With no grade, grado falls back to
        // GradoNombre, curso to IdCurso, and nivel is empty. num_docum prints the Identificacion
        // set here, resolucion prints both resolutions, and an unknown tag stays as written.
        Assert.Equal("ANA QUINTO 501  TI 9 Res. 1 Res. 2 {*otro*}", PlaceholderEngine.Apply(plantilla, Colegio, Ana, null));
        var grado = new GradoCurso { Grado = "5°", Curso = "QUINTO A", Seccion = "PRIMARIA" };
        // With a grade, grado, curso and nivel come from its Grado, Curso and Seccion.
        Assert.Equal("ANA 5° QUINTO A PRIMARIA TI 9 Res. 1 Res. 2 {*otro*}", PlaceholderEngine.Apply(plantilla, Colegio, Ana, grado));
        Assert.Equal("", PlaceholderEngine.Apply(null, Colegio, Ana, null));
    }

    [Fact]
    public void CadaTagConocidoSeReemplaza()
    {
        // Every known tag is replaced even with a null grade, so no "{*" is left in the text.
        var texto = PlaceholderEngine.Apply(string.Join(" ", PlaceholderEngine.KnownTags), Colegio, Ana, null);
        Assert.DoesNotContain("{*", texto);
    }

    [Fact]
    public void FechaDeExpedicion()
    {
        Assert.Equal("Martes, 1 de Abril de 2025", FechaExpedicionFormato.Formatear(FechaExpedicionFormato.Parse("2025-04-01")));
        // Text that is not in ISO form falls back to today's date.
        Assert.Equal(DateTime.Today, FechaExpedicionFormato.Parse("01/04/2025"));
        // A blank prefix yields the date alone; 31 December 2023 was a Sunday.
        Assert.Equal("Domingo, 31 de Diciembre de 2023", FechaExpedicionFormato.Linea("  ", new DateTime(2023, 12, 31)));
    }

    [Fact]
    public void ParseMargenMm()
    {
        // The input is trimmed, takes a comma decimal and is rounded to one decimal, so " 12,34 "
        // gives 12.3. The error messages name the margin's side, and values above 60 mm are
        // rejected.
        Assert.Equal(12.3, Parametro.ParseMargenMm(" 12,34 ", "superior"));
        Assert.Equal("Escriba el margen inferior en milímetros.",
            Assert.Throws<InvalidOperationException>(() => Parametro.ParseMargenMm("", "inferior")).Message);
        Assert.Equal("El margen izquierdo no es un número válido.",
            Assert.Throws<InvalidOperationException>(() => Parametro.ParseMargenMm("doce", "izquierdo")).Message);
        Assert.Equal("El margen derecho debe estar entre 0 y 60 mm.",
            Assert.Throws<InvalidOperationException>(() => Parametro.ParseMargenMm("61", "derecho")).Message);
    }

    [Fact]
    public void DeleteIfExistsResuelveLaRutaRelativaEnLaCarpetaDeLaBase()
    {
        using var f = new Fixture();
        var firma = Path.Combine(f.Db.MediaFolder, "firma_rector.jpg");
        File.WriteAllBytes(firma, [1]);
        // Deleting a file that is not there raises no error and leaves the other files alone.
        MediaService.DeleteIfExists(f.Db.RootFolder, "media/otra.jpg");
        Assert.True(File.Exists(firma));
        MediaService.DeleteIfExists(f.Db.RootFolder, "media/firma_rector.jpg");
        Assert.False(File.Exists(firma));
    }
}
