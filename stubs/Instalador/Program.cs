using System;
using System.IO;

namespace NorroBex
{
    // Stand-in for the program's installer: only records in instalador.log (current
    // folder) that it ran, when, and with which arguments.
    static class Instalador
    {
        static void Main(string[] args)
        {
            File.AppendAllText("instalador.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                " Instalador ejecutado; argumentos: " + string.Join(" ", args) + Environment.NewLine);
        }
    }
}
