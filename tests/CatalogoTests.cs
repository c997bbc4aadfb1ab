/*
 * Checks how Catalogo names a motor configuration, which factory settings it reports as pending,
 * and that the catalog only uses field names from the 502 layout. Each configuration goes through
 * Blob and then Layout502.Decode, so comparisons use the values as the program reads them back
 * from an ESC, scale rounding included.
 */
using System.Collections.Generic;
using Xunit;

namespace NorroBex.Tests
{
    public class CatalogoTests
    {
        // Configuración del motor como la lee el programa: blob codificado y decodificado.
        public static byte[] Blob(Dictionary<string, double> valores)
        {
            // Starts from a zeroed buffer of the motor configuration length with the four
            // signature bytes at its start. Encode then writes the given values, and every field
            // not given stays zero.
            var b = new byte[McConf502.Length];
            b[0] = 0x83; b[1] = 0xD6; b[2] = 0x20; b[3] = 0x7A;
            return Layout502.Encode(b, Layout502.Motor, valores);
        }

        static Dictionary<string, double> Leido(Dictionary<string, double> valores)
        {
            return Layout502.Decode(Blob(valores), Layout502.Motor);
        }

        [Fact]
        public void IdentificaModeloSinProgramarYDesconocido()
        {
            // defecto has every field at zero and serves as the firmware default that Identificar
            // needs for "sin programar".
            var defecto = Leido(new Dictionary<string, double>());
            foreach (Modelo m in Catalogo.Modelos)
            {
                var id = Catalogo.Identificar(Leido(m.Motor), defecto);
                Assert.Equal(Estado.Modelo, id.Estado);
                Assert.Same(m, id.Modelo);
                Assert.Equal(m.Nombre, id.Texto);
            }
            Assert.Equal("sin programar", Catalogo.Identificar(defecto, defecto).Texto);
            // Moving a single field off the default gives a configuration that matches neither a
            // model nor the default.
            var otro = Leido(new Dictionary<string, double> { { "foc_motor_r", 0.5 } });
            Assert.Equal(Estado.Desconocido, Catalogo.Identificar(otro, defecto).Estado);
            // Sin configuración por defecto del firmware no hay "sin programar".
            Assert.Equal("configuración no reconocida", Catalogo.Identificar(defecto, null).Texto);
            Assert.Contains("foc_motor_r=0.5", Catalogo.HuellaTexto(otro));
        }

        [Fact]
        public void PendientesSonLosAjustesDeFabricaQueDifieren()
        {
            Modelo m = Catalogo.Modelos[0];
            // A model's own settings leave nothing pending.
            Assert.Empty(Catalogo.Pendientes(Leido(m.Motor), m));
            var cambiado = new Dictionary<string, double>(m.Motor);
            cambiado["l_temp_motor_end"] = 70;
            cambiado["m_invert_direction"] = 1;
            // Both fields changed, but only l_temp_motor_end is reported; the changed
            // m_invert_direction does not count as pending.
            Assert.Equal(new[] { "l_temp_motor_end" }, Catalogo.Pendientes(Leido(cambiado), m));
        }

        [Fact]
        public void LosFicherosSoloNombranCamposDeSuLayout()
        {
            // Nothing is asserted here: the loop relies on OffsetOf throwing for a name that the
            // layout lacks.
            foreach (Modelo m in Catalogo.Modelos)
                foreach (string k in m.Motor.Keys) Layout502.OffsetOf(Layout502.Motor, k);
            Assert.NotEmpty(Catalogo.Mando);
            foreach (string k in Catalogo.Mando.Keys) Layout502.OffsetOf(Layout502.App, k);
        }
    }
}
