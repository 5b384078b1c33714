/*
 * Fills {*tag*} markers in template text with values from a school, a student and an optional
 * grade, and resolves media paths against a root folder. Apply builds a fresh lookup map on every
 * call and rewrites each regex match; matches whose key is not in the map are kept unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ObvoVik.CRT.Models;

namespace ObvoVik.CRT.Services;

/// <summary>
/// Reemplaza los placeholders {*nombres*}, {*grado*}, {*anlectivo*}, etc., en
/// las plantillas de texto antes de imprimir o exportar a PDF.
/// </summary>
public static class PlaceholderEngine
{
    /// <summary>
    /// Matches "{*", one or more non-asterisk characters and "*}", with the inner text as group 1,
    /// so "{*a*b*}" does not match as a single tag.
    /// </summary>
    private static readonly Regex TagRx = new(@"\{\*([^*]+)\*\}", RegexOptions.Compiled);

    /// <summary>Catálogo conocido de placeholders.</summary>
    public static IReadOnlyList<string> KnownTags { get; } = new[]
    {
        "{*nombres*}", "{*apellidos*}", "{*tipo_docum*}", "{*num_docum*}",
        "{*grado*}", "{*nivel*}", "{*curso*}", "{*anlectivo*}",
        "{*nombrecolegio*}", "{*naturaleza*}", "{*resolucion*}", "{*nit*}", "{*dane*}",
        "{*nombrerector*}", "{*nombresecretaria*}", "{*jornada*}", "{*sede*}",
        "{*folio*}"
    };

    public static string Apply(string? template, Colegio colegio, Estudiante est, GradoCurso? grado)
    {
        // A null or empty template returns "" before the map is built.
        if (string.IsNullOrEmpty(template)) return "";
        var map = BuildMap(colegio, est, grado);
        return TagRx.Replace(template, m =>
        {
            // The key is trimmed and lower-cased, so "{* Nombres *}" resolves to e.Nombres. A
            // known key with a null value becomes "", and "{*foo*}" stays as written.
            var key = m.Groups[1].Value.Trim().ToLowerInvariant();
            return map.TryGetValue(key, out var v) ? v ?? "" : m.Value;
        });
    }

    private static Dictionary<string, string?> BuildMap(Colegio c, Estudiante e, GradoCurso? g)
    {
        // Joins only the parts that are not blank, with one space, so Resolucion "Res. 10" with a
        // null Resolucion1 gives "Res. 10", and two blank parts give "".
        var resolucion = string.Join(" ", new[] { c.Resolucion, c.Resolucion1 }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        // num_docum prefers NumDocum, nivel takes Nivel, then Seccion, then "", and curso prefers
        // the grade's Curso over the student's IdCurso.
        return new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["nombres"]            = e.Nombres,
            ["apellidos"]          = e.Apellidos,
            ["tipo_docum"]         = e.TipoDocum,
            ["num_docum"]          = e.NumDocum ?? e.Identificacion,
            ["grado"]              = g?.Grado ?? e.GradoNombre,
            ["nivel"]              = FirstNonEmpty(g?.Nivel, g?.Seccion),
            ["curso"]              = g?.Curso ?? e.IdCurso,
            ["anlectivo"]          = e.Anio.ToString(),
            ["nombrecolegio"]      = c.Nombre,
            ["naturaleza"]         = c.Naturaleza,
            ["resolucion"]         = resolucion,
            ["nit"]                = c.Nit,
            ["dane"]               = c.Dane,
            ["nombrerector"]       = c.Rector,
            ["nombresecretaria"]   = c.Secretaria,
            ["jornada"]            = e.Jornada,
            ["sede"]               = e.Sede,
            ["folio"]              = e.Folio,
        };
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
            if (!string.IsNullOrWhiteSpace(v)) return v!;
        return "";
    }

    /// <summary>Resuelve una ruta relativa contra la carpeta raíz.</summary>
    public static string ResolveMediaPath(string rootFolder, string? relativeOrAbsolute)
    {
        // Blank input gives "", so File.Exists checks on the result fail quietly. Rooted paths are
        // returned untouched, and others are joined under rootFolder, so "img/logo.png" becomes
        // rootFolder combined with it.
        if (string.IsNullOrWhiteSpace(relativeOrAbsolute)) return "";
        if (Path.IsPathRooted(relativeOrAbsolute)) return relativeOrAbsolute;
        return Path.Combine(rootFolder, relativeOrAbsolute);
    }
}
