/*
 * Each test writes an installed edition into a fresh temporary folder, stages a second edition
 * under .atualizacao with its manifest in pronto.json, then calls Atualizacao.Aplicar and checks
 * the files on disk. The cases are a newer edition that replaces, removes and keeps files; an
 * edition that is not newer, which is dropped and leaves the install untouched; and a swap that
 * hits a bad path partway, after which the old edition must be back in place.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

// Os testes mexem no registro e em Programa.Origem, que são de todos: um de cada vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MagoInstalador.Testes
{
    public class AtualizacaoTestes : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, which
        /// Dispose removes recursively.
        /// </summary>
        readonly string pasta = Path.Combine(Path.GetTempPath(), "mago-teste-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { if (Directory.Exists(pasta)) Directory.Delete(pasta, true); }

        // Um versao.json com a edição e os caminhos dados (o hash não entra na troca).
        static string Versao(long edicao, params string[] caminhos)
            => "{\"versao\":\"" + edicao + ".0\",\"edicao\":" + edicao + ",\"arquivos\":["
               + string.Join(",", caminhos.Select(c => "{\"c\":\"" + c + "\",\"h\":\"x\",\"t\":1}")) + "]}";

        void Escrever(string rel, string texto)
        {
            var caminho = Path.Combine(pasta, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(caminho));
            File.WriteAllText(caminho, texto);
        }

        string Ler(string rel) => File.ReadAllText(Path.Combine(pasta, rel));

        // A edição dada instalada: a, b e velho em app/.
        void Instalada(long edicao)
        {
            Escrever("versao.json", Versao(edicao, "app/a.txt", "app/b.txt", "app/velho.txt"));
            Escrever("app/a.txt", "a1");
            Escrever("app/b.txt", "b1");
            Escrever("app/velho.txt", "v");
        }

        [Fact]
        public void EdicaoMaisNovaEntraNoLugar()
        {
            Instalada(1);
            // The new edition lists b.txt but stages no copy of it, and leaves velho.txt out of
            // its list; the asserts expect b1 to be kept and velho.txt to be deleted.
            var nova = Versao(2, "app/a.txt", "app/b.txt", "app/novo.txt");
            Escrever(".atualizacao/pronto.json", nova);
            Escrever(".atualizacao/app/a.txt", "a2");
            Escrever(".atualizacao/app/novo.txt", "n");

            Assert.True(Atualizacao.Aplicar(0, pasta, false));

            Assert.Equal("a2", Ler("app/a.txt"));
            Assert.Equal("b1", Ler("app/b.txt"));
            Assert.Equal("n", Ler("app/novo.txt"));
            Assert.False(File.Exists(Path.Combine(pasta, "app/velho.txt")));
            // The installed versao.json must end up as the exact text of pronto.json.
            Assert.Equal(nova, Ler("versao.json"));
            Assert.False(Directory.Exists(Path.Combine(pasta, ".atualizacao")));
            Assert.False(Directory.Exists(Path.Combine(pasta, ".antigo")));
        }

        [Fact]
        public void EdicaoQueNaoEMaisNovaEDescartada()
        {
            Instalada(2);
            // Edition 2 over an installed edition 2: an equal edition counts as not newer.
            Escrever(".atualizacao/pronto.json", Versao(2, "app/a.txt"));
            Escrever(".atualizacao/app/a.txt", "a2");

            Assert.False(Atualizacao.Aplicar(0, pasta, false));

            Assert.Equal("a1", Ler("app/a.txt"));
            Assert.True(File.Exists(Path.Combine(pasta, "app/velho.txt")));
            Assert.False(Directory.Exists(Path.Combine(pasta, ".atualizacao")));
        }

        [Fact]
        public void TrocaQueFalhaNoMeioDevolveOQueJaTrocou()
        {
            Instalada(1);
            // The path "../x" comes after a and b in the list; the asserts below expect both files
            // back at their old text and edition 1 still recorded.
            Escrever(".atualizacao/pronto.json", Versao(2, "app/a.txt", "app/b.txt", "../x"));
            Escrever(".atualizacao/app/a.txt", "a2");
            Escrever(".atualizacao/app/b.txt", "b2");

            Assert.False(Atualizacao.Aplicar(0, pasta, false));

            Assert.Equal("a1", Ler("app/a.txt"));
            Assert.Equal("b1", Ler("app/b.txt"));
            Assert.Equal(1, Manifesto.DoArquivo(Path.Combine(pasta, "versao.json")).Edicao);
            Assert.False(Directory.Exists(Path.Combine(pasta, ".antigo")));
        }
    }
}
