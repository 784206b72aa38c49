using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Beltaro.NFe.MIDe.Controller
{
    /// <summary>
    /// Rotinas de apoio: compactação dos pacotes do serviço e limpeza da ConnectionString.
    /// </summary>
    public class Util
    {
        /// <summary>
        /// O serviço envia XmlCompactado e Retorno_Compactado em base64 de um gzip do texto UTF-8.
        /// </summary>
        public string Descompacta(string pTexto)
        {
            using (MemoryStream vEntrada = new MemoryStream(Convert.FromBase64String(pTexto)))
            using (GZipStream vGzip = new GZipStream(vEntrada, CompressionMode.Decompress))
            using (StreamReader vLeitor = new StreamReader(vGzip, Encoding.UTF8))
            {
                return vLeitor.ReadToEnd();
            }
        }

        /// <summary>
        /// O inverso de Descompacta: gzip do texto UTF-8, em base64.
        /// </summary>
        public string Compacta(string pTexto)
        {
            using (MemoryStream vSaida = new MemoryStream())
            {
                using (GZipStream vGzip = new GZipStream(vSaida, CompressionMode.Compress))
                {
                    byte[] vBytes = Encoding.UTF8.GetBytes(pTexto);
                    vGzip.Write(vBytes, 0, vBytes.Length);
                }
                return Convert.ToBase64String(vSaida.ToArray());
            }
        }

        /// <summary>
        /// O chamador entrega a ConnectionString do seu próprio acesso nativo (OLE DB, por exemplo),
        /// que pode trazer entradas que o SqlConnection recusa, como Provider=. Essas entradas são
        /// descartadas e o restante é devolvido.
        /// </summary>
        public string ConnectionStringLimpar(string pConnectionString)
        {
            DbConnectionStringBuilder vOrigem = new DbConnectionStringBuilder() { ConnectionString = pConnectionString };
            SqlConnectionStringBuilder vLimpa = new SqlConnectionStringBuilder();

            foreach (string vChave in vOrigem.Keys)
            {
                try
                {
                    vLimpa[vChave] = vOrigem[vChave];
                }
                catch (ArgumentException)
                {
                    // Entrada que o SqlConnection não aceita
                }
            }

            return vLimpa.ConnectionString;
        }
    }
}
