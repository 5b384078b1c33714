/*
 * Carries one certificado_linea row: key columns placing it under a school, year, sede, jornada,
 * curso, grado and No, plus IdArea, Area, Ih, Nota and Jv; several table columns have no property.
 */
namespace ObvoVik.CRT.Models
{
    // Debe mapear EXACTO a tu tabla SQL: certificado_linea
    public class CertificadoLinea
    {
        public long Id { get; set; }
        public int IdColegio { get; set; } = 1;

        public int Anio { get; set; }
        public string No { get; set; } = "";

        public string? IdSede { get; set; }
        public int? IdJornada { get; set; }
        public string? IdCurso { get; set; }
        public int? IdGrado { get; set; }

        public int? IdArea { get; set; }

        public string? Area { get; set; }

        public string? Ih { get; set; }

        public string? Nota { get; set; }

        public string? Jv { get; set; }
    }
}
