using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace NorroBex
{
    public enum Estado { SinProgramar, Modelo, Desconocido }

    // Modelo del catálogo: ajustes de fábrica del motor por nombre de campo de Layout502.Motor.
    public class Modelo
    {
        public int Id;
        public string Nombre;
        public Dictionary<string, double> Motor;
        // El desplegable de «Programar modelo» muestra el nombre.
        public override string ToString() { return Nombre; }
    }

    public class Identificacion
    {
        public Estado Estado;
        // Solo con Estado.Modelo; null en los demás casos.
        public Modelo Modelo;
        public string Texto
        {
            get
            {
                if (Estado == Estado.Modelo) return Modelo.Nombre;
                return Estado == Estado.SinProgramar ? "sin programar" : "configuración no reconocida";
            }
        }
    }

    public static class Catalogo
    {
        // Campos que describen el motor: la huella con la que se reconoce cada modelo.
        static readonly string[] Huella = { "motor_type", "si_motor_poles", "foc_motor_r", "foc_motor_l", "foc_motor_flux_linkage" };

        // XML de VESC Tool incrustados en el programa (datos/*.xml).
        public static readonly Modelo[] Modelos =
        {
            new Modelo { Id = 1, Nombre = "Motor 500 W", Motor = Leer("motor_500w.xml") },
            new Modelo { Id = 2, Nombre = "Motor 1500 W", Motor = Leer("motor_1500w.xml") },
        };

        // Configuración del mando (appconf) que se escribe al programar cualquier modelo.
        public static readonly Dictionary<string, double> Mando = Leer("mando.xml");

        static Dictionary<string, double> Leer(string recurso)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(recurso))
                return Layout502.ReadXml(s);
        }

        static bool MismaHuella(Dictionary<string, double> motor, Dictionary<string, double> referencia)
        {
            return Huella.All(delegate(string k) { return Layout502.Same(motor[k], referencia[k]); });
        }

        // Un modelo del catálogo; si no, sin programar cuando la huella es la del firmware por defecto.
        public static Identificacion Identificar(Dictionary<string, double> motor, Dictionary<string, double> defectoFw)
        {
            foreach (Modelo m in Modelos)
                if (MismaHuella(motor, m.Motor)) return new Identificacion { Estado = Estado.Modelo, Modelo = m };
            bool porDefecto = defectoFw != null && MismaHuella(motor, defectoFw);
            return new Identificacion { Estado = porDefecto ? Estado.SinProgramar : Estado.Desconocido };
        }

        // Ajustes de fábrica del modelo (ni la huella ni el sentido de giro) que el ESC aún no tiene.
        public static List<string> Pendientes(Dictionary<string, double> motor, Modelo modelo)
        {
            return modelo.Motor.Keys.Where(delegate(string k)
            {
                return !Huella.Contains(k) && k != "m_invert_direction" && !Layout502.Same(motor[k], modelo.Motor[k]);
            }).ToList();
        }

        public static string HuellaTexto(Dictionary<string, double> motor)
        {
            return string.Join(" ", Huella.Select(delegate(string k) { return k + "=" + motor[k].ToString("G6", CultureInfo.InvariantCulture); }));
        }
    }
}
