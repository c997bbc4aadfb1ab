/*
 * Checks an XML description published on a server for a newer release, downloads the installer it
 * names and launches it. Consultar reads the address from appSettings and fills an InfoVersion.
 * Descargar takes that InfoVersion, streams the installer into a temporary folder while reporting
 * percentages, then compares the file's SHA-256 with the published one. Instalar starts the file
 * that Descargar returned, so the calls go in that order.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Xml;

namespace NorroBex
{
    // Descripción de la versión más reciente publicada en el servidor.
    public class InfoVersion
    {
        public Version Version;
        public Version Minima;
        public string Notas = "";
        public string Url;
        /// <summary>
        /// Expected hex digest, compared without regard to case. GetAttribute gives an empty string
        /// when the attribute is absent, so every download then fails the check.
        /// </summary>
        public string Sha256;
    }

    // Comprueba, descarga e instala versiones nuevas del programa.
    public static class Actualizador
    {
        // Dirección de la descripción XML (App.config, appSettings).
        const string ClaveUrl = "UrlVersiones";

        /// <summary>
        /// Parses a dotted string such as "0.4.3" into a new Version on each read.
        /// </summary>
        public static Version Actual { get { return new Version(MainForm.AppVersion); } }

        // <actualizacion>
        //   <version>0.4.3</version> <minima>0.4.0</minima> <notas>…</notas>
        //   <instalador sha256="…">http://…/Instalador.exe</instalador>
        // </actualizacion>
        public static InfoVersion Consultar()
        {
            XmlDocument doc = new XmlDocument();
            using (WebClient web = new WebClient())
                doc.Load(new MemoryStream(web.DownloadData(ConfigurationManager.AppSettings[ClaveUrl])));
            XmlElement raiz = doc.DocumentElement;
            XmlElement instalador = (XmlElement)raiz.SelectSingleNode("instalador");
            XmlNode notas = raiz.SelectSingleNode("notas");
            // A missing element throws here, which the caller logs.
            InfoVersion info = new InfoVersion();
            // Trim tolerates whitespace around the number, so " 0.4.3 " gives 0.4.3. Text that is
            // not a version throws.
            info.Version = new Version(raiz.SelectSingleNode("version").InnerText.Trim());
            info.Minima  = new Version(raiz.SelectSingleNode("minima").InnerText.Trim());
            // Only notas is optional; the other three elements must exist.
            info.Notas   = notas != null ? notas.InnerText.Trim() : "";
            info.Url     = instalador.InnerText.Trim();
            info.Sha256  = instalador.GetAttribute("sha256").Trim();
            return info;
        }

        // Descarga el instalador a una carpeta temporal y comprueba su SHA-256.
        public static string Descargar(InfoVersion info, Action<int> progreso)
        {
            string carpeta = Path.Combine(Path.GetTempPath(), "Configurador selroVioESC");
            Directory.CreateDirectory(carpeta);
            // The file takes its name from the last segment of the URL path, so …/Instalador.exe
            // becomes Instalador.exe. FileMode.Create overwrites an earlier download.
            string archivo = Path.Combine(carpeta, Path.GetFileName(new Uri(info.Url).LocalPath));
            WebRequest peticion = WebRequest.Create(info.Url);
            using (WebResponse respuesta = peticion.GetResponse())
            using (Stream entrada = respuesta.GetResponseStream())
            using (FileStream salida = new FileStream(archivo, FileMode.Create))
            {
                // ContentLength is -1 when the server sends no length.
                long total = respuesta.ContentLength, leidos = 0;
                int ultimo = -1;
                byte[] buf = new byte[64 * 1024];
                int n;
                while ((n = entrada.Read(buf, 0, buf.Length)) > 0)
                {
                    salida.Write(buf, 0, n);
                    leidos += n;
                    // Without a Content-Length only 0 and the final 100 are reported.
                    int p = total > 0 ? (int)(leidos * 100 / total) : 0;
                    if (p != ultimo && p < 100) { progreso(p); ultimo = p; }
                }
            }
            progreso(100);
            string sha;
            using (SHA256 h = SHA256.Create())
            using (FileStream f = File.OpenRead(archivo))
                sha = BitConverter.ToString(h.ComputeHash(f)).Replace("-", "");
            if (!string.Equals(sha, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // The mismatching file is deleted before the exception, so it cannot be launched.
                File.Delete(archivo);
                throw new Exception("El instalador descargado no coincide con el publicado (SHA-256 distinto).");
            }
            return archivo;
        }

        // Arranca el instalador y vuelve; MainForm se cierra a continuación.
        public static void Instalar(string archivo)
        {
            // Returns without waiting for the installer.
            Process.Start(archivo);
        }
    }
}
