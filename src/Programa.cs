using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace MagoInstalador
{
    static class Programa
    {
        public const string NOME = "BraveNex";
        public const string EXE_DO_APP = "BraveNex.exe";
        public const string EXE_DO_INSTALADOR = "Mago Instalador.exe";
        public const string CHAVE_DESINSTALAR =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BraveNex";

        /// <summary>
        /// Must end with "/", because paths such as "arquivos/" and "versao.json" are appended
        /// directly.
        /// </summary>
        public const string ORIGEM_PADRAO = "https://bravenex.com/pc/";

        public static string Origem = ORIGEM_PADRAO;

        public static bool Automatico;

        [STAThread]
        static int Main(string[] args)
        {
            // O servidor recusa protocolo antigo: sem isto a primeira conexão
            // falharia com "canal seguro", sem relação nenhuma com o que é.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

            var todos = new List<string>(args);

            // Caminho de onde baixar — default: o servidor de sempre. O app
            // passa o seu; a variável de ambiente cobre quem chama o
            // instalador direto.
            var onde = Opcao(todos, "--origem=") ?? Environment.GetEnvironmentVariable("MAGO_ATUALIZACAO_URL");
            if (!string.IsNullOrEmpty(onde))
                Origem = onde.EndsWith("/") ? onde : onde + "/";
            if (todos.Count >= 3 && todos[0] == "--atualizar")
            {
                // Modo silencioso: o app já baixou o pacote e pede para trocar
                // a instalação, feito a partir de uma cópia em %TEMP%.
                if (RodarDeFora(args)) return 0;

                // If the pid fails to parse it stays 0.
                int pid; int.TryParse(todos[1], out pid);
                if (!Atualizacao.Aplicar(pid, todos[2], todos.Contains("--reabrir")))
                    return 1;
                return 0;
            }

            Automatico = todos.Contains("--automatico");
            bool desinstalar = todos.Contains("--desinstalar");

            if (desinstalar && RodarDeFora(args))
                return 0;
            // The folder is taken from --pasta, then the registry, then the default under
            // LocalApplicationData.
            return AbrirJanela(desinstalar, Opcao(todos, "--pasta=") ?? PastaInstalada() ?? PastaPadrao());
        }

        // A janela fica num método à parte: o WPF só é carregado quando ela abre,
        // e os modos sem janela (--atualizar) rodam onde ele não existe.
        private static int AbrirJanela(bool desinstalar, string pasta)
        {
            var aplicacao = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            var janela = new JanelaDoMago(desinstalar, pasta);
            aplicacao.MainWindow = janela;
            janela.Show();
            return aplicacao.Run();
        }

        private static string Opcao(List<string> args, string prefixo)
        {
            foreach (var a in args)
            {
                // Only the first argument with the prefix counts.
                if (a.StartsWith(prefixo))
                    return a.Substring(prefixo.Length);
            }
            return null;
        }

        // Roda a CÓPIA do instalador que está na pasta temporária: apagar ou
        // trocar a própria pasta de instalação com o arquivo em uso não é
        // possível. "--pasta=" diz para ONDE a instalação vai; se não veio,
        // vale a pasta de onde este instalador foi aberto.
        private static bool RodarDeFora(string[] args)
        {
            var eu = Assembly.GetExecutingAssembly().Location;
            var temp = Path.GetTempPath();
            // Returning false when already inside TEMP stops the copy from relaunching itself
            // again and again.
            if (eu.StartsWith(temp, StringComparison.OrdinalIgnoreCase))
                return false;

            try
            {
                // The random 8-character suffix lets several copies exist side by side without
                // overwriting one another.
                var copia = Path.Combine(temp, "MagoInstalador-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                File.Copy(eu, copia, true);

                var argumentos = new StringBuilder();
                foreach (var a in args)
                    argumentos.Append(Aspas(a)).Append(' ');

                // The copy runs from TEMP, so without --pasta it would treat TEMP as the install
                // folder.
                if (!new List<string>(args).Exists(a => a.StartsWith("--pasta=")))
                    argumentos.Append(Aspas("--pasta=" + Path.GetDirectoryName(eu)));

                var psi = new ProcessStartInfo(copia, argumentos.ToString()) { UseShellExecute = false };
                Process.Start(psi);
                return true;
            }
            catch (Exception e)
            {
                Registro.Log("não deu pra rodar de fora: " + e.Message);
                return false;
            }
        }

        public static string Aspas(string s)
        {
            // Barras antes de uma aspa, e as do fim, vão dobradas: senão escapam a aspa.
            s = Regex.Replace(s, @"(\\*)""", @"$1$1\""");
            // Example: C:\dir\ becomes "C:\dir\\", and a\"b becomes "a\\\"b".
            return "\"" + Regex.Replace(s, @"(\\+)$", "$1$1") + "\"";
        }

        public static string PastaPadrao()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", NOME);
        }

        public static string PastaInstalada()
        {
            try
            {
                using (var chave = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CHAVE_DESINSTALAR))
                {
                    var pasta = chave == null ? null : chave.GetValue("InstallLocation") as string;
                    // An empty InstallLocation counts as no install, the same as a missing key.
                    return string.IsNullOrEmpty(pasta) ? null : pasta;
                }
            }
            catch { return null; }
        }

        public static bool AppAberto(string pasta)
        {
            // Só conta quem está rodando desta pasta — de outra pasta qualquer
            // não é este app, e trocar os arquivos daqui mesmo assim é seguro.
            var exe = Path.Combine(pasta, EXE_DO_APP);
            // The process name is given without ".exe".
            var processos = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(EXE_DO_APP));
            try
            {
                foreach (var p in processos)
                {
                    try
                    {
                        if (string.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { return true; } // não deu para verificar: não arrisca
                }
                return false;
            }
            finally { foreach (var p in processos) p.Dispose(); }
        }
    }
}
