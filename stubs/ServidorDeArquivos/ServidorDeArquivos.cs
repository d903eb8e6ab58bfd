// Substituto do servidor de downloads do app, que não se alcança daqui.
// Publica uma pasta do jeito que o instalador lê: versao.json com "arquivos" e
// "pacotes", cada arquivo solto gzipado em arquivos/<hash do arquivo>.bin e os
// arquivos de uma subpasta num zip só (entradas pelo hash) em
// arquivos/<hash do pacote>.bin. Serve isso em 127.0.0.1; o resto é 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MagoInstalador.Stubs
{
    public class ServidorDeArquivos
    {
        // O que é servido, pelo caminho pedido ("versao.json", "arquivos/<hash>.bin").
        public readonly Dictionary<string, byte[]> Publicado = new Dictionary<string, byte[]>();
        // Os caminhos pedidos, na ordem em que chegaram.
        public readonly List<string> Pedidos = new List<string>();
        HttpListener ouvinte;

        static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("uso: ServidorDeArquivos <pasta> <porta> <versao> <edicao> [<subpasta empacotada>]");
                return 2;
            }
            var servidor = new ServidorDeArquivos(args[0], args[2], long.Parse(args[3]), args.Length > 4 ? args[4] : null);
            servidor.Servir(int.Parse(args[1]));
            Console.WriteLine("servindo " + args[0] + " em http://127.0.0.1:" + args[1] + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public ServidorDeArquivos(string pasta, string versao, long edicao, string empacotada)
        {
            pasta = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar);
            var prefixo = empacotada == null ? null : empacotada.Trim('/') + "/";
            var arquivos = new List<Dictionary<string, object>>();
            var noPacote = new List<Dictionary<string, object>>();
            var pacote = new MemoryStream();
            using (var zip = new ZipArchive(pacote, ZipArchiveMode.Create, true))
                foreach (var caminho in Directory.GetFiles(pasta, "*", SearchOption.AllDirectories).OrderBy(c => c, StringComparer.Ordinal))
                {
                    var rel = caminho.Substring(pasta.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                    var bytes = File.ReadAllBytes(caminho);
                    var hash = Hex(bytes);
                    var f = new Dictionary<string, object> { { "c", rel }, { "h", hash }, { "t", bytes.Length } };
                    if (prefixo != null && rel.StartsWith(prefixo))
                    {
                        if (!noPacote.Exists(x => (string)x["h"] == hash))
                            using (var entrada = zip.CreateEntry(hash).Open()) entrada.Write(bytes, 0, bytes.Length);
                        noPacote.Add(f);
                    }
                    else
                    {
                        var gz = new MemoryStream();
                        using (var z = new GZipStream(gz, CompressionMode.Compress)) z.Write(bytes, 0, bytes.Length);
                        var comprimido = gz.ToArray();
                        Publicado["arquivos/" + hash + ".bin"] = comprimido;
                        f["z"] = comprimido.Length;
                    }
                    arquivos.Add(f);
                }

            var pacotes = new List<object>();
            if (noPacote.Count > 0)
            {
                var bytes = pacote.ToArray();
                var hash = Hex(bytes);
                Publicado["arquivos/" + hash + ".bin"] = bytes;
                foreach (var f in noPacote) f["p"] = hash;
                pacotes.Add(new Dictionary<string, object> { { "h", hash }, { "z", bytes.Length } });
            }
            var versaoJson = new Dictionary<string, object>
            {
                { "versao", versao }, { "edicao", edicao }, { "arquivos", arquivos }, { "pacotes", pacotes }
            };
            Publicado["versao.json"] = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(versaoJson));
        }

        static string Hex(byte[] bytes)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
        }

        public void Servir(int porta)
        {
            ouvinte = new HttpListener();
            ouvinte.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            ouvinte.Start();
            new Thread(() =>
            {
                while (ouvinte.IsListening)
                {
                    HttpListenerContext pedido;
                    try { pedido = ouvinte.GetContext(); }
                    catch (Exception) { return; } // parado
                    var caminho = pedido.Request.Url.AbsolutePath.TrimStart('/');
                    lock (Pedidos) Pedidos.Add(caminho);
                    using (var resposta = pedido.Response)
                    {
                        if (Publicado.TryGetValue(caminho, out var bytes))
                        {
                            resposta.ContentLength64 = bytes.Length;
                            resposta.OutputStream.Write(bytes, 0, bytes.Length);
                        }
                        else resposta.StatusCode = 404;
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Parar() => ouvinte.Close();
    }
}
