/*
 * Swaps in a staged update after the app has closed. It waits for the app's process and for its
 * files to be released, then reads the staged manifest and compares its edition with the installed
 * versao.json. Each staged file is moved into place, and the file it replaces is moved into
 * .antigo. Leftovers under app and runtime go into .antigo too, so if any step throws, the new
 * files are deleted and everything in .antigo is moved back. The app can be reopened afterwards
 * whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace MagoInstalador
{
    /// <summary>
    /// A troca pelo lado. O app fechado, um processinho espera ele morrer,
    /// troca os arquivos e abre de novo. Se a troca falha, o que era antigo volta.
    /// </summary>
    internal static class Atualizacao
    {
        /// <summary>Roda com "--atualizar &lt;pid do app&gt; &lt;pasta&gt; [--reabrir]" e manda no processo.</summary>
        public static bool Aplicar(int pid, string pasta, bool reabrir)
        {
            // Staged files sit in pasta\.atualizacao with pronto.json as their manifest; replaced
            // files are kept in pasta\.antigo until the swap finishes.
            string preparo = Path.Combine(pasta, ".atualizacao");
            string pronto = Path.Combine(preparo, "pronto.json");
            string antigo = Path.Combine(pasta, ".antigo");

            Registro.Log($"atualizar: pid {pid}, pasta {pasta}{(reabrir ? ", reabrir" : "")}");

            try
            {
                // WaitForExit allows up to two minutes. GetProcessById throws if the process is
                // already gone, and the empty catch absorbs that. The loop below then polls up to
                // 40 × 250 ms, about ten more seconds.
                if (pid > 0)
                    Process.GetProcessById(pid).WaitForExit(120000);
            }
            catch { /* já fechou */ }
            // O sistema demora um pouco pra soltar os arquivos.
            for (int i = 0; i < 40 && Programa.AppAberto(pasta); i++)
                System.Threading.Thread.Sleep(250);

            bool trocou = false;
            var manifesto = Manifesto.DoArquivo(pronto);
            if (manifesto == null)
            {
                Registro.Log("atualizar: nada pronto");
            }
            else
            {
                var aqui = Manifesto.DoArquivo(Path.Combine(pasta, "versao.json"));
                // A missing versao.json always leads to a swap. With installed edition 12, staged
                // 12 is skipped and the staging folder deleted, while staged 13 is swapped in.
                if (aqui != null && aqui.Edicao >= manifesto.Edicao)
                {
                    Registro.Log($"atualizar: já está na {aqui.Edicao}");
                    TentarApagar(preparo);
                }
                else trocou = Trocar(manifesto, pasta, preparo, antigo);
            }

            // Runs after a successful swap, a skipped one or a rolled-back one alike.
            if (reabrir)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(
                        Path.Combine(pasta, Programa.EXE_DO_APP))
                    { WorkingDirectory = pasta });
                }
                catch (Exception e) { Registro.Log("reabrir: " + e.Message); }
            }
            return trocou;
        }

        private static bool Trocar(Manifesto m, string pasta, string preparo, string antigo)
        {
            // Clearing old backups first means the rollback only restores files moved during this
            // run.
            TentarApagar(antigo);
            var trocados = new List<string>();
            try
            {
                // Per file, the current copy goes to .antigo before the new one moves in. rel is
                // recorded only after both moves, so the rollback deletes only files that really
                // arrived.
                foreach (var f in m.Arquivos)
                {
                    var rel = f.Caminho.Replace('/', '\\');
                    // Throws IOException for a path that leaves pasta, which sends the whole swap
                    // into the rollback.
                    Dentro(pasta, rel);
                    var vindo = Path.Combine(preparo, rel);
                    if (!File.Exists(vindo)) continue;
                    var aqui = Path.Combine(pasta, rel);
                    if (File.Exists(aqui)) Mover(aqui, Path.Combine(antigo, rel));
                    Mover(vindo, aqui);
                    trocados.Add(rel);
                }
                // Given antigo, leftovers are moved rather than deleted, so the rollback can
                // restore them.
                ApagarSobras(m, pasta, antigo);

                // The version file is written only after every move succeeded. UTF-8 is written
                // without a BOM.
                File.WriteAllText(Path.Combine(pasta, "versao.json"), m.Texto, new UTF8Encoding(false));
                // Aparece certinho em Apps e recursos.
                try { Instalacao.RegistrarNoWindows(pasta, m); } catch { }
                // Staging and backups are deleted only on success. On failure the staging folder
                // stays in place.
                TentarApagar(preparo);
                TentarApagar(antigo);
                Registro.Log($"atualizado pra {m.Versao} ({m.Edicao}): {trocados.Count} arquivos trocados");
                return true;
            }
            catch (Exception e)
            {
                Registro.Log("atualizar FALHOU, desfazendo: " + e.Message);
                // New files are deleted before the backups are moved back. Each step swallows its
                // own errors, so one stuck file does not stop the rest.
                foreach (var rel in trocados)
                    try { File.Delete(Path.Combine(pasta, rel)); } catch { }
                if (Directory.Exists(antigo))
                    foreach (var velho in Directory.GetFiles(antigo, "*", SearchOption.AllDirectories))
                    {
                        // Rebuilds the path relative to pasta. For antigo C:\M\.antigo and velho
                        // C:\M\.antigo\app\a.jar, rel is app\a.jar.
                        var rel = velho.Substring(antigo.Length + 1);
                        try { Mover(velho, Path.Combine(pasta, rel)); } catch { }
                    }
                TentarApagar(antigo);
                return false;
            }
        }

        /// <summary>O que era da versão velha e a nova não pede, some também.</summary>
        public static void ApagarSobras(Manifesto m, string pasta, string? antigo)
        {
            // Manifest paths use '/', so they are converted to the platform separator. Matching
            // ignores case.
            var queficam = new HashSet<string>(
                m.Arquivos.Select(f => f.Caminho.Replace('/', Path.DirectorySeparatorChar)),
                StringComparer.OrdinalIgnoreCase);
            // Only these two subfolders are scanned. Files at the top of pasta, such as
            // versao.json or the installer copy, are never touched here.
            foreach (var subpasta in new[] { "app", "runtime" })
            {
                var dir = Path.Combine(pasta, subpasta);
                if (!Directory.Exists(dir)) continue;
                foreach (var arq in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    // For pasta C:\M and arq C:\M\app\x.dll, rel is app\x.dll, the same form as
                    // the set's keys.
                    var rel = arq.Substring(pasta.TrimEnd('\\').Length + 1);
                    if (queficam.Contains(rel)) continue;
                    // A null antigo is the install path: leftovers are deleted, and failures are
                    // ignored.
                    if (antigo != null) Mover(arq, Path.Combine(antigo, rel));
                    else { try { File.Delete(arq); } catch { } }
                }
            }
        }

        /// <summary>O antivírus as vezes segura o arquivo um pouco.</summary>
        private static void Mover(string de, string para)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(para));
            // Attempts 0 to 19 sleep 250 ms after an IO or access error. At attempt 20 the filters
            // no longer match and the exception reaches the caller, after about five seconds.
            for (int tent = 0; ; tent++)
            {
                try
                {
                    // File.Move does not overwrite, so any existing target is removed first.
                    if (File.Exists(para)) File.Delete(para);
                    File.Move(de, para);
                    return;
                }
                catch (IOException) when (tent < 20) { System.Threading.Thread.Sleep(250); }
                catch (UnauthorizedAccessException) when (tent < 20) { System.Threading.Thread.Sleep(250); }
            }
        }

        private static string Dentro(string pasta, string rel)
        {
            // Here the check only throws; Trocar ignores the returned full path.
            var raiz = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var cheio = Path.GetFullPath(Path.Combine(pasta, rel));
            if (!cheio.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                throw new IOException("caminho fora da pasta (" + rel + ")");
            return cheio;
        }

        private static void TentarApagar(string dir)
        {
            // Up to five attempts, 300 ms apart. A folder that still cannot be deleted is left
            // behind without an error.
            for (int i = 0; i < 5 && Directory.Exists(dir); i++)
            {
                try { Directory.Delete(dir, true); }
                catch { System.Threading.Thread.Sleep(300); }
            }
        }
    }
}
