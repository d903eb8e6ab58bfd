/*
 * Installs or repairs an edition from its manifest. Each listed file is checked by size and hash,
 * and only the ones that differ are downloaded. Files that belong to a package come from one zip
 * extracted by hash; the others are fetched one at a time. Progress is reported as a fraction of
 * the compressed bytes. Afterwards it removes leftovers, writes versao.json, leaves a copy of the
 * installer in the folder, creates shortcuts and registers the per-user uninstall entry.
 * Desinstalar reverses this, optionally removing the app data folder as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace MagoInstalador
{
    /// <summary>Baixa a edição e instala.</summary>
    internal static class Instalacao
    {
        /// <summary>
        /// progresso receives a label and a fraction from 0 to 1. cancelado is polled during
        /// downloads.
        /// </summary>
        public static void Instalar(Manifesto m, string pasta,
            Action<string, double> progresso, Func<bool> cancelado)
        {
            Directory.CreateDirectory(pasta);
            var este = System.Reflection.Assembly.GetExecutingAssembly().Location;

            // O que já está lá e está como tem que estar, fica.
            var faltam = new List<Arquivo>();
            progresso("Conferindo o que já está aqui", 0);
            foreach (var f in m.Arquivos)
            {
                var caminho = Dentro(pasta, f.Caminho.Replace('/', '\\'));
                // O instalador não troca o próprio arquivo no meio da instalação.
                bool esteArquivo = string.Equals(Path.GetFullPath(caminho), este,
                    StringComparison.OrdinalIgnoreCase);
                if (esteArquivo) continue;

                // The size is compared first, so the hash is computed only for files whose length
                // already matches.
                if (File.Exists(caminho) && new FileInfo(caminho).Length == f.Tamanho
                    && Hash.DoArquivo(caminho) == f.Hash) continue;
                faltam.Add(f);
            }

            BaixarOsQueFaltam(m, faltam, pasta, progresso, cancelado);

            progresso("Arrumando os últimos detalhes", 1);
            // A null antigo deletes leftovers outright; there is no rollback here.
            Atualizacao.ApagarSobras(m, pasta, null);
            File.WriteAllText(Path.Combine(pasta, "versao.json"), m.Texto,
                new System.Text.UTF8Encoding(false));

            // O instalador vai junto: a próxima atualização é a partir do app.
            var atual = Path.Combine(pasta, Programa.EXE_DO_INSTALADOR);
            // The installer is copied only when no copy exists yet and it is not already running
            // from that path. An existing copy is not replaced here.
            if (!File.Exists(atual) && !string.Equals(este, atual, StringComparison.OrdinalIgnoreCase))
                File.Copy(este, atual, true);

            CriarAtalhos(pasta);
            RegistrarNoWindows(pasta, m);
            Registro.Log($"instalado {m.Versao} ({m.Edicao}) em {pasta}; baixados {faltam.Count} arquivos");
        }

        private static void BaixarOsQueFaltam(Manifesto m, List<Arquivo> faltam, string pasta,
            Action<string, double> progresso, Func<bool> cancelado)
        {
            var pacotes = new Dictionary<string, Pacote>();
            // Packages are indexed by hash; a duplicate hash keeps the last entry.
            foreach (var p in m.Pacotes) pacotes[p.Hash] = p;

            // Os arquivos com pacote vêm dentro dele; os outros vêm sozinhos.
            var dentro = new Dictionary<string, List<Arquivo>>();
            var soltos = new List<Arquivo>();
            foreach (var f in faltam)
            {
                if (f.Pacote == null) soltos.Add(f);
                else
                {
                    if (!dentro.TryGetValue(f.Pacote, out var lista)) dentro[f.Pacote] = lista = new List<Arquivo>();
                    lista.Add(f);
                }
            }

            long total = 0, feito = 0;
            foreach (var f in soltos) total += f.TamanhoGz;
            // A package counts once, however many files it holds. Two loose files of 100 and 300
            // bytes plus a package of 600 give a total of 1000; after 250 bytes the bar shows
            // 0.25.
            foreach (var k in dentro.Keys) total += pacotes[k].Tamanho;
            string etapa = "Trazendo as peças do app";

            // An empty total reports 1 rather than dividing by zero. Min clamps any overshoot.
            double Fracao() => total == 0 ? 1 : Math.Min(1, (double)feito / total);
            void AoAndar(long n) { feito += n; progresso(etapa, Fracao()); }
            void AoMudar(string t) => progresso(t, Fracao());

            string lado = Path.Combine(pasta, ".baixando");
            foreach (var grupo in dentro)
            {
                etapa = "Trazendo as peças do app";
                // The zip goes into pasta\.baixando under the package hash, checked by Dentro like
                // any other path.
                var zipDoPacote = Dentro(lado, grupo.Key + ".zip");
                Baixar.Um(grupo.Key + ".bin", grupo.Key, false, zipDoPacote, AoAndar, cancelado, AoMudar);
                using (var zip = new ZipArchive(File.OpenRead(zipDoPacote), ZipArchiveMode.Read))
                {
                    foreach (var f in grupo.Value)
                    {
                        // Entries inside a package are named by the file's hash, not by its path.
                        var entrada = zip.GetEntry(f.Hash);
                        if (entrada == null) throw new IOException("pacote sem " + f.Caminho);
                        var destino = Dentro(pasta, f.Caminho.Replace('/', '\\'));
                        Directory.CreateDirectory(Path.GetDirectoryName(destino));
                        // Each file is written beside its target and hash-checked first, so a bad
                        // copy never replaces the destination.
                        var aparte = destino + ".baixando";
                        using (var daEntrada = entrada.Open())
                        using (var saida = File.Create(aparte)) daEntrada.CopyTo(saida);
                        if (Hash.DoArquivo(aparte) != f.Hash)
                        {
                            File.Delete(aparte);
                            throw new IOException("arquivo veio diferente (" + f.Caminho + ")");
                        }
                        // File.Move does not overwrite, so the old file is removed just before the
                        // move.
                        if (File.Exists(destino)) File.Delete(destino);
                        File.Move(aparte, destino);
                    }
                }
                // The zip is deleted only after all of its files are extracted. If anything
                // throws, it stays in .baixando.
                File.Delete(zipDoPacote);
            }

            foreach (var f in soltos)
            {
                // Cancellation is checked before each loose file. For packages, only Baixar.Um
                // receives cancelado.
                if (cancelado()) throw new OperationCanceledException();
                etapa = Etapa(f.Caminho);
                Baixar.Um(f.Hash + ".bin", f.Hash, true,
                    Dentro(pasta, f.Caminho.Replace('/', '\\')), AoAndar, cancelado, AoMudar);
            }
            // Cleanup errors are ignored and never fail the install.
            try { if (Directory.Exists(lado)) Directory.Delete(lado, true); } catch { }
        }

        /// <summary>
        /// Resolves rel under pasta and rejects paths that end up outside it, such as ones built
        /// with "..". The trailing separator keeps a sibling like "pasta2" from passing the prefix
        /// test.
        /// </summary>
        private static string Dentro(string pasta, string rel)
        {
            var raiz = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var cheio = Path.GetFullPath(Path.Combine(pasta, rel));
            if (!cheio.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                throw new IOException("caminho fora da pasta (" + rel + ")");
            return cheio;
        }

        private static string Etapa(string caminho)
        {
            // The first match wins and the path is lowercased. runtime/bin/libmpv-2.dll gets the
            // video player label because libmpv is checked before runtime/.
            var c = caminho.ToLowerInvariant();
            if (c.Contains("libmpv")) return "Trazendo o player de vídeo";
            if (c.StartsWith("runtime/")) return "Preparando o motor do app";
            if (c.Contains("magodoscanais")) return "Trazendo o Mago";
            if (c.Contains("skiko") || c.Contains("compose") || c.Contains("material")) return "Trazendo as telas";
            return "Trazendo as peças do app";
        }

        // -------- atalhos e desinstalar --------

        public static string AtalhoDaAreaDeTrabalho()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Mago dos Canais.lnk");

        /// <summary>
        /// The Programs folder is the current user's Start menu, so both shortcuts are per-user.
        /// </summary>
        public static string AtalhoDoIniciar()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Mago dos Canais.lnk");

        private static void CriarAtalhos(string pasta)
        {
            // Each shortcut has its own try, so a failure on one still lets the other be created.
            var caminhos = new[] { AtalhoDaAreaDeTrabalho(), AtalhoDoIniciar() };
            foreach (var caminho in caminhos)
            {
                try
                {
                    dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                    dynamic sc = sh.CreateShortcut(caminho);
                    sc.TargetPath = Path.Combine(pasta, Programa.EXE_DO_APP);
                    sc.WorkingDirectory = pasta;
                    // The trailing ",0" selects the first icon inside the executable.
                    sc.IconLocation = Path.Combine(pasta, Programa.EXE_DO_APP) + ",0";
                    sc.Description = "Filmes, séries, canais e muito mais";
                    sc.Save();
                }
                catch (Exception e) { Registro.Log($"atalho {caminho}: {e.Message}"); }
            }
        }

        public static void RegistrarNoWindows(string pasta, Manifesto m)
        {
            // Written under the current user, so the entry is per-user. CreateSubKey opens an
            // existing key, and each call overwrites the values, which is how Trocar refreshes the
            // version.
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Programa.CHAVE_DESINSTALAR);
            k.SetValue("DisplayName", "Mago Plus");
            k.SetValue("DisplayVersion", m.Versao);
            k.SetValue("Publisher", "Mago Plus");
            k.SetValue("DisplayIcon", Path.Combine(pasta, Programa.EXE_DO_APP));
            k.SetValue("InstallLocation", pasta);
            // The path is quoted so the uninstall command works even if the folder contains
            // spaces.
            k.SetValue("UninstallString", Programa.Aspas(Path.Combine(pasta, Programa.EXE_DO_INSTALADOR)) + " --desinstalar");
            // The value is in kilobytes: m.Total of 52428800 bytes gives 51200.
            k.SetValue("EstimatedSize", (int)(m.Total / 1024), Microsoft.Win32.RegistryValueKind.DWord);
            k.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
            // The date is in yyyyMMdd form, taken from the local clock at each registration.
            k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        }

        public static void Desinstalar(string pasta, bool apagarDados)
        {
            // A missing or locked shortcut is skipped silently.
            foreach (var atalho in new[] { AtalhoDaAreaDeTrabalho(), AtalhoDoIniciar() })
                try { if (File.Exists(atalho)) File.Delete(atalho); } catch { }

            // Up to ten tries, 500 ms apart, give about five seconds for the folder to be
            // released. The last failure is passed on to the caller.
            for (int i = 0; i < 10 && Directory.Exists(pasta); i++)
            {
                try { Directory.Delete(pasta, true); }
                catch { if (i == 9) throw; System.Threading.Thread.Sleep(500); }
            }
            // Passing false means a missing key raises no error.
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(
                Programa.CHAVE_DESINSTALAR, false); }
            catch { }
            if (apagarDados)
            {
                // App data lives in the user's roaming folder under Programa.NOME and is removed
                // only on request. Failures are logged, not thrown.
                var appdata = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Programa.NOME);
                try { if (Directory.Exists(appdata)) Directory.Delete(appdata, true); }
                catch (Exception e) { Registro.Log("dados: " + e.Message); }
            }
            Registro.Log("desinstalado de " + pasta + (apagarDados ? " (com os dados)" : ""));
        }
    }
}
