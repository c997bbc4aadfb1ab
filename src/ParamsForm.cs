using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace NorroBex
{
    // Parámetros leídos del ESC (motor y mando), junto a los de fábrica si el modelo es conocido.
    public class ParamsForm : Form
    {
        static readonly Color Grafito = Color.FromArgb(43, 47, 51);

        readonly ListView lvParametros;

        /// <summary>
        /// refMotor and refMando are null for an ESC that is not a known model; mando is null when
        /// its config could not be read. giroRef is the factory direction, or null.
        /// </summary>
        public ParamsForm(string nombre, Dictionary<string, double> motor, Dictionary<string, double> mando,
                          Dictionary<string, double> refMotor, Dictionary<string, double> refMando,
                          string giro, string giroRef, Icon icon)
        {
            Text = "Parámetros — " + nombre;
            Font = new Font("Segoe UI", 10F);
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(660, 640);
            MinimumSize = new Size(520, 420);
            BackColor = Color.White;
            MinimizeBox = false;
            ShowInTaskbar = false;
            if (icon != null) Icon = icon;

            var titulo = new Label
            {
                Text = nombre, ForeColor = Color.White, BackColor = Grafito,
                Font = new Font("Segoe UI Semibold", 14F), Dock = DockStyle.Top, Height = 56,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(16, 0, 0, 0)
            };

            var lblGiro = new Label
            {
                Text = "Sentido de giro: " + giro + (giroRef != null ? "     (de fábrica: " + giroRef + ")" : ""),
                Dock = DockStyle.Top, Height = 36, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(16, 0, 0, 0), Font = new Font("Segoe UI Semibold", 10F)
            };

            lvParametros = new ListView
            {
                Name = "lvParametros", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
                GridLines = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, MultiSelect = false
            };
            lvParametros.Columns.Add("Parámetro", 330);
            lvParametros.Columns.Add("Valor", 120, HorizontalAlignment.Right);
            bool conReferencia = refMotor != null || refMando != null;
            // Without a factory reference the third column is left out.
            if (conReferencia) lvParametros.Columns.Add("De fábrica", 120, HorizontalAlignment.Right);
            var grpMotor = new ListViewGroup("motor", "Motor");
            var grpMando = new ListViewGroup("mando", "Mando");
            lvParametros.Groups.Add(grpMotor);
            lvParametros.Groups.Add(grpMando);
            lvParametros.BeginUpdate();
            Filas(grpMotor, motor, refMotor);
            if (mando != null) Filas(grpMando, mando, refMando);
            lvParametros.EndUpdate();

            var lblMando = new Label
            {
                Text = "No se ha podido leer la configuración del mando.",
                Dock = DockStyle.Bottom, Height = 30, TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.DimGray, Visible = mando == null
            };

            var relleno = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 4, 16, 0) };
            relleno.Controls.Add(lvParametros);
            relleno.Controls.Add(lblMando);

            var pie = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 64, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(12, 10, 12, 0)
            };
            var btnCerrar = new Button { Text = "Cerrar", Width = 110, Height = 40, DialogResult = DialogResult.OK };
            pie.Controls.Add(btnCerrar);
            AcceptButton = btnCerrar;
            CancelButton = btnCerrar;

            // Docking runs from the last added control to the first: titulo and lblGiro on
            // top, pie at the bottom, and relleno takes the rest.
            Controls.Add(relleno);
            Controls.Add(pie);
            Controls.Add(lblGiro);
            Controls.Add(titulo);
        }

        // Una fila por campo. Firebrick marca el valor que no coincide con el de fábrica.
        void Filas(ListViewGroup grupo, Dictionary<string, double> valores, Dictionary<string, double> fabrica)
        {
            foreach (KeyValuePair<string, double> kv in valores)
            {
                double f = 0;
                bool conRef = fabrica != null && fabrica.TryGetValue(kv.Key, out f);
                var it = new ListViewItem(new[] { kv.Key, Texto(kv.Value), conRef ? Texto(f) : "" }, grupo);
                if (conRef && !Layout502.Same(kv.Value, f)) it.ForeColor = Color.Firebrick;
                lvParametros.Items.Add(it);
            }
        }

        // G6 con la cultura actual, como el resto del programa.
        static string Texto(double v) { return v.ToString("G6"); }
    }
}
