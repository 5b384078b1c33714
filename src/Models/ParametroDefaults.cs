namespace ObvoVik.CRT.Models;

/// <summary>
/// Valores por defecto que el asistente inserta cuando el operador no provee algo. Centralizar acá
/// evita tener el texto del certificado, etc. duplicado en la UI y en los servicios.
/// </summary>
public static class ParametroDefaults
{
    /// <summary>
    /// Texto del cuerpo del certificado, con marcadores {*campo*} que se reemplazan al generar.
    /// </summary>
    public const string TextoCertificado =
        "Los suscritos Rector y Secretaria del {*nombrecolegio*} Calendario A y de Carácter {*naturaleza*}, " +
        "aprobado según {*resolucion*}, certifican que: {*nombres*} {*apellidos*}, identificado(a) con " +
        "{*tipo_docum*} No {*num_docum*}, cursó en esta institución educativa, el grado {*grado*}, durante el " +
        "año de {*anlectivo*} de acuerdo con los conceptos e intensidad horaria que a continuación se detallan:";
}
