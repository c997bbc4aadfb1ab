/*
 * Runs EscPort against the simulated ESC: port discovery, firmware and live values, and reading,
 * writing and rereading the motor configuration, plus the app configuration. A second case checks
 * that a silent device is still listed as a port but fails with EscException on its first request.
 */
using Xunit;

namespace NorroBex.Tests
{
    // EscPort contra el ESC simulado.
    public class EscPortTests
    {
        [Fact]
        public void LeeYEscribeEnElEsc()
        {
            // The simulator options fix the UUID, rpm, voltage and temperature that GetFwVersion
            // and GetValues must report back.
            using (var esc = new EscSimulado("--uuid", "0102030405060708090A0B0C", "--rpm", "-1500", "--voltaje", "41.5", "--temperatura", "31.5"))
            {
                Assert.Contains(esc.Puerto, EscPort.FindEscPorts());
                using (var p = new EscPort(esc.Puerto))
                {
                    FwInfo fw = p.GetFwVersion();
                    Assert.Equal("5.02", fw.Version);
                    Assert.Equal("0102030405060708090A0B0C", fw.UuidHex);
                    Values v = p.GetValues();
                    Assert.Equal(-1500, v.Rpm);
                    Assert.Equal(41.5, v.Voltage, 3);
                    Assert.Equal(31.5, v.TempFet, 3);

                    byte[] motor = p.GetMcConf();
                    Assert.Null(McConf502.Validate(motor));
                    // A freshly started simulator returns its default configuration as the current
                    // one.
                    Assert.Equal(p.GetMcConfDefault(), motor);
                    motor[McConf502.OffsetInvertDirection] = 1;
                    p.SetMcConf(motor);
                    Assert.Equal(motor, p.GetMcConf());
                    Assert.Null(Layout502.Validate(p.GetAppConf(), Layout502.App, Layout502.AppSignature));
                }
                // Once the device is unplugged, discovery must no longer list the port.
                esc.Desenchufar();
                Assert.Empty(EscPort.FindEscPorts());
            }
        }

        [Fact]
        public void DispositivoQueNoContesta()
        {
            using (var esc = new EscSimulado("--mudo"))
            {
                Assert.Equal(new[] { esc.Puerto }, EscPort.FindEscPorts());
                using (var p = new EscPort(esc.Puerto))
                    Assert.Throws<EscException>(() => p.GetFwVersion());
            }
        }
    }
}
