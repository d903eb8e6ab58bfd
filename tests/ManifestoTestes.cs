/*
 * Parses a hand-written manifest with one loose file, one packed file and its package, and checks
 * how each JSON key maps to a property.
 */
using Xunit;

namespace MagoInstalador.Testes
{
    public class ManifestoTestes
    {
        [Fact]
        public void LeArquivoSoltoEmpacotadoEOPacote()
        {
            var texto = "{\"versao\":\"1.2\",\"edicao\":7,\"arquivos\":["
                + "{\"c\":\"app/a.dll\",\"h\":\"aa\",\"t\":10,\"z\":4},"
                + "{\"c\":\"runtime/b.dll\",\"h\":\"bb\",\"t\":20,\"p\":\"pp\"}],"
                + "\"pacotes\":[{\"h\":\"pp\",\"z\":15}]}";

            var m = Manifesto.Ler(texto);

            Assert.Equal("1.2", m.Versao);
            Assert.Equal(7, m.Edicao);
            Assert.Equal(texto, m.Texto);
            Assert.Equal(2, m.Arquivos.Count);
            Assert.Equal("app/a.dll", m.Arquivos[0].Caminho);
            Assert.Equal(4, m.Arquivos[0].TamanhoGz);
            Assert.Null(m.Arquivos[0].Pacote);
            Assert.Equal("pp", m.Arquivos[1].Pacote);
            Assert.Equal(0, m.Arquivos[1].TamanhoGz);
            Assert.Equal(15, m.Pacotes[0].Tamanho);
            // TotalGz is 4 (the loose file's z) plus 15 (the package's z), which gives 19; Total
            // is the t values 10 + 20, which gives 30.
            Assert.Equal(19, m.TotalGz);
            Assert.Equal(30, m.Total);
        }
    }
}
