/*
 * Runs MainForm on one shared STA thread with its own message loop and lets tests act on it as a
 * user would. En marshals any read onto that thread, Pulsar and Responder click asynchronously so
 * modal dialogs can open, and Esperar polls a condition until a deadline passes. Private fields of
 * MainForm are read by reflection, by name. The assembly attribute turns off parallel test runs,
 * because every window shares that thread and dialogs are searched among all open forms.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorroBex.Tests
{
    // MainForm abierta en un hilo de interfaz, como la arranca Program.Main, y manejada como un usuario.
    public class Ventana : IDisposable
    {
        static Control ancla;   // un solo hilo STA para todas las ventanas de las pruebas

        public readonly MainForm Form;

        public Ventana()
        {
            if (ancla == null)
            {
                var listo = new ManualResetEvent(false);
                // CreateControl gives ancla a handle on the new thread before listo is set, so
                // Invoke and BeginInvoke on it run there. Application.Run without a form keeps the
                // loop going until the background thread ends with the process.
                var hilo = new Thread(delegate () { ancla = new Control(); ancla.CreateControl(); listo.Set(); Application.Run(); });
                hilo.IsBackground = true;
                hilo.SetApartmentState(ApartmentState.STA);
                hilo.Start();
                listo.WaitOne();
            }
            // The form is created and shown on the UI thread, so its controls belong to that
            // thread.
            Form = En(delegate { var f = new MainForm(); f.Show(); return f; });
        }

        /// <summary>
        /// Invoke blocks until f has run on the UI thread and then returns its result.
        /// </summary>
        public T En<T>(Func<T> f) { return (T)ancla.Invoke(f); }

        public static string CarpetaCopias
        {
            // Reads MainForm's private static CarpetaCopias field; the string must match the
            // field's name.
            get { return (string)typeof(MainForm).GetField("CarpetaCopias", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        }

        public T Campo<T>(string nombre)
        {
            // Only reads the field. Properties of the returned control must be read through En, as
            // Texto, Activo and Visible do.
            return (T)typeof(MainForm).GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public string Texto(string control) { return En(delegate { return Campo<Control>(control).Text; }); }
        public bool Activo(string control) { return En(delegate { return Campo<Control>(control).Enabled; }); }
        public bool Visible(string control) { return En(delegate { return Campo<Control>(control).Visible; }); }
        public string Log { get { return Texto("txtLog"); } }

        // Asíncrono, como un clic: el botón puede abrir un diálogo modal.
        public void Pulsar(string boton)
        {
            Esperar(delegate { return Activo(boton); }, boton + " activo");
            // BeginInvoke returns at once, whereas Invoke would wait until any modal dialog opened
            // by the click is closed.
            ancla.BeginInvoke(new Action(delegate { Campo<Button>(boton).PerformClick(); }));
        }

        // Pulsa el botón de un diálogo abierto (MessageBox, ParamsForm...).
        public void Responder(params string[] textos)
        {
            Button b = null;
            // The texts are alternatives for the same button, such as Yes and Sí, so either
            // language of the standard dialog buttons is matched.
            Esperar(delegate { return (b = En(delegate { return Boton(textos); })) != null; }, "un diálogo con " + textos[0]);
            ancla.BeginInvoke(new Action(delegate { b.PerformClick(); }));
            // The dialog counts as closed once a search no longer finds that same button.
            Esperar(delegate { return En(delegate { return Boton(textos) != b; }); }, "el diálogo cerrado");
        }

        // Escribe el fichero en el diálogo de abrir que esté a la vista y lo acepta.
        public void Elegir(string fichero)
        {
            ComboBox nombre = null;
            Esperar(delegate
            {
                return (nombre = En(delegate
                {
                    foreach (Form f in Application.OpenForms)
                        foreach (Control c in Todos(f))
                            if (c is ComboBox && ((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDown) return (ComboBox)c;
                    return null;
                })) != null;
            }, "el diálogo de abrir");
            En(delegate { nombre.Text = fichero; return 0; });
            Responder("Open", "Abrir");
        }

        Button Boton(string[] textos)
        {
            foreach (Form f in Application.OpenForms)
                if (f != Form)
                    foreach (Control c in Todos(f))
                        if (c is Button && Array.IndexOf(textos, c.Text.Replace("&", "")) >= 0) return (Button)c;
            return null;
        }

        public static IEnumerable<Control> Todos(Control padre)
        {
            foreach (Control c in padre.Controls)
            {
                yield return c;
                // Goes depth-first, yielding each control before its children.
                foreach (Control h in Todos(c)) yield return h;
            }
        }

        public static void Esperar(Func<bool> condicion, string que, int ms = 20000)
        {
            var fin = DateTime.Now.AddMilliseconds(ms);
            while (!condicion())
            {
                // Once the deadline passes, fails with "No llegó" plus what was awaited; until
                // then checks again every 100 ms, with a default of 20 s.
                Assert.True(DateTime.Now < fin, "No llegó: " + que);
                Thread.Sleep(100);
            }
        }

        public void EsperarLog(string texto) { Esperar(delegate { return Log.Contains(texto); }, texto); }

        // Como el usuario: espera a que acabe la operación en curso y cierra la ventana.
        public void Dispose()
        {
            // Waits at most 100 × 100 ms = 10 s while the form's private ocupado flag is set. It
            // then closes the form asynchronously and waits until the form is disposed.
            for (int i = 0; i < 100 && En(delegate { return !Form.IsDisposed && Campo<bool>("ocupado"); }); i++) Thread.Sleep(100);
            ancla.BeginInvoke(new Action(delegate { if (!Form.IsDisposed) Form.Close(); }));
            Esperar(delegate { return En(delegate { return Form.IsDisposed; }); }, "la ventana cerrada");
        }
    }
}
