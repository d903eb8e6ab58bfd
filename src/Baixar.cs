/*
 * Downloads one file from Programa.Origem + "arquivos/" into destino + ".baixando" and moves it
 * over destino only when its SHA-256 matches hashEsperado. When gz is set, the file is gunzipped
 * first, and the hash covers the decompressed bytes. The Contador wrapper reports progress through
 * andou as raw bytes arrive, and a failed attempt takes those bytes back with a negative count.
 * HTTP 429 and 503 replies wait and retry under their own limit of eight. Other errors allow three
 * attempts in all.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;

namespace MagoInstalador
{
    // Um arquivo por vez, verificando o hash do que chegou.
    static class Baixar
    {
        /// <summary>
        /// andou gets counts of bytes as transmitted, so it tracks compressed sizes when gz is set.
        /// cancelado is polled between reads and during throttle waits.
        /// </summary>
        public static void Um(string nome, string hashEsperado, bool gz, string destino,
            Action<long> andou, Func<bool> cancelado, Action<string> aviso)
        {
            // The temporary file sits next to destino, so destino itself never holds a
            // half-written download.
            var temp = destino + ".baixando";
            Directory.CreateDirectory(Path.GetDirectoryName(destino));

            // falhas counts ordinary errors and recusados counts 429/503 replies. Neither is reset
            // by the other kind of failure.
            int falhas = 0, recusados = 0;
            while (true)
            {
                // contados restarts each attempt, so a rollback undoes only that attempt's bytes.
                long contados = 0;
                Action<long> contar = n => { contados += n; andou(n); };
                try
                {
                    var pedido = (HttpWebRequest)WebRequest.Create(Programa.Origem + "arquivos/" + nome);
                    pedido.Timeout = 30000;
                    pedido.ReadWriteTimeout = 60000;
                    // With decompression left off, only the gz flag decides what gets gunzipped,
                    // and Contador sees the bytes exactly as sent.
                    pedido.AutomaticDecompression = DecompressionMethods.None;
                    using (var resposta = pedido.GetResponse())
                    {
                        // O hash confere o arquivo já descompactado.
                        using (var cru = new Contador(resposta.GetResponseStream(), contar))
                        using (var entra = gz ? (Stream)new GZipStream(cru, CompressionMode.Decompress) : cru)
                        using (var sha = SHA256.Create())
                        using (var fs = File.Create(temp))
                        {
                            var buf = new byte[81920];
                            int n;
                            while ((n = entra.Read(buf, 0, buf.Length)) > 0)
                            {
                                // Cancellation is rethrown by the first catch below, so the
                                // .baixando file and the reported progress are left as they are.
                                if (cancelado()) throw new OperationCanceledException();
                                fs.Write(buf, 0, n);
                                sha.TransformBlock(buf, 0, n, null, 0);
                            }
                            // A zero-length final block completes the digest so that sha.Hash can
                            // be read.
                            sha.TransformFinalBlock(buf, 0, 0);
                            // Hex yields lowercase and this comparison is case-sensitive, so
                            // hashEsperado must be lowercase hex to match. The throw leaves the
                            // using blocks, closing temp before the catch deletes it.
                            if (Hash.Hex(sha.Hash) != hashEsperado)
                                throw new IOException("arquivo veio diferente (" + nome + ")");
                        }
                    }
                    // File.Move throws when the target exists, so the old file is removed first.
                    if (File.Exists(destino)) File.Delete(destino);
                    File.Move(temp, destino);
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e)
                {
                    // O que veio antes do erro volta: senão o medidor segue para o
                    // fim no arquivo seguinte e o progresso fica uma mentira.
                    andou(-contados);
                    // Errors while deleting are swallowed so that the original exception still
                    // decides the retry.
                    try { if (File.Exists(temp)) File.Delete(temp); } catch { }

                    // Servidor pediu devagar: espera e tenta de novo. Conta À
                    // PARTE do `falhas` de erro de conexão, e o acúmulo tem
                    // teto: oito avisos já bastam para dizer "agora não".
                    var falhaWeb = e as WebException;
                    // Only a WebException carrying an HTTP response yields a status. Timeouts and
                    // hash mismatches give 0.
                    var resposta = falhaWeb == null ? null : falhaWeb.Response as HttpWebResponse;
                    var recusa = resposta != null ? (int)resposta.StatusCode : 0;
                    if (recusa == 429 || recusa == 503)
                    {
                        // The ninth refusal rethrows the exception.
                        if (++recusados > 8) throw;
                        // The default wait grows by 20 s per refusal; for example, the third
                        // refusal waits 60 s. A numeric Retry-After replaces it, capped at 120, so
                        // "30" gives 30 and "300" gives 120. A date-form value fails the parse and
                        // keeps the default.
                        int espera = 20 * recusados;
                        int pedidoDoServidor;
                        if (int.TryParse(resposta.Headers["Retry-After"], out pedidoDoServidor) && pedidoDoServidor > 0)
                            espera = Math.Min(pedidoDoServidor, 120);
                        resposta.Close();
                        Registro.Log("servidor ocupado (" + recusa + ") em " + nome + ": esperando " + espera + " s");
                        aviso("O servidor pediu um minutinho — já continua");
                        // The wait runs in 100 ms slices so cancelling ends it quickly. The next
                        // attempt then stops at its read-loop check.
                        for (int i = 0; i < espera * 10 && !cancelado(); i++) System.Threading.Thread.Sleep(100);
                        continue;
                    }

                    Registro.Log("falha baixando " + nome + " (tentativa " + (falhas + 1) + "): " + e.Message);
                    // The third ordinary failure rethrows. Before that, the pauses are 1.5 s and
                    // then 3 s.
                    if (++falhas >= 3) throw;
                    if (resposta != null) resposta.Close();
                    System.Threading.Thread.Sleep(1500 * falhas);
                }
            }
        }

        // Repassa a leitura e avisa quantos bytes chegaram.
        sealed class Contador : Stream
        {
            readonly Stream s;
            readonly Action<long> aviso;
            public Contador(Stream s, Action<long> aviso) { this.s = s; this.aviso = aviso; }
            /// <summary>
            /// Only positive reads are reported, so end-of-stream adds nothing.
            /// </summary>
            public override int Read(byte[] b, int o, int n) { int r = s.Read(b, o, n); if (r > 0) aviso(r); return r; }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long o, SeekOrigin r) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
            public override void Write(byte[] b, int o, int n) { throw new NotSupportedException(); }
            /// <summary>
            /// Disposing the wrapper also disposes the response stream it wraps.
            /// </summary>
            protected override void Dispose(bool d) { if (d) s.Dispose(); base.Dispose(d); }
        }
    }
}
