/*
 * Starts stubs/esc.py with python3 in a new temporary folder for each test and makes that folder
 * the current directory. Files read by relative name, such as the dispositivos.txt device table,
 * then resolve there. The constructor waits until that table lists the assigned port. Disposing
 * sends SIGTERM and waits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NorroBex.Tests
{
    // Enchufa un ESC simulado (stubs/esc.py) en una carpeta de trabajo nueva, que pasa a ser la actual.
    public class EscSimulado : IDisposable
    {
        /// <summary>
        /// Interlocked.Increment gives COM20 first, then COM21 and so on, distinct even across
        /// threads.
        /// </summary>
        static int siguiente = 19;
        readonly Process proc;
        public string Puerto { get; private set; }
        public string Carpeta { get; private set; }

        public EscSimulado(params string[] args)
        {
            Puerto = "COM" + Interlocked.Increment(ref siguiente);
            Carpeta = Path.Combine(Path.GetTempPath(), "esc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Carpeta);
            // This changes the current directory of the whole test process, so each new instance
            // moves it again.
            Environment.CurrentDirectory = Carpeta;
            string arg = "\"" + Path.Combine(Raiz(), "stubs", "esc.py") + "\" --puerto " + Puerto;
            foreach (string a in args) arg += " \"" + a + "\"";
            proc = Process.Start(new ProcessStartInfo("python3", arg) { UseShellExecute = false, WorkingDirectory = Carpeta });
            string tabla = Path.Combine(Carpeta, "dispositivos.txt");
            // Up to 100 checks 50 ms apart, about 5 s, stopping early if python has exited.
            for (int i = 0; i < 100; i++)
            {
                if (File.Exists(tabla) && File.ReadAllText(tabla).Contains("(" + Puerto + ")")) return;
                if (proc.HasExited) break;
                Thread.Sleep(50);
            }
            // Stops the process before throwing.
            Dispose();
            throw new Exception("El ESC simulado no arranca en " + Puerto);
        }

        // Carpeta del repositorio: la primera hacia arriba que tiene stubs/esc.py.
        public static string Raiz()
        {
            // LocalPath turns the CodeBase URI into a path. The result is null if no ancestor
            // holds the script.
            string d = Path.GetDirectoryName(new Uri(typeof(EscSimulado).Assembly.CodeBase).LocalPath);
            while (d != null && !File.Exists(Path.Combine(d, "stubs", "esc.py"))) d = Path.GetDirectoryName(d);
            return d;
        }

        // Como desenchufar el USB: SIGTERM (Process.Kill de Mono manda SIGKILL) y espera.
        public void Desenchufar()
        {
            if (proc.HasExited) return;
            Process.Start("kill", "-TERM " + proc.Id).WaitForExit();
            // The kill command's WaitForExit only waits for kill itself; this waits up to 5 s for
            // the ESC.
            proc.WaitForExit(5000);
        }

        public void Dispose() { Desenchufar(); }
    }
}
