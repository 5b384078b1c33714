using ClosedXML.Excel;

namespace ObvoVik.CRT.Services;

/// <summary>Qué valida / qué importa.</summary>
public enum ImportKind
{
    /// <summary>
    /// Each kind names one data set to import: institution, grade/course group, student or
    /// certificate.
    /// </summary>
    Colegio,
    GradoCurso,
    Estudiante,
    Certificado
}

/// <summary>Cómo se aplica una importación.</summary>
public enum ImportMode
{
    /// <summary>UPSERT: update de las filas existentes (por clave natural), insert de las nuevas; nada se borra.</summary>
    Upsert,
    /// <summary>Reemplaza los datos del año.</summary>
    ReplaceYear
}
