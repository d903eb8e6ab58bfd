/*
 * Starts the stub download server over a temporary origin folder of four files, with everything
 * under runtime/ packed into one zip, points Programa.Origem at it and installs into a sibling
 * destino folder. The tests cover a first install, finding and uninstalling the chosen folder with
 * and without user data, a repeat install that fetches only changed files, a download whose
 * content does not match, and a manifest path that leaves the folder. Dispose stops the server and
 * sets Programa.Origem back to its default.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MagoInstalador.Stubs;
using Xunit;

namespace MagoInstalador.Testes
{
    // Instala como a janela faz (Manifesto.DoSite, depois Instalacao.Instalar), do substituto do servidor.
    public class InstalacaoTestes : IDisposable
    {
        readonly string raiz = Path.Combine(Path.GetTempPath(), "mago-teste-" + Guid.NewGuid().ToString("N"));
        readonly string origem, destino;
        readonly ServidorDeArquivos servidor;
        /// <summary>
        /// The two runtime files are served from the single package and the two app files as loose
        /// gzip blobs, which is why both kinds show up in the manifest.
        /// </summary>
        static readonly string[] caminhos = { "app/a.txt", "app/sub/b.txt", "runtime/r1.dll", "runtime/r2.dll" };

        public InstalacaoTestes()
        {
            origem = Path.Combine(raiz, "origem");
            destino = Path.Combine(raiz, "destino");
            foreach (var c in caminhos)
            {
                var caminho = Path.Combine(origem, c);
                Directory.CreateDirectory(Path.GetDirectoryName(caminho));
                File.WriteAllText(caminho, "conteúdo de " + c);
            }
            servidor = new ServidorDeArquivos(origem, "1.0", 1, "runtime");
            // Port 0 lets the system pick a free port; the listener is stopped again so that
            // HttpListener can take that port.
            var livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            servidor.Servir(porta);
            Programa.Origem = "http://127.0.0.1:" + porta + "/";
        }

        public void Dispose()
        {
            servidor.Parar();
            Programa.Origem = Programa.ORIGEM_PADRAO;
            if (Directory.Exists(raiz)) Directory.Delete(raiz, true);
        }

        Manifesto Instalar()
        {
            var m = Manifesto.DoSite();
            // Progress reports are ignored and the cancel check always answers false.
            Instalacao.Instalar(m, destino, (etapa, fracao) => { }, () => false);
            return m;
        }

        string HashDe(string pasta, string c) => Hash.DoArquivo(Path.Combine(pasta, c));

        [Fact]
        public void InstalaNumaPastaVazia()
        {
            var m = Instalar();

            Assert.Contains(m.Arquivos, f => f.Pacote != null);
            Assert.Contains(m.Arquivos, f => f.Pacote == null);
            foreach (var c in caminhos)
                Assert.Equal(HashDe(origem, c), HashDe(destino, c));
            Assert.Equal(m.Texto, File.ReadAllText(Path.Combine(destino, "versao.json")));
            Assert.True(File.Exists(Path.Combine(destino, Programa.EXE_DO_INSTALADOR)));
            Assert.False(Directory.Exists(Path.Combine(destino, ".baixando")));
        }

        [Fact]
        public void AchaAPastaEscolhidaEDesinstalaDela()
        {
            Assert.NotEqual(Programa.PastaPadrao(), destino);
            Instalar();
            Assert.Equal(destino, Programa.PastaInstalada());

            var dados = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Programa.NOME, "dados.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(dados));
            File.WriteAllText(dados, "perfis");

            Instalacao.Desinstalar(destino, false);
            Assert.False(Directory.Exists(destino));
            Assert.Null(Programa.PastaInstalada());
            Assert.True(File.Exists(dados));

            Instalar();
            Instalacao.Desinstalar(destino, true);
            Assert.Null(Programa.PastaInstalada());
            Assert.False(File.Exists(dados));
        }

        [Fact]
        public void DeNovoSoBaixaOQueMudouETiraASobra()
        {
            var m = Instalar();
            var b = Path.Combine(destino, "app/sub/b.txt");
            var antes = File.GetLastWriteTimeUtc(b);
            File.WriteAllText(Path.Combine(destino, "app/a.txt"), "mexido");
            File.WriteAllText(Path.Combine(destino, "app/sobra.txt"), "ninguém pediu");
            // The server thread appends to Pedidos under the same lock.
            lock (servidor.Pedidos) servidor.Pedidos.Clear();

            Instalar();

            var a = m.Arquivos.Single(f => f.Caminho == "app/a.txt");
            // Only the manifest and the blob for the edited a.txt may be requested: b.txt keeps
            // its write time, and the runtime package, whose files did not change, is not fetched
            // at all.
            Assert.Equal(new[] { "versao.json", "arquivos/" + a.Hash + ".bin" }, servidor.Pedidos);
            Assert.Equal(a.Hash, HashDe(destino, "app/a.txt"));
            Assert.Equal(antes, File.GetLastWriteTimeUtc(b));
            Assert.False(File.Exists(Path.Combine(destino, "app/sobra.txt")));
        }

        [Fact]
        public void DownloadQueNaoConfereNaoFicaNoLugar()
        {
            var a = Manifesto.DoSite().Arquivos.Single(f => f.Caminho == "app/a.txt");
            var outro = new MemoryStream();
            using (var gz = new GZipStream(outro, CompressionMode.Compress)) gz.WriteByte(42);
            // The blob for a.txt is swapped for a gzip of the single byte 42, so it still
            // decompresses but its hash no longer matches.
            servidor.Publicado["arquivos/" + a.Hash + ".bin"] = outro.ToArray();

            Assert.Throws<IOException>(() => Instalar());

            // The pattern a.txt* also catches any file whose name starts with a.txt, not just the
            // file itself.
            Assert.Empty(Directory.GetFiles(Path.Combine(destino, "app"), "a.txt*"));
            Assert.False(File.Exists(Path.Combine(destino, "versao.json")));
        }

        [Fact]
        public void CaminhoForaDaPastaERecusado()
        {
            var m = Manifesto.DoSite();
            // destino sits inside raiz, so "../x" would resolve to raiz/x, the file checked below.
            m.Arquivos[0].Caminho = "../x";

            var erro = Assert.Throws<IOException>(() => Instalacao.Instalar(m, destino, (etapa, fracao) => { }, () => false));

            Assert.Contains("fora da pasta", erro.Message);
            Assert.False(File.Exists(Path.Combine(raiz, "x")));
        }
    }
}
