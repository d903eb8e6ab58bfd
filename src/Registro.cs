/*
 * Appends timestamped lines to instalador.log under the user's roaming application-data folder.
 * The lock keeps writes from this process in order, and every error is swallowed so that logging
 * never interrupts its caller.
 */
using System;
using System.IO;

namespace MagoInstalador
{
    static class Registro
    {
        static readonly object trava = new object();
        public static void Log(string msg)
        {
            try
            {
                var pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Programa.NOME);
                Directory.CreateDirectory(pasta);
                lock (trava)
                    File.AppendAllText(Path.Combine(pasta, "instalador.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + "\r\n");
            }
            catch { }
        }
    }
}
