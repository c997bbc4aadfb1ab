/*
 * Builds the main window that finds a USB-connected speed controller (ESC), reads its
 * configuration and makes the few changes allowed on it. A 1.5 s timer calls Detectar, which
 * connects to the first port that EscPort.FindEscPorts reports and reads the firmware version.
 * Only on firmware 5.2 does it read the motor configuration, identify it with Catalogo and save
 * backups. Each user action (invert direction, apply pending factory settings, program a model,
 * restore a backup, view parameters) runs through Ejecutar, which sets the shared ocupado flag.
 * Writing actions check that the motor is stopped, re-read the ESC, ask for confirmation, save a
 * backup, write, read back and compare. ActualizarBotones derives every control's state from esc,
 * fw, ident, pendientes, ocupado and obsoleta, so it must run after any of them changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NorroBex
{
    // Ventana principal. Un solo modelo a la vez; los controles que no aplican se ocultan.
    public class MainForm : Form
    {
        /// <summary>
        /// Shown in the title and in log lines. The new-version check compares Actualizador.Actual,
        /// not this string.
        /// </summary>
        public const string AppVersion = "0.4.2";

        /// <summary>
        /// Naranja is the colour of enabled action buttons and of the model label when the ESC is
        /// unprogrammed. Verde marks a detected ESC and a recognised model.
        /// </summary>
        static readonly Color Naranja = Color.FromArgb(242, 107, 29);
        static readonly Color Grafito = Color.FromArgb(43, 47, 51);
        static readonly Color Verde   = Color.FromArgb(30, 142, 62);

        /// <summary>
        /// Data folder under the user's Personal (Documents) folder. It holds registro.log and the
        /// Copias backup subfolder, and each writer creates it on demand.
        /// </summary>
        static readonly string CarpetaDatos =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Configurador selroVioESC");
        static readonly string CarpetaCopias = Path.Combine(CarpetaDatos, "Copias");

        // Si el motor está girando por encima de esta cifra, no se escribe nada.
        const double MaxRpmParaEscribir = 100;

        readonly Label lblDeteccion, lblFw, lblVoltaje, lblModelo, lblGiro;
        readonly Label lblProgramar;
        readonly ComboBox cboModelo;
        readonly Button btnProgramar, btnInvertir, btnRestaurar, btnCopias, btnParametros, btnActualizar;
        readonly GroupBox grpProgramar, grpActualizar;
        /// <summary>
        /// Motor field names returned by Catalogo.Pendientes for the identified model. LeerEstado
        /// replaces the list on every read and leaves it empty for any state other than Modelo. A
        /// non-empty list shows the update group, and AplicarAjustes uses the names as keys into
        /// the model's Motor values.
        /// </summary>
        List<string> pendientes = new List<string>();
        readonly TextBox txtLog;
        readonly System.Windows.Forms.Timer timer;

        /// <summary>
        /// Open port, or null while nothing is connected. fw, ident and defectoFw describe that
        /// port, and Desconectar clears them together with it.
        /// </summary>
        EscPort esc;
        FwInfo fw;
        Identificacion ident;
        /// <summary>
        /// Firmware default motor configuration, decoded at connect time. It is null if it fails
        /// validation. It is passed to every Catalogo.Identificar call.
        /// </summary>
        Dictionary<string, double> defectoFw;
        /// <summary>
        /// ocupado is true while an operation runs; it blocks polling, closing and the write
        /// buttons. buscando stops a timer tick from starting Detectar while an earlier call is
        /// still awaiting. obsoleta disables writes but keeps reading allowed.
        /// </summary>
        bool ocupado, buscando, obsoleta;
        InfoVersion nuevaVersion;
        readonly Panel pnlNueva;
        readonly Label lblNueva;
        readonly Button btnNueva;
        /// <summary>
        /// Last "not responding" message logged, so a device that keeps failing on every poll is
        /// logged only once. It is reset on a successful connect and when no ports are found.
        /// </summary>
        string ultimoAvisoDeteccion;

        public MainForm()
        {
            Text = "Configurador selroVioESC " + AppVersion;
            Font = new Font("Segoe UI", 10F);
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(640, 740);
            MinimumSize = new Size(600, 680);
            BackColor = Color.White;
            try
            {
                // A missing or unreadable icon resource only leaves the default icon, because
                // every exception is swallowed.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("selrovio.ico"))
                    if (s != null) Icon = new Icon(s);
            }
            catch (Exception) { }

            var banner = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Grafito };
            // Logotipo: fondo blanco.
            var logo = new PictureBox { Dock = DockStyle.Left, Width = 200, SizeMode = PictureBoxSizeMode.Zoom,
                                        BackColor = Color.White, Padding = new Padding(6) };
            try
            {
                // The image is copied into a new Bitmap, so the logo no longer depends on the
                // resource stream that the using block disposes.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo_header.png"))
                    if (s != null) using (Image img = Image.FromStream(s)) logo.Image = new Bitmap(img);
            }
            catch (Exception) { }
            var titulo = new Label
            {
                Text = "Configurador de controladores selroVioESC", ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 14F), Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(16, 0, 0, 0)
            };
            // Docked controls added later are laid out first. The logo therefore takes its 200 px
            // on the left and the title fills the rest.
            banner.Controls.Add(titulo);
            banner.Controls.Add(logo);

            lblDeteccion = new Label
            {
                Dock = DockStyle.Top, Height = 48, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(18, 0, 0, 0), Font = new Font("Segoe UI Semibold", 12F)
            };

            var grp = new GroupBox
            {
                Text = "Controlador", Dock = DockStyle.Top, Height = 150,
                Padding = new Padding(12)
            };
            // Two columns: a fixed 170 px caption column and a value column that takes the
            // remaining width. Rows are added by Fila.
            var tabla = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4 };
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            lblModelo  = Valor("—");
            lblModelo.Font  = new Font("Segoe UI Semibold", 10F);
            lblGiro    = Valor("—");
            lblGiro.Font    = new Font("Segoe UI Semibold", 10F);
            lblFw      = Valor("—");
            lblVoltaje = Valor("—");
            Fila(tabla, 0, "Modelo:",          lblModelo);
            Fila(tabla, 1, "Sentido de giro:", lblGiro);
            Fila(tabla, 2, "Batería:",         lblVoltaje);
            Fila(tabla, 3, "Firmware:",        lblFw);
            grp.Controls.Add(tabla);

            grpProgramar = new GroupBox
            {
                Text = "Programar modelo", Dock = DockStyle.Top, Height = 104,
                Padding = new Padding(12, 8, 12, 8)
            };
            lblProgramar = new Label
            {
                AutoSize = false, Location = new Point(14, 24), Size = new Size(600, 22),
                ForeColor = Color.DimGray
            };
            cboModelo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(14, 52), Width = 220
            };
            // Programar needs a selected model, so its enabled state is recomputed on every
            // selection change.
            cboModelo.SelectedIndexChanged += delegate { ActualizarBotones(); };
            btnProgramar = BotonNaranja("Programar", 150);
            btnProgramar.Location = new Point(244, 48);
            btnProgramar.Click += async delegate { await ProgramarModelo(); };
            grpProgramar.Controls.AddRange(new Control[] { lblProgramar, cboModelo, btnProgramar });

            grpActualizar = new GroupBox
            {
                Text = "Actualización disponible", Dock = DockStyle.Top, Height = 104,
                Padding = new Padding(12, 8, 12, 8)
            };
            var lblAct = new Label
            {
                AutoSize = false, Location = new Point(14, 24), Size = new Size(600, 22),
                ForeColor = Color.DimGray,
                Text = "Hay ajustes de fábrica nuevos para este modelo (protección de temperatura)."
            };
            btnActualizar = BotonNaranja("Actualizar", 150);
            btnActualizar.Location = new Point(14, 48);
            btnActualizar.Click += async delegate { await ActualizarAjustes(); };
            grpActualizar.Controls.AddRange(new Control[] { lblAct, btnActualizar });

            var pie = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, Height = 108, Padding = new Padding(12, 12, 12, 0)
            };
            btnParametros = new Button { Text = "Ver parámetros", Width = 160, Height = 40 };
            btnParametros.Click += async delegate { await VerParametros(); };
            btnInvertir = BotonNaranja("Invertir sentido de giro", 220);
            btnInvertir.Click += async delegate { await InvertirGiro(); };
            btnRestaurar = new Button { Text = "Restaurar una copia…", Width = 170, Height = 40 };
            btnRestaurar.Click += async delegate { await RestaurarCopia(); };
            btnCopias = new Button { Text = "Ver copias", Width = 110, Height = 40 };
            // The folder is created first so Explorer always opens an existing path. The path is
            // quoted because it contains spaces.
            btnCopias.Click += delegate
            {
                Directory.CreateDirectory(CarpetaCopias);
                System.Diagnostics.Process.Start("explorer.exe", "\"" + CarpetaCopias + "\"");
            };
            pie.Controls.AddRange(new Control[] { btnInvertir, btnParametros, btnRestaurar, btnCopias });

            txtLog = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = Color.FromArgb(245, 245, 245), Font = new Font("Consolas", 9F)
            };
            var relleno = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 8, 16, 16) };
            relleno.Controls.Add(txtLog);

            // The Fill panel is added first and the Top-docked controls after it. Docking places
            // the last-added Top control highest, so from the top down the order is: banner,
            // new-version bar, detection label, controller group, spacer, update group, program
            // group, buttons, log.
            Controls.Add(relleno);
            Controls.Add(pie);
            Controls.Add(grpProgramar);
            Controls.Add(grpActualizar);
            Controls.Add(new Panel { Dock = DockStyle.Top, Height = 6 });
            Controls.Add(grp);
            Controls.Add(lblDeteccion);

            pnlNueva = new Panel
            {
                Dock = DockStyle.Top, Height = 52, BackColor = Color.FromArgb(255, 241, 230),
                Visible = false, Padding = new Padding(16, 8, 16, 8)
            };
            btnNueva = BotonNaranja("Instalar", 120);
            btnNueva.Height = 34;
            btnNueva.Dock = DockStyle.Right;
            btnNueva.Click += async delegate { await InstalarNuevaVersion(); };
            lblNueva = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI Semibold", 9.5F)
            };
            pnlNueva.Controls.Add(lblNueva);
            pnlNueva.Controls.Add(btnNueva);
            Controls.Add(pnlNueva);

            Controls.Add(banner);

            // Items are Modelo objects. ProgramarModelo casts SelectedItem back to Modelo.
            foreach (Modelo m in Catalogo.Modelos) cboModelo.Items.Add(m);

            // Polls every 1500 ms. Detectar returns immediately while an operation or an earlier
            // detection is still running.
            timer = new System.Windows.Forms.Timer { Interval = 1500 };
            timer.Tick += async delegate { await Detectar(); };
            // The timer starts before the first detection. The version check is started without
            // awaiting so it runs alongside connecting and is only awaited at the end.
            Load += async delegate
            {
                Log("Configurador selroVioESC " + AppVersion + " (compatible con firmware 5.02).");
                Log("Conecte el ESC por USB. Las copias de seguridad se guardan en: " + CarpetaCopias);
                MostrarDesconectado();
                ActualizarBotones();
                timer.Start();
                Task version = ComprobarVersion();   // segundo plano; no bloquea la conexión
                await Detectar();
                await version;
            };
            // Closing is refused while ocupado so that a write to the ESC is never cut off.
            // Otherwise polling stops and the port is released.
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                if (ocupado) { MessageBox.Show(this, "Espere a que termine la operación en curso.", Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation); e.Cancel = true; return; }
                timer.Stop();
                if (esc != null) esc.Dispose();
            };
        }

        // ------------------------------------------------------------------ interfaz

        static Button BotonNaranja(string texto, int ancho)
        {
            var b = new Button
            {
                Text = texto, Width = ancho, Height = 40, BackColor = Naranja, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 10F)
            };
            b.FlatAppearance.BorderSize = 0;
            // The button shows grey while disabled and orange while enabled; it is created
            // enabled, so it starts orange.
            b.EnabledChanged += delegate { b.BackColor = b.Enabled ? Naranja : Color.Gainsboro; };
            return b;
        }

        static Label Valor(string t) { return new Label { Text = t, AutoSize = true, Anchor = AnchorStyles.Left }; }

        /// <summary>
        /// Each call appends a fixed 26 px row style, so rows must be added in order 0, 1, 2, 3 for
        /// styles and rows to line up.
        /// </summary>
        static void Fila(TableLayoutPanel t, int r, string k, Label v)
        {
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            t.Controls.Add(new Label { Text = k, AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.DimGray }, 0, r);
            t.Controls.Add(v, 1, r);
        }

        void Log(string msg)
        {
            // Log can be called off the UI thread. It then re-queues itself with BeginInvoke and
            // returns, so the text box is only touched on the UI thread.
            if (InvokeRequired) { BeginInvoke(new Action(delegate { Log(msg); })); return; }
            string linea = DateTime.Now.ToString("HH:mm:ss") + "  " + msg;
            txtLog.AppendText(linea + Environment.NewLine);
            try
            {
                // Also appended to registro.log with a date prefix. File errors are ignored so
                // logging can never make an operation fail.
                Directory.CreateDirectory(CarpetaDatos);
                File.AppendAllText(Path.Combine(CarpetaDatos, "registro.log"), DateTime.Now.ToString("yyyy-MM-dd ") + linea + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception) { }
        }

        // ------------------------------------------------------- comprobación de versión

        bool Compatible { get { return fw != null && fw.Major == 5 && fw.Minor == 2; } }

        /// <summary>
        /// conectado requires an open port, firmware 5.2 and an identification. Example: an
        /// unprogrammed ESC that is not busy or obsolete, with no model chosen, shows the program
        /// group with the combo enabled and Programar disabled; choosing a model enables it. Ver
        /// parámetros ignores obsoleta because it only reads.
        /// </summary>
        void ActualizarBotones()
        {
            bool conectado = esc != null && Compatible && ident != null;
            bool sinProgramar = conectado && ident.Estado == Estado.SinProgramar;
            bool libre = !ocupado && !obsoleta;
            btnInvertir.Enabled    = conectado && libre;
            btnRestaurar.Enabled   = conectado && libre;
            btnParametros.Enabled  = conectado && !ocupado;
            grpProgramar.Visible   = sinProgramar;
            cboModelo.Enabled      = sinProgramar && libre;
            btnProgramar.Enabled   = sinProgramar && libre && cboModelo.SelectedItem != null;
            // The update group appears only for a recognised model that has pending fields.
            bool conActualizacion = conectado && ident.Estado == Estado.Modelo && pendientes.Count > 0;
            grpActualizar.Visible  = conActualizacion;
            btnActualizar.Enabled  = conActualizacion && libre;
            btnNueva.Enabled       = nuevaVersion != null && !ocupado;
            UseWaitCursor = ocupado;
        }

        // Busca una versión nueva del programa solo (no bloquea la conexión con el ESC).
        async Task ComprobarVersion()
        {
            // The query runs on the thread pool. Any failure is logged and ends the check, leaving
            // the bar hidden and obsoleta false.
            InfoVersion info = null;
            try { info = await Task.Run(delegate { return Actualizador.Consultar(); }); }
            catch (Exception e) { Log("No se ha podido comprobar si hay una versión nueva del programa (" + e.Message + ")."); return; }
            if (info.Version <= Actualizador.Actual) { Log("El programa está al día (versión " + AppVersion + ")."); return; }
            nuevaVersion = info;
            // If the running version is below info.Minima, obsoleta is set and ActualizarBotones
            // disables every writing button from then on.
            obsoleta = Actualizador.Actual < info.Minima;
            lblNueva.Text = "Nueva versión del programa disponible: " + info.Version + (obsoleta ? ". Esta versión ya no puede modificar ESC: instale la nueva." : ".");
            lblNueva.ForeColor = obsoleta ? Color.Firebrick : Color.Black;
            pnlNueva.Visible = true;
            Log("Nueva versión del programa disponible: " + info.Version + (info.Notas.Length > 0 ? " — " + info.Notas : ""));
            if (obsoleta) Log("Esta versión del programa está obsoleta: solo puede leer el ESC hasta que instale la nueva.");
            ActualizarBotones();
        }

        async Task InstalarNuevaVersion()
        {
            // A snapshot of nuevaVersion, so the rest of the method works with one value.
            InfoVersion info = nuevaVersion;
            if (info == null) return;
            if (ocupado) { MessageBox.Show(this, "Espere a que termine la operación en curso.", Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation); return; }
            if (MessageBox.Show(this, "Se descargará e instalará la versión " + info.Version + " del programa." +
                    (info.Notas.Length > 0 ? "\n\nNovedades: " + info.Notas : "") + "\n\nEl programa se cerrará y volverá a abrirse solo. ¿Continuar?",
                    "Nueva versión del programa", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Marking the form busy blocks polling, other operations and closing while the
            // download runs.
            ocupado = true;
            ActualizarBotones();
            string archivo;
            try
            {
                Log("Descargando la versión " + info.Version + "…");
                // The progress callback is invoked from the download thread, so the label update
                // is marshalled to the UI thread.
                Action<int> progreso = delegate(int p) { BeginInvoke(new Action(delegate { lblNueva.Text = "Descargando versión " + info.Version + "… " + p + " %"; })); };
                archivo = await Task.Run(delegate { return Actualizador.Descargar(info, progreso); });
                Log("Descarga verificada. Instalando…");
            }
            catch (Exception e)
            {
                Log("ERROR al descargar la nueva versión: " + e.Message);
                lblNueva.Text = "Nueva versión del programa disponible: " + info.Version + ".";
                MessageBox.Show(this, "No se ha podido descargar la nueva versión:\n" + e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                ocupado = false;
                ActualizarBotones();
                return;
            }
            // A partir de aquí la operación ya no se puede parar a medias: cerramos el puerto y el programa.
            timer.Stop();
            // The port is released and polling stopped before the installer starts, because the
            // program closes right after.
            if (esc != null) { esc.Dispose(); esc = null; }
            Actualizador.Instalar(archivo);
            // ocupado must be false before Close, or the FormClosing handler would cancel the
            // close and show a warning.
            ocupado = false;
            Close();
        }

        void MostrarDesconectado()
        {
            // Only the labels are reset here. The connection fields are cleared by Desconectar.
            lblDeteccion.Text = "○  No se detecta ningún ESC. Conéctelo por USB.";
            lblDeteccion.ForeColor = Color.DimGray;
            lblModelo.Text = lblGiro.Text = lblVoltaje.Text = lblFw.Text = "—";
            lblModelo.ForeColor = lblFw.ForeColor = Color.Black;
        }

        // ------------------------------------------------------------- operaciones

        async Task Ejecutar(string nombre, Func<Task> accion)
        {
            // Wraps every ESC operation. It sets ocupado, runs the action, reports any exception
            // in the log and a message box, and always clears ocupado and refreshes the controls
            // in finally.
            ocupado = true; ActualizarBotones();
            try
            {
                try
                {
                    await accion();
                }
                catch (Exception e)
                {
                    Log("ERROR (" + nombre + "): " + e.Message);
                    // These three exception types are treated as a lost port. Dropping the
                    // connection lets the next timer tick detect and reconnect. Other errors, such
                    // as EscException, are only reported.
                    bool conexionPerdida = e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException;
                    if (conexionPerdida)
                    {
                        Log("Se ha perdido la conexión con el ESC.");
                        Desconectar();
                    }
                    MessageBox.Show(this, e.Message, nombre, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                ocupado = false;
                ActualizarBotones();
            }
        }

        void Desconectar()
        {
            // Clears all connection state together and refreshes the labels and controls.
            if (esc != null) esc.Dispose();
            esc = null;
            fw = null;
            ident = null;
            defectoFw = null;
            MostrarDesconectado();
            ActualizarBotones();
        }

        async Task Detectar()
        {
            // Skipped during an operation, so detection never talks to the port while it is being
            // written.
            if (ocupado || buscando) return;
            buscando = true;
            try
            {
                List<string> puertos = await Task.Run(delegate { return EscPort.FindEscPorts(); });
                // While connected, only the port's presence is checked. A disconnect is noticed
                // when its name disappears from the list.
                if (esc != null)
                {
                    if (!puertos.Contains(esc.PortName))
                    {
                        Log("ESC desconectado.");
                        Desconectar();
                    }
                    return;
                }
                if (puertos.Count == 0) { ultimoAvisoDeteccion = null; return; }
                // With several candidate ports, only the first is tried.
                await Conectar(puertos[0]);
            }
            finally
            {
                buscando = false;
            }
        }

        async Task Conectar(string puerto)
        {
            EscPort p = null;
            FwInfo version = null;
            try
            {
                // Opening the port and reading the firmware run on the thread pool. On failure the
                // partly opened port is disposed and the message is logged only if it differs from
                // the last one.
                p = await Task.Run(delegate { return new EscPort(puerto); });
                version = await Task.Run(delegate { return p.GetFwVersion(); });
            }
            catch (Exception e)
            {
                if (p != null) p.Dispose();
                string aviso = "Hay un dispositivo USB conectado pero no responde como ESC (" + e.Message + ")";
                if (aviso != ultimoAvisoDeteccion) Log(aviso);
                ultimoAvisoDeteccion = aviso;
                return;
            }
            ultimoAvisoDeteccion = null;
            esc = p;
            fw = version;
            lblDeteccion.Text = "●  ESC detectado";
            lblDeteccion.ForeColor = Verde;
            lblFw.Text = fw.Version;
            Log("ESC detectado: firmware " + fw.Version + ", ID " + fw.UuidHex);
            // An incompatible ESC stays assigned to esc, so polling does not retry it. Compatible
            // is false, so conectado stays false and every write control is disabled.
            if (!Compatible)
            {
                lblFw.Text += "  (no compatible)";
                lblFw.ForeColor = Color.Firebrick;
                Log("Este programa solo trabaja con firmware 5.02. No se cambiará nada en este ESC.");
                ActualizarBotones();
                return;
            }
            // The initial read runs through Ejecutar, so a bad configuration or a lost port is
            // reported and handled like any other operation.
            await Ejecutar("Leer ESC", LeerAlConectar);
        }

        async Task LeerAlConectar()
        {
            // Reads the firmware's default motor configuration and keeps it decoded only if it
            // validates against the motor layout and signature, then does the first read with
            // backups.
            byte[] defecto = await Task.Run(delegate { return esc.GetMcConfDefault(); });
            defectoFw = Layout502.Validate(defecto, Layout502.Motor, Layout502.MotorSignature) == null ? Layout502.Decode(defecto, Layout502.Motor) : null;
            await LeerEstado(true);
        }

        /// <summary>
        /// Reads live values and the motor configuration, validates the bytes, identifies the
        /// model, fills pendientes and the labels, and logs by state. With guardarCopia, it saves
        /// backups of the motor and (if valid) remote configuration. It returns the raw bytes so
        /// callers can modify them. After each write it is called again so that ident is fresh for
        /// the checks that follow.
        /// </summary>
        async Task<byte[]> LeerEstado(bool guardarCopia)
        {
            Values v = await Task.Run(delegate { return esc.GetValues(); });
            lblVoltaje.Text = v.Voltage.ToString("0.0") + " V   ·   temperatura " + v.TempFet.ToString("0") + " °C";
            byte[] conf = await Task.Run(delegate { return esc.GetMcConf(); });
            // Un ESC puede devolver una configuración que no encaja en el formato.
            // Con eso no se trabaja: no se lee nada y no se guarda copia.
            string inval = McConf502.Validate(conf);
            // Clearing ident makes conectado false once Ejecutar refreshes the controls, so no
            // write is possible on a configuration that fails validation.
            if (inval != null)
            {
                ident = null;
                lblModelo.Text = "desconocido";
                throw new EscException("La configuración del ESC no tiene el formato esperado (" + inval + "). No se modificará nada. Contacte con el SAT de jalteRix.");
            }
            var motor = Layout502.Decode(conf, Layout502.Motor);
            ident = Catalogo.Identificar(motor, defectoFw);
            // pendientes is reset to empty for any state other than Modelo.
            pendientes = ident.Estado == Estado.Modelo ? Catalogo.Pendientes(motor, ident.Modelo) : new List<string>();
            lblModelo.Text = ident.Texto;
            // Green for a recognised model, orange for unprogrammed, red for an unrecognised
            // configuration.
            lblModelo.ForeColor = ident.Estado == Estado.Modelo ? Verde : (ident.Estado == Estado.SinProgramar ? Naranja : Color.Firebrick);
            bool invertido = GiroInvertido(conf);
            lblGiro.Text = invertido ? "INVERTIDO" : "NORMAL";

            switch (ident.Estado)
            {
                case Estado.Modelo:
                    Log("Modelo instalado: " + ident.Modelo.Nombre + ". Sentido de giro: " + (invertido ? "invertido" : "normal") + ".");
                    if (pendientes.Count > 0) Log("Hay ajustes de fábrica nuevos para este modelo. Pulse «Actualizar».");
                    break;
                case Estado.SinProgramar:
                    Log("ESC sin programar. Elija el modelo en «Programar modelo».");
                    lblProgramar.Text = "Este ESC no tiene ningún modelo. Elija el modelo del motor conectado:";
                    break;
                default:
                    // For an unrecognised configuration, the fingerprint from Catalogo.HuellaTexto
                    // is logged as well.
                    Log("Configuración no reconocida: solo se permite invertir el giro. Contacte con el SAT de jalteRix.");
                    Log("Huella: " + Catalogo.HuellaTexto(motor));
                    break;
            }
            if (guardarCopia)
            {
                GuardarCopia(conf, "");
                byte[] app = await Task.Run(delegate { return esc.GetAppConf(); });
                // The remote configuration is backed up only if it passes validation. An invalid
                // one is skipped without error.
                if (Layout502.Validate(app, Layout502.App, Layout502.AppSignature) == null) GuardarCopia(app, "_mando");
            }
            ActualizarBotones();
            return conf;
        }

        // m_invert_direction (motor) es la única diferencia que se puede cambiar.
        bool GiroInvertido(byte[] motor)
        {
            // Reads the raw byte. For a recognised model the result is relative to the model's
            // factory value. Example: a model with m_invert_direction 1 and a byte of 1 gives
            // NORMAL; a byte of 0 gives INVERTIDO. Any other state reports the raw byte. The
            // result depends on ident, so call this after LeerEstado.
            bool invertido = motor[McConf502.OffsetInvertDirection] == 1;
            if (ident != null && ident.Estado == Estado.Modelo)
                return invertido != (ident.Modelo.Motor["m_invert_direction"] == 1);
            return invertido;
        }

        string GuardarCopia(byte[] conf, string sufijo)
        {
            Directory.CreateDirectory(CarpetaCopias);
            // The name starts with the firmware UUID, then a timestamp to the second and the
            // suffix. Restaurar relies on the UUID prefix to match copies to this ESC.
            string ruta = Path.Combine(CarpetaCopias, fw.UuidHex + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + sufijo + ".bin");
            File.WriteAllBytes(ruta, conf);
            Log("Copia de seguridad guardada: " + Path.GetFileName(ruta));
            return ruta;
        }

        async Task ComprobarMotorParado()
        {
            Values v = await Task.Run(delegate { return esc.GetValues(); });
            // Absolute value, so reverse rotation counts too. Example: -250 rpm exceeds 100 and
            // the write is refused.
            if (Math.Abs(v.Rpm) > MaxRpmParaEscribir)
                throw new EscException("El motor está girando. Párelo (acelerador a cero) antes de cambiar la configuración.");
        }

        /// <summary>
        /// Validates before sending, writes, reads back, validates again, then compares field by
        /// field. A read-back that fails validation is reported with a pointer to restoring a copy.
        /// </summary>
        async Task EscribirMotor(byte[] nueva)
        {
            // Doble check dentro del propio método: ningún botón puede colárselo.
            string inval = McConf502.Validate(nueva);
            if (inval != null) throw new EscException("Configuración no válida, no se envía (" + inval + ").");
            Log("Guardando configuración del motor… NO DESCONECTE EL USB.");
            await Task.Run(delegate { esc.SetMcConf(nueva); });
            byte[] leida = await Task.Run(delegate { return esc.GetMcConf(); });
            inval = McConf502.Validate(leida);
            if (inval != null) throw new EscException("Tras guardar, la configuración leída no es válida (" + inval + "). Use «Restaurar una copia».");
            Comparar(nueva, leida, Layout502.Motor, "motor");
        }

        async Task EscribirMando(byte[] nueva)
        {
            string inval = Layout502.Validate(nueva, Layout502.App, Layout502.AppSignature);
            if (inval != null) throw new EscException("Configuración del mando no válida, no se envía (" + inval + ").");
            Log("Guardando configuración del mando… NO DESCONECTE EL USB.");
            await Task.Run(delegate { esc.SetAppConf(nueva); });
            byte[] leida = await Task.Run(delegate { return esc.GetAppConf(); });
            inval = Layout502.Validate(leida, Layout502.App, Layout502.AppSignature);
            if (inval != null) throw new EscException("Tras guardar, la configuración del mando no es válida (" + inval + ").");
            Comparar(nueva, leida, Layout502.App, "mando");
        }

        // Verifica que el ESC tiene lo enviado. Las diferencias suelen ser límites del hardware.
        void Comparar(byte[] enviada, byte[] leida, Field[] layout, string que)
        {
            // Both byte arrays are decoded with the same layout, and keys whose values
            // Layout502.Same does not consider equal are collected. At most eight are listed,
            // formatted G5. Example: 12 differences log the count 12 and the first eight pairs.
            var a = Layout502.Decode(enviada, layout);
            var b = Layout502.Decode(leida, layout);
            var d = a.Keys.Where(delegate(string k) { return !Layout502.Same(a[k], b[k]); }).ToList();
            if (d.Count == 0) Log("Verificado: la configuración del " + que + " coincide con la enviada.");
            else Log("Aviso: el ESC ha ajustado " + d.Count + " valor(es) del " + que + ": " + string.Join("; ", d.Take(8).Select(delegate(string k) { return k + " " + a[k].ToString("G5") + "→" + b[k].ToString("G5"); })) + ". Normalmente son límites del hardware.");
        }

        async Task InvertirGiro()
        {
            // Runs the toggle inside Ejecutar, which keeps the form busy and reports any error.
            await Ejecutar("Invertir sentido de giro", delegate { return CambiarGiro(); });
        }

        async Task CambiarGiro()
        {
            // The motor-stopped check comes before any reading. The configuration is then re-read,
            // so the toggle applies to the ESC's current bytes rather than an earlier read.
            await ComprobarMotorParado();
            byte[] actual = await LeerEstado(false);
            bool antesInvertido = GiroInvertido(actual);
            string antes = antesInvertido ? "INVERTIDO" : "NORMAL";
            string despues = antesInvertido ? "NORMAL" : "INVERTIDO";
            if (MessageBox.Show(this, "El sentido de giro pasará de " + antes + " a " + despues + ".\n\nSe guardará antes una copia de seguridad. ¿Continuar?",
                    "Invertir sentido de giro", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            { Log("Cancelado por el usuario."); return; }

            GuardarCopia(actual, "_antes-de-invertir");
            byte[] nueva = (byte[])actual.Clone();
            // XOR with 1 toggles the stored 0 or 1. Every other byte stays as read.
            nueva[McConf502.OffsetInvertDirection] ^= 1;
            await EscribirMotor(nueva);
            // Re-reading refreshes the labels and identification after the change.
            await LeerEstado(false);
            Log("Hecho: sentido de giro " + despues.ToLower() + ".");
            MessageBox.Show(this, "Sentido de giro cambiado a " + despues + ".", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        async Task ActualizarAjustes()
        {
            // Runs the settings update inside Ejecutar, which keeps the form busy and reports any
            // error.
            await Ejecutar("Actualizar ajustes", delegate { return AplicarAjustes(); });
        }

        async Task AplicarAjustes()
        {
            await ComprobarMotorParado();
            byte[] actual = await LeerEstado(false);
            // The state is checked again after the fresh read. If the model or its pending fields
            // no longer apply, the method returns without asking.
            if (ident == null || ident.Estado != Estado.Modelo || pendientes.Count == 0) return;
            var modelo = ident.Modelo;
            if (MessageBox.Show(this, "Se actualizarán los ajustes de fábrica de «" + modelo.Nombre + "» (protección de temperatura).\n\nNo cambia el modelo ni el sentido de giro. Se guardará antes una copia de seguridad. ¿Continuar?",
                    "Actualizar ajustes", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            { Log("Cancelado por el usuario."); return; }
            GuardarCopia(actual, "_antes-de-actualizar");
            // Maps each pending field name to the model's factory value. Encode receives the
            // current bytes and only these values.
            var vals = pendientes.ToDictionary(delegate(string k) { return k; }, delegate(string k) { return modelo.Motor[k]; });
            await EscribirMotor(Layout502.Encode(actual, Layout502.Motor, vals));
            await LeerEstado(false);
            // After the write, the ESC must still identify as the same model id; otherwise an
            // error is raised.
            if (ident == null || ident.Estado != Estado.Modelo || ident.Modelo.Id != modelo.Id)
                throw new EscException("Tras actualizar, el ESC no se identifica como «" + modelo.Nombre + "». Use «Restaurar una copia» y contacte con el SAT.");
            Log("Hecho: ajustes de " + modelo.Nombre + " actualizados.");
            MessageBox.Show(this, "Ajustes actualizados.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        async Task VerParametros()
        {
            // The locals are filled inside the lambda. If the read fails, Ejecutar catches the
            // error, motor stays null and no window is opened. mando stays null when the remote
            // configuration fails validation.
            Dictionary<string, double> motor = null, mando = null;
            string giro = null;
            await Ejecutar("Ver parámetros", async delegate
            {
                byte[] conf = await LeerEstado(false);
                byte[] app = await Task.Run(delegate { return esc.GetAppConf(); });
                motor = Layout502.Decode(conf, Layout502.Motor);
                if (Layout502.Validate(app, Layout502.App, Layout502.AppSignature) == null) mando = Layout502.Decode(app, Layout502.App);
                giro = GiroInvertido(conf) ? "INVERTIDO" : "NORMAL";
            });
            if (motor == null) return;
            // Reference values are passed only for a recognised model. The expected direction is
            // NORMAL there, because GiroInvertido is relative to the model's factory value.
            bool conocido = ident != null && ident.Estado == Estado.Modelo;
            string nombre = conocido ? ident.Modelo.Nombre : (ident != null ? ident.Texto : "ESC");
            using (var f = new ParamsForm(nombre, motor, mando,
                    conocido ? ident.Modelo.Motor : null,
                    conocido ? Catalogo.Mando : null,
                    giro, conocido ? "NORMAL" : null, Icon))
                f.ShowDialog(this);
        }

        async Task ProgramarModelo()
        {
            // Does nothing without a selected model. The model is captured before Ejecutar runs.
            var m = cboModelo.SelectedItem as Modelo;
            if (m == null) return;
            await Ejecutar("Programar modelo", delegate { return Programar(m); });
        }

        async Task Programar(Modelo m)
        {
            // Refused unless a fresh read shows the ESC as unprogrammed. The confirmation defaults
            // to No.
            await ComprobarMotorParado();
            byte[] actual = await LeerEstado(false);
            if (ident == null || ident.Estado != Estado.SinProgramar)
                throw new EscException("Este ESC ya tiene un modelo instalado. Solo se puede programar un ESC sin programar.");
            if (MessageBox.Show(this, "Se programará este ESC como modelo «" + m.Nombre + "» (motor y mando).\n\nCompruebe que el motor conectado es un " + m.Nombre + ". Una vez programado, este ESC ya no se podrá cambiar a otro modelo.\n\n¿Continuar?",
                    "Programar modelo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            { Log("Cancelado por el usuario."); return; }

            // The remote configuration is read and validated before any backup or write. An
            // invalid one stops the operation with nothing changed.
            byte[] app = await Task.Run(delegate { return esc.GetAppConf(); });
            string inval = Layout502.Validate(app, Layout502.App, Layout502.AppSignature);
            if (inval != null) throw new EscException("La configuración del mando del ESC no tiene el formato esperado (" + inval + ").");

            GuardarCopia(actual, "_antes-de-programar");
            GuardarCopia(app, "_mando_antes-de-programar");
            // The remote configuration is written first, with the same Catalogo.Mando values for
            // every model, then the motor configuration with the chosen model's values.
            await EscribirMando(Layout502.Encode(app, Layout502.App, Catalogo.Mando));
            await EscribirMotor(Layout502.Encode(actual, Layout502.Motor, m.Motor));
            // The final read must identify the ESC as the chosen model id; otherwise an error is
            // raised.
            await LeerEstado(false);
            if (ident == null || ident.Estado != Estado.Modelo || ident.Modelo.Id != m.Id)
                throw new EscException("Tras programar, el ESC no se identifica como «" + m.Nombre + "». Contacte con el SAT de jalteRix.");
            Log("Hecho: ESC programado como " + m.Nombre + ".");
            MessageBox.Show(this, "ESC programado como «" + m.Nombre + "».", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        async Task RestaurarCopia()
        {
            string fichero;
            // The file is chosen outside Ejecutar. Cancelling the dialog leaves everything
            // untouched.
            using (var dlg = new OpenFileDialog())
            {
                Directory.CreateDirectory(CarpetaCopias);
                dlg.InitialDirectory = CarpetaCopias;
                dlg.Filter = "Copias de configuración (*.bin)|*.bin";
                dlg.Title = "Elija la copia a restaurar";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                fichero = dlg.FileName;
            }
            await Ejecutar("Restaurar copia", delegate { return Restaurar(fichero); });
        }

        async Task Restaurar(string fichero)
        {
            // A file that passes remote-configuration validation is treated as a remote copy.
            // Otherwise it must pass motor validation.
            byte[] datos = File.ReadAllBytes(fichero);
            string nombreFichero = Path.GetFileName(fichero);

            // Admite cualquier copia del ESC: la del motor y las del mando (*_mando.bin).
            bool esDelMando = Layout502.Validate(datos, Layout502.App, Layout502.AppSignature) == null;
            if (!esDelMando && McConf502.Validate(datos) != null) throw new EscException("El archivo no es una copia válida.");
            // The name must start with this ESC's firmware UUID, compared case-insensitively,
            // matching the naming used by GuardarCopia.
            if (!nombreFichero.StartsWith(fw.UuidHex, StringComparison.OrdinalIgnoreCase))
                throw new EscException("Esta copia es de otro ESC. Solo se pueden restaurar copias de este mismo ESC.");
            await ComprobarMotorParado();
            byte[] actual = await LeerEstado(false);

            if (!esDelMando)
            {
                // Una copia del motor nunca cambia el modelo: ni a SinProgramar ni a otro.
                var enFichero = Catalogo.Identificar(Layout502.Decode(datos, Layout502.Motor), defectoFw);
                // Allowed if the ESC is currently unprogrammed, or if both have the same state
                // and, for a recognised model, the same id. Example: the ESC holds model A and the
                // file model B, so the restore is refused; both unrecognised, so it is allowed.
                bool mismoModelo = ident.Estado == Estado.SinProgramar ||
                                   (ident.Estado == enFichero.Estado && (ident.Estado != Estado.Modelo || ident.Modelo.Id == enFichero.Modelo.Id));
                if (!mismoModelo)
                    throw new EscException("Esa copia es de «" + enFichero.Texto + "» y el ESC tiene «" + ident.Texto + "». No se puede cambiar de modelo.");
            }
            if (MessageBox.Show(this, "Se restaurará la copia " + nombreFichero + (esDelMando ? " (mando)" : "") + ". ¿Continuar?",
                    "Restaurar copia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            { Log("Cancelado por el usuario."); return; }
            // A remote copy is preceded by a fresh backup of the current remote configuration. A
            // motor copy is preceded by a backup of the motor bytes just read.
            if (esDelMando)
            {
                GuardarCopia(await Task.Run(delegate { return esc.GetAppConf(); }), "_mando_antes-de-restaurar");
                await EscribirMando(datos);
            }
            else
            {
                GuardarCopia(actual, "_antes-de-restaurar");
                await EscribirMotor(datos);
            }
            // The final read refreshes the labels and identification after the restore.
            await LeerEstado(false);
            Log("Copia restaurada.");
        }
    }
}
