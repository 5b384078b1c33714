using System.Globalization;

namespace ObvoVik.CRT.Services;

/// <summary>
/// Formato de fecha de expedición en certificados:
/// ej. "Martes, 1 de Abril de 2025"
/// e.g. "Colegio ... Martes, 1 de Abril de 2025"
/// </summary>
public static class FechaExpedicionFormato
{
    /// <summary>
    /// Order must match the DayOfWeek enum, which starts at Sunday = 0.
    /// </summary>
    private static readonly string[] Dias =
    [
        "Domingo", "Lunes", "Martes", "Miércoles", "Jueves", "Viernes", "Sábado"
    ];

    /// <summary>
    /// Index 0 is left empty so DateTime.Month (1 to 12) indexes directly. For example, April = 4
    /// gives "Abril".
    /// </summary>
    private static readonly string[] Meses =
    [
        "", "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio",
        "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre"
    ];

    public static string Formatear(DateTime fecha)
    {
        var dia = Dias[(int)fecha.DayOfWeek];
        var mes = Meses[fecha.Month];
        return $"{dia}, {fecha.Day} de {mes} de {fecha.Year}";
    }

    /// <summary>Une línea base (colegio/ciudad) con la fecha al final.</summary>
    public static string Linea(string? texto, DateTime fecha)
    {
        var baseTxt = (texto ?? "").Trim();
        var f = Formatear(fecha);
        if (string.IsNullOrEmpty(baseTxt))
            return f;
        return baseTxt + " " + f;
    }

    /// <summary>Parsea ISO yyyy-MM-dd o devuelve hoy.</summary>
    public static DateTime Parse(string? iso)
    {
        // Only the exact yyyy-MM-dd shape is accepted. Null, empty or any other text falls back to
        // today rather than failing.
        if (DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d))
            return d;
        return DateTime.Today;
    }
}
