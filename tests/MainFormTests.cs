/*
 * Drives the main window through whole tasks with the simulated ESC, and in some tests a Python
 * version server, acting as a user would through Ventana: it waits for log lines, presses buttons
 * and answers dialogs. Helpers write motor configurations as blob files for the simulator and find
 * backups in the window's backup folder by the ESC's UUID prefix. Some tests first switch the
 * current directory to a fresh temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NorroBex.Tests
{
    // Los trabajos de la ventana principal, con el ESC simulado enchufado.
    public class MainFormTests
    {
        /// <summary>
        /// Takes 24 of the Guid's 32 hex digits in upper case, the same length as the UUID the
        /// simulator reports, so each test gets backup file names of its own.
        /// </summary>
        static string Uuid() { return Guid.NewGuid().ToString("N").Substring(0, 24).ToUpper(); }

        // ESC simulado que arranca con esta configuración del motor.
        static EscSimulado ConMotor(Dictionary<string, double> motor, params string[] opciones)
        {
            // The blob goes to a temporary file, and the simulator receives its path with --motor.
            string f = Path.GetTempFileName();
            File.WriteAllBytes(f, CatalogoTests.Blob(motor));
            return new EscSimulado(new[] { "--motor", f }.Concat(opciones).ToArray());
        }

        // El primer modelo con la protección de temperatura antigua: tiene un ajuste pendiente.
        static EscSimulado ConAjusteViejo(params string[] opciones)
        {
            // Copies the first model's settings so the change below leaves the catalog's
            // dictionary untouched.
            var motor = new Dictionary<string, double>(Catalogo.Modelos[0].Motor);
            motor["l_temp_fet_start"] = 70;
            return ConMotor(motor, opciones);
        }

        // Servidor de versiones simulado en la dirección de tests/App.config; publica la 0.4.3.
        static Process Servidor(string minima)
        {
            // The script path is quoted because it may contain spaces. The --minima value decides
            // whether this program (0.4.2) counts as obsolete: 0.5.0 makes it obsolete and 0.4.0
            // does not.
            var p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(EscSimulado.Raiz(), "stubs", "servidor_versiones.py") +
                "\" --puerto 8764 --minima " + minima) { UseShellExecute = false });
            // Polls until a TCP connection to port 8764 succeeds, so no window opens before the
            // server is listening.
            Ventana.Esperar(delegate
            {
                try { new TcpClient("localhost", 8764).Close(); return true; }
                catch (SocketException) { return false; }
            }, "el servidor de versiones");
            return p;
        }

        /// <summary>
        /// Backup files are named with the ESC's UUID followed by an underscore.
        /// </summary>
        static string[] Copias(string uuid) { return Directory.GetFiles(Ventana.CarpetaCopias, uuid + "_*"); }

        [Fact]
        public void ArrancaSinEsc()
        {
            // Starts in an empty temporary folder, so no file from an earlier run sits in the
            // current directory.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Uuid())).FullName;
            using (var v = new Ventana())
            {
                Assert.Equal("Configurador selroVioESC 0.4.2", v.En(delegate { return v.Form.Text; }));
                v.EsperarLog("compatible con firmware 5.02");
                Assert.Contains("Las copias de seguridad se guardan en: " + Ventana.CarpetaCopias, v.Log);
                Assert.Contains("No se detecta ningún ESC", v.Texto("lblDeteccion"));
                // Sin servidor de versiones: una línea en el registro y nada más.
                v.EsperarLog("No se ha podido comprobar si hay una versión nueva del programa");
                Assert.False(v.Visible("pnlNueva"));
            }
        }

        [Fact]
        public void DetectaElEscLoLeeYNotaQueSeDesenchufa()
        {
            string uuid = Uuid();
            using (var esc = new EscSimulado("--uuid", uuid))
            using (var v = new Ventana())
            {
                v.EsperarLog("ESC sin programar");
                // Reading a new ESC leaves two backups, exactly one of them ending in _mando.bin.
                Ventana.Esperar(delegate { return Copias(uuid).Length == 2; }, "dos copias");
                Assert.Single(Copias(uuid), f => f.EndsWith("_mando.bin"));
                Assert.Contains("ESC detectado", v.Texto("lblDeteccion"));
                Assert.Equal("5.02", v.Texto("lblFw"));
                // 36.0 V is the voltage the simulator reports when it is started without
                // --voltaje.
                Assert.StartsWith("36.0 V", v.Texto("lblVoltaje"));
                Assert.Equal("sin programar", v.Texto("lblModelo"));
                Assert.Equal("NORMAL", v.Texto("lblGiro"));
                Assert.True(v.Visible("grpProgramar"));

                // After the device is unplugged, every reading shows "—" and the buttons that act
                // on the ESC are disabled.
                esc.Desenchufar();
                v.EsperarLog("ESC desconectado");
                Assert.Equal("—", v.Texto("lblModelo"));
                Assert.Equal("—", v.Texto("lblFw"));
                Assert.False(v.Activo("btnInvertir"));
                Assert.False(v.Activo("btnParametros"));
            }
        }

        [Fact]
        public void RechazaUnFirmwareIncompatible()
        {
            // Firmware 5.01 is detected but shown in red as incompatible, and every button that
            // reads or changes the ESC stays disabled.
            using (new EscSimulado("--firmware", "5.01"))
            using (var v = new Ventana())
            {
                v.EsperarLog("solo trabaja con firmware 5.02");
                Assert.Equal("5.01  (no compatible)", v.Texto("lblFw"));
                Assert.Equal(Color.Firebrick, v.En(delegate { return v.Campo<Label>("lblFw").ForeColor; }));
                foreach (string b in new[] { "btnInvertir", "btnParametros", "btnRestaurar", "btnProgramar" })
                    Assert.False(v.Activo(b), b);
            }
        }

        [Fact]
        public void AvisaUnaSolaVezDeUnDispositivoQueNoResponde()
        {
            using (new EscSimulado("--mudo"))
            using (var v = new Ventana())
            {
                v.EsperarLog("Hay un dispositivo USB conectado pero no responde como ESC (");
                // Waits four seconds so further detection attempts can happen; the warning must
                // still appear only once.
                Thread.Sleep(4000);
                Assert.Single(Regex.Matches(v.Log, "no responde como ESC").Cast<Match>());
                Assert.Contains("No se detecta", v.Texto("lblDeteccion"));
            }
        }

        [Fact]
        public void MuestraUnaConfiguracionNoReconocidaConSuHuella()
        {
            // A configuration with only foc_motor_r set matches no model and is not the default.
            // The window therefore logs its fingerprint and offers no programming.
            using (ConMotor(new Dictionary<string, double> { { "foc_motor_r", 0.5 } }))
            using (var v = new Ventana())
            {
                v.EsperarLog("Huella: motor_type=0");
                Assert.Contains("foc_motor_r=0.5", v.Log);
                Assert.Equal("configuración no reconocida", v.Texto("lblModelo"));
                Assert.Equal(Color.Firebrick, v.En(delegate { return v.Campo<Label>("lblModelo").ForeColor; }));
                Assert.False(v.Visible("grpProgramar"));
            }
        }

        [Fact]
        public void ProgramaUnEscSinProgramarComoUnModelo()
        {
            using (new EscSimulado())
            using (var v = new Ventana())
            {
                v.EsperarLog("ESC sin programar");
                // SelectedIndex is set on the UI thread through En. Programming then needs a
                // Yes/Sí confirmation and an OK on the result box.
                v.En(delegate { v.Campo<ComboBox>("cboModelo").SelectedIndex = 1; return 0; });
                v.Pulsar("btnProgramar");
                v.Responder("Yes", "Sí");
                v.Responder("OK");
                v.EsperarLog("Hecho: ESC programado como Motor 1500 W.");
                Assert.Contains("Verificado: la configuración del mando coincide", v.Log);
                Assert.Equal("Motor 1500 W", v.Texto("lblModelo"));
                Assert.False(v.Visible("grpProgramar"));
            }
        }

        [Fact]
        public void InvierteElGiroSoloConElMotorParado()
        {
            // With the motor turning at 500 rpm, the inversion is refused with an error box and
            // the direction stays NORMAL.
            using (new EscSimulado("--rpm", "500"))
            using (var v = new Ventana())
            {
                v.EsperarLog("ESC sin programar");
                v.Pulsar("btnInvertir");
                v.Responder("OK");
                Assert.Contains("ERROR (Invertir sentido de giro): El motor está girando", v.Log);
                Assert.Equal("NORMAL", v.Texto("lblGiro"));
            }
            // This second simulator is stopped. After the window closes, the test opens the port
            // itself to check the byte stored in the ESC.
            using (var esc = new EscSimulado())
            {
                using (var v = new Ventana())
                {
                    v.EsperarLog("ESC sin programar");
                    v.Pulsar("btnInvertir");
                    v.Responder("Yes", "Sí");
                    v.Responder("OK");
                    Assert.Equal("INVERTIDO", v.Texto("lblGiro"));
                }
                using (var p = new EscPort(esc.Puerto))
                    Assert.Equal(1, p.GetMcConf()[McConf502.OffsetInvertDirection]);
            }
        }

        [Fact]
        public void ActualizaLosAjustesDeFabricaPendientes()
        {
            using (ConAjusteViejo())
            using (var v = new Ventana())
            {
                // ConAjusteViejo leaves one pending factory setting, so the window asks the user
                // to press «Actualizar» and shows grpActualizar until the setting is applied.
                v.EsperarLog("Pulse «Actualizar»");
                Assert.True(v.Visible("grpActualizar"));
                v.Pulsar("btnActualizar");
                v.Responder("Yes", "Sí");
                v.Responder("OK");
                v.EsperarLog("Hecho: ajustes de Motor 500 W actualizados.");
                Assert.False(v.Visible("grpActualizar"));
            }
        }

        [Fact]
        public void MuestraLosParametrosYMarcaLosDistintosDeFabrica()
        {
            using (ConAjusteViejo())
            using (var v = new Ventana())
            {
                v.EsperarLog("Pulse «Actualizar»");
                v.Pulsar("btnParametros");
                ListView lista = null;
                // The click is asynchronous, so this polls for an open ParamsForm and its
                // lvParametros list.
                Ventana.Esperar(delegate { return (lista = v.En(delegate { return Application.OpenForms.OfType<ParamsForm>().Select(f => (ListView)f.Controls.Find("lvParametros", true).FirstOrDefault()).FirstOrDefault(); })) != null; }, "los parámetros");
                Func<string, Color> color = campo => v.En(delegate { return lista.Items.Cast<ListViewItem>().First(i => i.Text == campo).ForeColor; });
                // l_temp_fet_start differs from the model's factory value and is shown in
                // Firebrick; l_current_max matches and is not.
                Assert.Equal(Color.Firebrick, color("l_temp_fet_start"));
                Assert.NotEqual(Color.Firebrick, color("l_current_max"));
                // The list also holds fields of the app configuration, such as app_to_use.
                Assert.True(v.En(delegate { return lista.Items.Cast<ListViewItem>().Any(i => i.Text == "app_to_use"); }));
                v.Responder("Cerrar");
            }
        }

        [Fact]
        public void RestauraSoloCopiasDeEsteEscYDeSuModelo()
        {
            string uuid = Uuid();
            using (ConAjusteViejo("--uuid", uuid))
            using (var v = new Ventana())
            {
                v.EsperarLog("Pulse «Actualizar»");
                // Writes a blob of the given motor settings to the backup folder as
                // nombre_prueba.bin. The name's prefix tells the window which ESC the copy belongs
                // to.
                Func<string, Dictionary<string, double>, string> copia = delegate (string nombre, Dictionary<string, double> motor)
                {
                    string f = Path.Combine(Ventana.CarpetaCopias, nombre + "_prueba.bin");
                    File.WriteAllBytes(f, CatalogoTests.Blob(motor));
                    return f;
                };
                v.Pulsar("btnRestaurar");
                // A copy under another UUID is refused with a message box.
                v.Elegir(copia(Uuid(), Catalogo.Modelos[0].Motor));
                v.Responder("OK");
                Assert.Contains("Esta copia es de otro ESC.", v.Log);
                v.Pulsar("btnRestaurar");
                // This name starts with the ESC's UUID, so it passes the ESC check, but it is
                // refused because its settings identify the other model.
                v.Elegir(copia(uuid + "_1500", Catalogo.Modelos[1].Motor));
                v.Responder("OK");
                Assert.Contains("Esa copia es de «Motor 1500 W» y el ESC tiene «Motor 500 W»", v.Log);

                v.Pulsar("btnRestaurar");
                // Right ESC and right model: after confirmation, the restored factory settings
                // clear the pending adjustment.
                v.Elegir(copia(uuid, Catalogo.Modelos[0].Motor));
                v.Responder("Yes", "Sí");
                v.EsperarLog("Copia restaurada.");
                Assert.False(v.Visible("grpActualizar"));
            }
        }

        [Fact]
        public void BajoLaVersionMinimaSoloLeeElEsc()
        {
            // Minimum 0.5.0 is above this program's 0.4.2, so the window only reads the ESC:
            // parameters can be viewed, but every button that writes stays disabled.
            Process servidor = Servidor("0.5.0");
            try
            {
                using (ConAjusteViejo())
                using (var v = new Ventana())
                {
                    v.EsperarLog("Esta versión del programa está obsoleta");
                    v.EsperarLog("Pulse «Actualizar»");
                    Ventana.Esperar(delegate { return v.Activo("btnParametros"); }, "Ver parámetros activo");
                    Assert.True(v.Visible("pnlNueva"));
                    Assert.Equal("Nueva versión del programa disponible: 0.4.3. Esta versión ya no puede modificar ESC: instale la nueva.", v.Texto("lblNueva"));
                    foreach (string b in new[] { "btnInvertir", "btnRestaurar", "btnActualizar" })
                        Assert.False(v.Activo(b), b);
                }
            }
            finally { servidor.Kill(); }
        }

        [Fact]
        public void InstalaLaVersionNuevaYSeCierra()
        {
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Uuid())).FullName;
            // Minimum 0.4.0 only announces 0.4.3. Pressing btnNueva and confirming makes the
            // window close itself and log that the download was verified.
            Process servidor = Servidor("0.4.0");
            try
            {
                using (var v = new Ventana())
                {
                    Ventana.Esperar(delegate { return v.Visible("pnlNueva"); }, "el aviso de versión nueva");
                    v.Pulsar("btnNueva");
                    v.Responder("Yes", "Sí");
                    Ventana.Esperar(delegate { return v.En(delegate { return v.Form.IsDisposed; }); }, "el programa cerrado");
                    // The test takes instalador.log in the current directory as the sign that the
                    // installer ran.
                    Ventana.Esperar(delegate { return File.Exists("instalador.log"); }, "el instalador");
                    // registro.log sits in the parent of the backup folder.
                    Assert.Contains("Descarga verificada. Instalando", File.ReadAllText(Path.Combine(Ventana.CarpetaCopias, "..", "registro.log")));
                }
            }
            finally { servidor.Kill(); }
        }

        [Fact]
        public void AbreLaCarpetaDeCopias()
        {
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Uuid())).FullName;
            using (var v = new Ventana())
            {
                v.Pulsar("btnCopias");
                // Waits for explorador.log in the current directory to mention the backup folder
                // path.
                Ventana.Esperar(delegate { return File.Exists("explorador.log") && File.ReadAllText("explorador.log").Contains(Ventana.CarpetaCopias); }, "explorer.exe");
            }
        }
    }
}
