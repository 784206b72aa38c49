// STAND-IN, not SQL Server. It stands in for the ERP's SQL Server database (the views W_IMPRESSAO_NFE,
// W_IMPRESSAO_NFE_ITENS, ... and the table functions the repositories read). It speaks just enough
// TDS on 127.0.0.1 for System.Data.SqlClient (no TLS) and answers every statement from erp.json,
// which holds the ERP's content as tables (views and table functions by name), each a list of rows.
// It does not run SQL. For each statement it takes:
//  - the table: the first of the file's tables named after FROM or JOIN, the outer query's before a
//    subquery's (brackets and a dbo. prefix dropped, case ignored); none gives "Invalid object name";
//  - the rows: those meeting the statement's conditions COLUMN = @PARAM, COLUMN = 'literal', bare or
//    qualified by the table's name or alias (CASE expressions and OR are not conditions, another
//    alias's do not filter it) and a table function's arguments FN(@A, @B) against the columns A and
//    B; a table's columns are all those its rows hold, a row without one holds NULL, which no
//    condition meets; an ORDER BY that ends the statement sorts them by its columns (NULL first,
//    DESC reverses), else they keep the file's order;
//  - the columns: the table's columns whose names appear in the statement, in order of first
//    appearance, so reading a column the statement does not produce fails as on the server.
// A JSON string goes back as nvarchar, a number as decimal with its own scale, true/false as bit; a
// column the statement wraps in RTRIM or LTRIM goes back as nvarchar, a bit as '1'/'0'.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Beltaro.NFe.MIDe.Stubs
{
    public class ServidorSql
    {
        public int Porta { get; private set; }

        private static readonly byte[] oColacao = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly Dictionary<string, List<Dictionary<string, JsonNode>>> oTabelas =
            new Dictionary<string, List<Dictionary<string, JsonNode>>>(StringComparer.OrdinalIgnoreCase);
        private TcpListener oListener;

        public ServidorSql(string pArquivo)
        {
            foreach (var vTabela in JsonNode.Parse(File.ReadAllText(pArquivo)).AsObject())
                oTabelas[vTabela.Key] = vTabela.Value.AsArray()
                    .Select(l => new Dictionary<string, JsonNode>(l.AsObject(), StringComparer.OrdinalIgnoreCase)).ToList();
        }

        public void Iniciar(int pPorta)
        {
            oListener = new TcpListener(IPAddress.Loopback, pPorta);
            oListener.Start();
            Porta = ((IPEndPoint)oListener.LocalEndpoint).Port;
            new Thread(() => { while (true) { TcpClient c = oListener.AcceptTcpClient(); new Thread(() => Atender(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        }

        private void Atender(TcpClient oCliente)
        {
            using (oCliente)
            {
                NetworkStream s = oCliente.GetStream();
                try
                {
                    while (true)
                    {
                        (byte vTipo, byte[] vDados) = LerMensagem(s);
                        if (vDados == null) return;
                        if (vTipo == 0x12) Enviar(s, PreLogin());
                        else if (vTipo == 0x10) Enviar(s, Login());
                        else if (vTipo == 0x01) Enviar(s, Responder(vDados, false));
                        else if (vTipo == 0x03) Enviar(s, Responder(vDados, true));
                        else if (vTipo == 0x06) Enviar(s, Escrever(w => Done(w, 0xFD, 0x20, 0)));
                        else return;
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is NotSupportedException)
                {
                    // O cliente fechou a conexão, ou mandou o que este stand-in não lê
                }
            }
        }

        /// <summary> Lê uma mensagem inteira, que pode vir em vários pacotes. </summary>
        private static (byte, byte[]) LerMensagem(Stream s)
        {
            MemoryStream vMensagem = new MemoryStream();
            byte[] vCabecalho = new byte[8];
            while (s.ReadAtLeast(vCabecalho, 8, false) == 8)
            {
                byte[] vDados = new byte[((vCabecalho[2] << 8) | vCabecalho[3]) - 8];
                if (s.ReadAtLeast(vDados, vDados.Length, false) != vDados.Length) break;
                vMensagem.Write(vDados);
                if ((vCabecalho[1] & 0x01) != 0) return (vCabecalho[0], vMensagem.ToArray());
            }
            return (0, null);
        }

        /// <summary> Envia a resposta em pacotes do tipo 0x04 de no máximo 4096 bytes. </summary>
        private static void Enviar(Stream s, byte[] pDados)
        {
            int vPacote = 1;
            for (int i = 0; i == 0 || i < pDados.Length; i += 4088, vPacote++)
            {
                int vTamanho = Math.Min(4088, pDados.Length - i);
                bool bUltimo = i + vTamanho >= pDados.Length;
                s.Write(new byte[] { 0x04, (byte)(bUltimo ? 1 : 0), (byte)((vTamanho + 8) >> 8), (byte)(vTamanho + 8), 0, 0, (byte)vPacote, 0 });
                s.Write(pDados, i, vTamanho);
            }
        }

        private static byte[] Escrever(Action<BinaryWriter> pEscrita)
        {
            MemoryStream m = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(m)) pEscrita(w);
            return m.ToArray();
        }

        // VERSION (15.0.2000) e ENCRYPTION = 0x02 (não suportada): o cliente segue sem TLS
        private static byte[] PreLogin() =>
            new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02 };

        private static byte[] Login() => Escrever(w =>
        {
            w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(oColacao); w.Write((byte)0);
            byte[] vNome = Encoding.Unicode.GetBytes("ERP stand-in");
            w.Write((byte)0xAD); w.Write((ushort)(10 + vNome.Length)); w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); w.Write((byte)(vNome.Length / 2)); w.Write(vNome);
            w.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
            Done(w, 0xFD, 0, 0);
        });

        private static void Done(BinaryWriter w, byte pToken, ushort pStatus, long pLinhas)
        {
            w.Write(pToken); w.Write(pStatus); w.Write((ushort)0xC1); w.Write(pLinhas);
        }

        /// <summary> Lote SQL (texto puro) ou RPC sp_executesql (@stmt, @params e os valores). </summary>
        private byte[] Responder(byte[] pDados, bool bRpc)
        {
            int p = BitConverter.ToInt32(pDados, 0);
            string vSql;
            Dictionary<string, string> vParametros = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!bRpc)
                vSql = Encoding.Unicode.GetString(pDados, p, pDados.Length - p);
            else
            {
                ushort vNome = BitConverter.ToUInt16(pDados, p);
                p += 2 + (vNome == 0xFFFF ? 2 : vNome * 2) + 2;
                List<(string Nome, string Valor)> vValores = new List<(string, string)>();
                while (p < pDados.Length)
                {
                    string vParametro = Encoding.Unicode.GetString(pDados, p + 1, pDados[p] * 2);
                    p += 1 + pDados[p] * 2 + 1;
                    string vValor = null;
                    if (pDados[p] == 0x63)
                    {
                        // NTEXT (instrução longa): tamanho máximo, colação, tamanho e dados
                        int vTexto = BitConverter.ToInt32(pDados, p + 10);
                        if (vTexto != -1) vValor = Encoding.Unicode.GetString(pDados, p + 14, vTexto);
                        p += 14 + Math.Max(vTexto, 0);
                        vValores.Add((vParametro, vValor));
                        continue;
                    }
                    if (pDados[p] != 0xE7) throw new NotSupportedException("Tipo de parâmetro não suportado: " + pDados[p]);
                    ushort vMaximo = BitConverter.ToUInt16(pDados, p + 1);
                    p += 8;
                    if (vMaximo == 0xFFFF)
                    {
                        // PLP: tamanho total, depois pedaços (tamanho + dados) até um tamanho zero
                        bool bNulo = BitConverter.ToUInt64(pDados, p) == ulong.MaxValue;
                        p += 8;
                        MemoryStream vTexto = new MemoryStream();
                        for (int t; !bNulo && (t = BitConverter.ToInt32(pDados, p)) != 0; p += 4 + t) vTexto.Write(pDados, p + 4, t);
                        if (!bNulo) { p += 4; vValor = Encoding.Unicode.GetString(vTexto.ToArray()); }
                    }
                    else
                    {
                        ushort vTamanho = BitConverter.ToUInt16(pDados, p);
                        if (vTamanho != 0xFFFF) vValor = Encoding.Unicode.GetString(pDados, p + 2, vTamanho);
                        p += 2 + (vTamanho == 0xFFFF ? 0 : vTamanho);
                    }
                    vValores.Add((vParametro, vValor));
                }
                vSql = vValores[0].Valor;
                foreach (var v in vValores.Skip(2)) vParametros[v.Nome] = v.Valor;
            }

            return Escrever(w =>
            {
                try
                {
                    (List<(string Nome, byte Tipo, byte Escala)> vColunas, List<Dictionary<string, JsonNode>> vLinhas) = Consultar(vSql, vParametros);
                    EscreverResultado(w, vColunas, vLinhas);
                    if (!bRpc) { Done(w, 0xFD, 0x10, vLinhas.Count); return; }
                    Done(w, 0xFF, 0x10, vLinhas.Count);
                    w.Write((byte)0x79); w.Write(0);
                    Done(w, 0xFE, 0, 0);
                }
                catch (Exception ex)
                {
                    w.Seek(0, SeekOrigin.Begin);
                    w.BaseStream.SetLength(0);
                    byte[] vMensagem = Encoding.Unicode.GetBytes(ex.Message);
                    w.Write((byte)0xAA); w.Write((ushort)(14 + vMensagem.Length)); w.Write(208); w.Write((byte)1); w.Write((byte)16);
                    w.Write((ushort)(vMensagem.Length / 2)); w.Write(vMensagem); w.Write((byte)0); w.Write((byte)0); w.Write(1);
                    Done(w, bRpc ? (byte)0xFE : (byte)0xFD, 0x02, 0);
                }
            });
        }

        private (List<(string, byte, byte)>, List<Dictionary<string, JsonNode>>) Consultar(string pSql, Dictionary<string, string> pParametros)
        {
            // A tabela: a primeira do arquivo citada depois de FROM ou JOIN, a consulta externa antes da subconsulta
            var vTabela = Regex.Matches(pSql, @"\b(?:FROM|JOIN)\s+(?:\[?\w+\]?\.)?\[?(\w+)\]?(?:\s*\(([^()]*)\))?(?:\s+(?:AS\s+)?(\w+))?", RegexOptions.IgnoreCase)
                .Where(m => oTabelas.ContainsKey(m.Groups[1].Value))
                .OrderBy(m => pSql[..m.Index].Count(c => c == '(') - pSql[..m.Index].Count(c => c == ')')).ThenBy(m => m.Index)
                .FirstOrDefault() ?? throw new InvalidOperationException("Invalid object name in: " + pSql);
            List<Dictionary<string, JsonNode>> vLinhas = oTabelas[vTabela.Groups[1].Value];

            // As condições: COLUNA = @PARAM, COLUNA = 'literal' (fora de CASE e de OR) da tabela e os argumentos @X da função
            string vSemCase = pSql, vAnterior;
            do
            {
                vAnterior = vSemCase;
                vSemCase = Regex.Replace(vSemCase, @"\bCASE\b(?:(?!\bCASE\b).)*?\bEND\b", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            } while (vSemCase != vAnterior);
            List<(string Coluna, string Valor)> vCondicoes = Regex.Matches(vSemCase, @"(?<![\w.]|\bOR\s+)(?:(\w+)\.)?(\w+)\s*=\s*(@\w+|'[^']*')(?!\s*OR\b)", RegexOptions.IgnoreCase)
                .Where(m => !m.Groups[1].Success || m.Groups[1].Value.Equals(vTabela.Groups[1].Value, StringComparison.OrdinalIgnoreCase) || m.Groups[1].Value.Equals(vTabela.Groups[3].Value, StringComparison.OrdinalIgnoreCase))
                .Select(m => (m.Groups[2].Value, m.Groups[3].Value.StartsWith("@") ? pParametros.GetValueOrDefault(m.Groups[3].Value) : m.Groups[3].Value.Trim('\'')))
                .Concat(vTabela.Groups[2].Value.Split(',').Select(a => a.Trim()).Where(a => a.StartsWith("@"))
                    .Select(a => (a[1..], pParametros.GetValueOrDefault(a))))
                .ToList();

            List<string> vTodas = vLinhas.SelectMany(l => l.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<Dictionary<string, JsonNode>> vResultado = vLinhas.Where(l => vCondicoes.All(c => Igual(l.GetValueOrDefault(c.Coluna), c.Valor))).ToList();

            // ORDER BY no fim da instrução: ordena pelas colunas citadas, NULL primeiro; DESC inverte
            Match vOrdem = Regex.Match(pSql, @"\bORDER\s+BY\s+((?:\w+\.)?\w+(?:\s+(?:ASC|DESC))?(?:\s*,\s*(?:\w+\.)?\w+(?:\s+(?:ASC|DESC))?)*)\s*$", RegexOptions.IgnoreCase);
            foreach (string vTermo in vOrdem.Success ? vOrdem.Groups[1].Value.Split(',').Reverse() : Enumerable.Empty<string>())
            {
                string[] vPartes = vTermo.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string vColuna = vPartes[0].Split('.').Last();
                int vSentido = vPartes.Length > 1 && vPartes[1].Equals("DESC", StringComparison.OrdinalIgnoreCase) ? -1 : 1;
                vResultado = vResultado.OrderBy(l => l.GetValueOrDefault(vColuna), Comparer<JsonNode>.Create((a, b) => vSentido * Comparar(a, b))).ToList();
            }

            // As colunas: as da tabela que a instrução cita, na ordem em que aparecem
            List<(string, byte, byte)> vColunas = vTodas
                .Select(c => (Nome: c, Posicao: Regex.Match(pSql, @"(?<![\w@])" + Regex.Escape(c) + @"(?!\w)", RegexOptions.IgnoreCase)))
                .Where(c => c.Posicao.Success).OrderBy(c => c.Posicao.Index)
                .Select(c => Tipo(c.Nome, vLinhas, Regex.IsMatch(pSql, @"\b[LR]TRIM\(\s*(?:\w+\.)?" + Regex.Escape(c.Nome) + @"\s*\)", RegexOptions.IgnoreCase))).ToList();
            return (vColunas, vResultado);
        }

        private static int Comparar(JsonNode a, JsonNode b)
        {
            if (a == null || b == null) return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            if (a.GetValueKind() == JsonValueKind.Number && b.GetValueKind() == JsonValueKind.Number) return a.GetValue<decimal>().CompareTo(b.GetValue<decimal>());
            return string.CompareOrdinal(a.ToString(), b.ToString());
        }

        private static bool Igual(JsonNode pValor, string pCondicao)
        {
            if (pValor == null || pCondicao == null) return false;
            switch (pValor.GetValueKind())
            {
                case JsonValueKind.Number:
                    return decimal.TryParse(pCondicao, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal d) && d == pValor.GetValue<decimal>();
                case JsonValueKind.String:
                    return string.Equals(pValor.GetValue<string>().Trim(), pCondicao.Trim(), StringComparison.OrdinalIgnoreCase);
                default:
                    return (pCondicao == "1" || pCondicao.Equals("true", StringComparison.OrdinalIgnoreCase)) == pValor.GetValue<bool>();
            }
        }

        /// <summary> Tipo da coluna pelo primeiro valor não nulo: texto nvarchar, número decimal, true/false bit; sob RTRIM/LTRIM, nvarchar. </summary>
        private static (string, byte, byte) Tipo(string pColuna, List<Dictionary<string, JsonNode>> pLinhas, bool bTexto)
        {
            if (bTexto) return (pColuna, (byte)0xE7, (byte)0);
            List<JsonNode> vValores = pLinhas.Select(l => l.GetValueOrDefault(pColuna)).Where(v => v != null).ToList();
            JsonValueKind vTipo = vValores.Count > 0 ? vValores[0].GetValueKind() : JsonValueKind.String;
            if (vTipo == JsonValueKind.Number)
                return (pColuna, (byte)0x6A, (byte)vValores.Max(v => v.ToJsonString().Contains('.') ? v.ToJsonString().Length - v.ToJsonString().IndexOf('.') - 1 : 0));
            return (pColuna, vTipo == JsonValueKind.String ? (byte)0xE7 : (byte)0x68, (byte)0);
        }

        private static void EscreverResultado(BinaryWriter w, List<(string Nome, byte Tipo, byte Escala)> pColunas, List<Dictionary<string, JsonNode>> pLinhas)
        {
            w.Write((byte)0x81); w.Write((ushort)pColunas.Count);
            foreach (var c in pColunas)
            {
                w.Write(0); w.Write((ushort)0x0001); w.Write(c.Tipo);
                if (c.Tipo == 0xE7) { w.Write((ushort)8000); w.Write(oColacao); }
                else if (c.Tipo == 0x6A) { w.Write((byte)17); w.Write((byte)38); w.Write(c.Escala); }
                else w.Write((byte)1);
                w.Write((byte)c.Nome.Length); w.Write(Encoding.Unicode.GetBytes(c.Nome));
            }
            foreach (Dictionary<string, JsonNode> vLinha in pLinhas)
            {
                w.Write((byte)0xD1);
                foreach (var c in pColunas)
                {
                    JsonNode v = vLinha.GetValueOrDefault(c.Nome);
                    if (c.Tipo == 0xE7)
                    {
                        if (v == null) { w.Write((ushort)0xFFFF); continue; }
                        byte[] vTexto = Encoding.Unicode.GetBytes(v.GetValueKind() switch
                        {
                            JsonValueKind.String => v.GetValue<string>(),
                            JsonValueKind.True => "1",
                            JsonValueKind.False => "0",
                            _ => v.ToJsonString()
                        });
                        w.Write((ushort)vTexto.Length); w.Write(vTexto);
                    }
                    else if (v == null) w.Write((byte)0);
                    else if (c.Tipo == 0x68) { w.Write((byte)1); w.Write(v.GetValue<bool>()); }
                    else
                    {
                        // Decimal: sinal (1 positivo) e o inteiro sem escala em 16 bytes little-endian
                        BigInteger vInteiro = BigInteger.Parse(decimal.Parse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture)
                            .ToString("F" + c.Escala, CultureInfo.InvariantCulture).Replace(".", ""));
                        byte[] vBytes = new byte[16];
                        BigInteger.Abs(vInteiro).ToByteArray(true).CopyTo(vBytes, 0);
                        w.Write((byte)17); w.Write((byte)(vInteiro.Sign < 0 ? 0 : 1)); w.Write(vBytes);
                    }
                }
            }
        }
    }
}
