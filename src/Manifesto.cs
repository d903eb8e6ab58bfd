/*
 * Turns versao.json into a Manifesto with the version, edition, per-file entries and optional
 * packages, keeping the exact text in Texto. DoArquivo reads a local copy and returns null when
 * the file is absent or cannot be parsed. DoSite fetches from Programa.Origem and lets every error
 * reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace MagoInstalador
{
    // O que o instalador sabe sobre a versão: lido do versao.json.
    class Arquivo
    {
        public string Caminho;
        public string Hash;
        public long Tamanho;     // descompactado: confere o arquivo final
        public long TamanhoGz;   // como viaja compactado
        public string Pacote;    // null = vai solto
    }
    class Pacote
    {
        public string Hash;
        public long Tamanho;     // já compactado
    }
    class Manifesto
    {
        public string Versao;
        public long Edicao;
        public List<Arquivo> Arquivos = new List<Arquivo>();
        public List<Pacote> Pacotes = new List<Pacote>();
        public string Texto;   // o versao.json exato

        /// <summary>
        /// Sums what travels over the network: each file's TamanhoGz (0 when "z" was absent) plus
        /// each package's size. For example, files with z of 100 and 0 plus one 500-byte package
        /// give 600.
        /// </summary>
        public long TotalGz { get { long n = 0; foreach (var a in Arquivos) n += a.TamanhoGz; foreach (var p in Pacotes) n += p.Tamanho; return n; } }
        public long Total { get { long n = 0; foreach (var a in Arquivos) n += a.Tamanho; return n; } }

        public static Manifesto Ler(string texto)
        {
            // Raising MaxJsonLength stops long manifests from being rejected by the serializer's
            // default limit.
            var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // A missing required key throws KeyNotFoundException and a wrongly shaped value throws
            // InvalidCastException.
            var raiz = (Dictionary<string, object>)js.DeserializeObject(texto);
            var m = new Manifesto
            {
                Texto = texto,
                Versao = Convert.ToString(raiz["versao"]),
                Edicao = Convert.ToInt64(raiz["edicao"]),
            };
            foreach (var i in (object[])raiz["arquivos"])
            {
                var f = (Dictionary<string, object>)i;
                m.Arquivos.Add(new Arquivo
                {
                    Caminho = Convert.ToString(f["c"]),
                    Hash = Convert.ToString(f["h"]),
                    Tamanho = Convert.ToInt64(f["t"]),
                    TamanhoGz = f.ContainsKey("z") ? Convert.ToInt64(f["z"]) : 0,
                    Pacote = f.ContainsKey("p") ? Convert.ToString(f["p"]) : null,
                });
            }
            // A manifest without "pacotes" simply has an empty package list.
            if (raiz.ContainsKey("pacotes"))
                foreach (var i in (object[])raiz["pacotes"])
                {
                    var p = (Dictionary<string, object>)i;
                    m.Pacotes.Add(new Pacote { Hash = Convert.ToString(p["h"]), Tamanho = Convert.ToInt64(p["z"]) });
                }
            return m;
        }

        // Do arquivo local, o da instalação rodando.
        public static Manifesto DoArquivo(string caminho)
        {
            try
            {
                return File.Exists(caminho) ? Ler(File.ReadAllText(caminho, Encoding.UTF8)) : null;
            }
            catch { return null; }
        }

        // Do servidor.
        public static Manifesto DoSite()
        {
            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                // The tick-based query string makes each URL unique, and together with no-cache it
                // keeps caches from serving an older versao.json.
                var texto = wc.DownloadString(Programa.Origem + "versao.json?cb=" + DateTime.UtcNow.Ticks);
                return Ler(texto);
            }
        }
    }
}
