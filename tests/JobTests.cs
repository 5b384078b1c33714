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
        f.Csv(ImportKind.GradoCurso, ImportMode.Upsert, 2024,
            "IDCURSO,CURSO,IDGRADO,GRADO,SECCION,NIVEL", "501,QUINTO A,5,QUINTO,A,PRIMARIA");
        f.Csv(ImportKind.Estudiante, ImportMode.Upsert, 2024,
            "IDSEDE,IDJORNADA,IDGRADO,IDCURSO,No,ESTUDIANTE,IDENTIFICACION,IMPRIMIR",
            "1,1,5,501,7,PÉREZ GÓMEZ ANA MARÍA,TI 1.023.456,1",
            "1,1,5,501,8,NÚÑEZ RÍOS LUIS,RC 998877,si");
        f.Csv(ImportKind.Certificado, ImportMode.Upsert, 2024,
            "IDSEDE,IDJORNADA,IDCURSO,IDGRADO,No,IDAREA,AREA,IH,NOTA,JV",
            "1,1,501,5,7,1,MATEMÁTICAS,5,4.5,ALTO",
            "1,1,501,5,7,2,ESPAÑOL,4,3.8,BÁSICO",
            "1,1,501,5,8,1,MATEMÁTICAS,5,4.9,SUPERIOR");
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

        Assert.Equal(2, f.Pdf.Generate(pdf, conEncabezado: true, f.Repo.ListEstudiantes(2024, true, null)));
        using (var doc = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
            Assert.Equal(2, doc.PageCount);

        var vacio = Path.Combine(f.Folder, "vacio.pdf");
        Assert.Equal(0, f.Pdf.Generate(vacio, true, []));
        Assert.False(File.Exists(vacio));
    }
}
