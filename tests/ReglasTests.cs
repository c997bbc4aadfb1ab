/*
 * Checks the fixed rules that every ESC operation relies on. McConf502's constants must agree with
 * Layout502's motor table, and Validate must reject bad blobs with a message naming the problem.
 * Encode and Decode must honour each field's type, scale and range, and Frame must wrap payloads
 * with a length, a CRC and an end byte.
 */
using System.Collections.Generic;
using Xunit;

namespace NorroBex.Tests
{
    // Reglas del formato 502 y de la trama en las que descansan todas las operaciones.
    public class ReglasTests
    {
        [Fact]
        public void LasConstantesDelMotorCoincidenConLaTabla()
        {
            Assert.Equal(McConf502.Length, Layout502.SizeOf(Layout502.Motor));
            Assert.Equal(McConf502.OffsetInvertDirection, Layout502.OffsetOf(Layout502.Motor, "m_invert_direction"));
        }

        [Fact]
        public void ValidarRechazaLongitudFirmaYGiro()
        {
            // Validate returns null for an acceptable blob; otherwise it returns a message
            // containing the word that names the problem.
            byte[] bueno = CatalogoTests.Blob(new Dictionary<string, double>());
            Assert.Null(McConf502.Validate(bueno));
            Assert.Contains("longitud", McConf502.Validate(new byte[McConf502.Length + 1]));
            byte[] malo = (byte[])bueno.Clone();
            // Flips one bit of the signature.
            malo[3] ^= 1;
            Assert.Contains("firma", McConf502.Validate(malo));
            malo = (byte[])bueno.Clone();
            // A value of 2 in the direction byte is refused.
            malo[McConf502.OffsetInvertDirection] = 2;
            Assert.Contains("giro", McConf502.Validate(malo));
        }

        [Fact]
        public void CodificarYDecodificarRespetanTipoEscalaYRango()
        {
            var v = new Dictionary<string, double>
            {
                { "foc_sat_comp", 0.5 }, { "bms.t_limit_start", -1 }, { "si_motor_poles", 300 },
                { "hall_table__0", -1 }, { "foc_motor_r", 0.035 }, { "m_fault_stop_time_ms", -1 }
            };
            byte[] b = CatalogoTests.Blob(v);
            // F16 con escala 1000: 0.5 se guarda como 500 (01 F4).
            int i = Layout502.OffsetOf(Layout502.Motor, "foc_sat_comp");
            Assert.Equal(new byte[] { 0x01, 0xF4 }, new[] { b[i], b[i + 1] });
            var d = Layout502.Decode(b, Layout502.Motor);
            // Encoding clamps 300 to 255 instead of wrapping it to 44. The -1 values below come
            // back unchanged, so those fields are signed.
            Assert.Equal(255, d["si_motor_poles"]);
            Assert.Equal(-1, d["hall_table__0"]);
            Assert.Equal(-1, d["bms.t_limit_start"]);
            Assert.Equal(-1, d["m_fault_stop_time_ms"]);
            // The scaled value only comes back approximately, so it is compared with
            // Layout502.Same.
            Assert.True(Layout502.Same(0.035, d["foc_motor_r"]));
            // A field that was not given decodes as zero.
            Assert.Equal(0, d["l_current_max"]);
        }

        [Fact]
        public void LaTramaLlevaLongitudCrcYFin()
        {
            // A short payload is framed as start byte 2, one length byte (1), the payload byte,
            // two CRC bytes (here 0, 0) and end byte 3.
            Assert.Equal(new byte[] { 2, 1, 0, 0, 0, 3 }, EscPort.Frame(new byte[] { 0 }));
            byte[] larga = EscPort.Frame(new byte[300]);
            // A 300-byte payload starts with 3 and a two-byte big-endian length, 1 × 256 + 44 =
            // 300. The frame adds three header bytes and three trailer bytes.
            Assert.Equal(new byte[] { 3, 1, 44 }, new[] { larga[0], larga[1], larga[2] });
            Assert.Equal(3 + 300 + 3, larga.Length);
        }
    }
}
