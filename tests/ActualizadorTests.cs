/*
 * Tests Actualizador's version query and installer download against an HttpListener started on the
 * scheme, host and port of the configured UrlVersiones. A background thread answers /version.xml
 * with the current descripcion and every other path with a fixed pseudo-random installer. Because
 * descripcion is read on each request, a test can change it mid-test and the next Consultar sees
 * the change. xUnit builds a new instance for each test, so the constructor starts a fresh
 * listener and Dispose closes it, which also ends the serving thread.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace NorroBex.Tests
{
    // Consultar y Descargar contra un servidor de versiones en localhost que arranca la prueba,
    // en la dirección de tests/App.config.
    public class ActualizadorTests : IDisposable
    {
        readonly HttpListener servidor = new HttpListener();
        /// <summary>
        /// 300 KiB of data; Descargar_CompruebaElSha256 expects more than two progress reports at
        /// this size.
        /// </summary>
        readonly byte[] instalador = new byte[300 * 1024];
        readonly string raiz, sha;
        string descripcion;

        public ActualizadorTests()
        {
            // Seed 1 gives the same installer bytes on every run, and sha is their SHA-256 as
            // lowercase hex without dashes, the form the description carries.
            new Random(1).NextBytes(instalador);
            using (SHA256 h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(instalador)).Replace("-", "").ToLowerInvariant();
            // GetLeftPart(Authority) keeps only scheme, host and port. The trailing slash is
            // required for an HttpListener prefix, and it also joins the installer file name in
            // Descripcion.
            raiz = new Uri(ConfigurationManager.AppSettings["UrlVersiones"]).GetLeftPart(UriPartial.Authority) + "/";
            descripcion = Descripcion("<notas>Corrige el año en las copias.</notas>", sha);
            servidor.Prefixes.Add(raiz);
            servidor.Start();
            new Thread(Atender) { IsBackground = true }.Start();
        }

        string Descripcion(string notas, string sha256)
        {
            // Publishes version 0.4.3 with minimum 0.4.0. notas is inserted as raw XML, so passing
            // "" leaves the element out entirely. The installer URL points back at this listener.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><actualizacion><version>0.4.3</version><minima>0.4.0</minima>" +
                notas + "<instalador sha256=\"" + sha256 + "\">" + raiz + "Instalador.exe</instalador></actualizacion>";
        }

        void Atender()
        {
            try
            {
                // GetContext blocks until the next request arrives.
                while (true)
                {
                    HttpListenerContext c = servidor.GetContext();
                    byte[] cuerpo = c.Request.Url.AbsolutePath == "/version.xml" ? Encoding.UTF8.GetBytes(descripcion) : instalador;
                    // Setting ContentLength64 before writing sends the body with a fixed length
                    // instead of chunked.
                    c.Response.ContentLength64 = cuerpo.Length;
                    c.Response.OutputStream.Write(cuerpo, 0, cuerpo.Length);
                    c.Response.Close();
                }
            }
            catch (Exception) { }   // servidor cerrado
        }

        /// <summary>
        /// Closing the listener makes the pending GetContext throw, which ends Atender through its
        /// catch.
        /// </summary>
        public void Dispose() { servidor.Close(); }

        [Fact]
        public void Consultar_LeeLaDescripcion()
        {
            InfoVersion info = Actualizador.Consultar();
            Assert.Equal(new Version(0, 4, 3), info.Version);
            Assert.Equal(new Version(0, 4, 0), info.Minima);
            Assert.Equal("Corrige el año en las copias.", info.Notas);
            Assert.Equal(raiz + "Instalador.exe", info.Url);
            Assert.Equal(sha, info.Sha256);
            // Without <notas>, Notas is "".
            descripcion = Descripcion("", sha);
            Assert.Equal("", Actualizador.Consultar().Notas);
        }

        [Fact]
        public void Descargar_CompruebaElSha256()
        {
            List<int> progreso = new List<int>();
            // progreso.Add collects every percentage that Descargar reports.
            string archivo = Actualizador.Descargar(Actualizador.Consultar(), progreso.Add);
            Assert.Equal(100, progreso[progreso.Count - 1]);
            Assert.True(progreso.Count > 2);
            Assert.Equal(instalador, File.ReadAllBytes(archivo));
            // A wrong SHA-256 throws and deletes the file (same name as the good one above).
            descripcion = Descripcion("", new string('0', 64));
            Exception e = Assert.ThrowsAny<Exception>(delegate { Actualizador.Descargar(Actualizador.Consultar(), delegate { }); });
            Assert.Contains("SHA-256", e.Message);
            Assert.False(File.Exists(archivo));
        }
    }
}
