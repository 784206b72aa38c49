// STAND-IN, not the real service. It stands in for the MIDe web service (cloud mode: /api/...
// paths, sign-in with AuthenticateJson) and for the local client program of client mode (/NFe/...
// paths, no sign-in). It answers each operation by the end of the request's path, whatever the
// base before it, from what the request says, from the notes and events it has recorded since it
// started, and from servico.json (notes already authorised, notes addressed to a CNPJ, taxpayers).
// Plain HTTP/1.1 on 127.0.0.1; it also takes proxy-form requests ("POST http://host/path"), so
// cloud mode reaches it through the proxy setting while the library's addresses stay as they are.
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Beltaro.NFe.MIDe.Stubs
{
    public class ServicoMIDe
    {
        public int Porta { get; private set; }

        /// <summary> Notas recebidas para autorização, como o serviço as leu (já descompactadas). </summary>
        public List<JsonObject> NotasRecebidas { get; } = new List<JsonObject>();

        private class NotaRegistrada
        {
            public string Chave, CNPJ, Destinatario, Email, Protocolo, Xml;
            public int Serie, SeqCCe;
            public long NNF;
            public decimal VNF;
            public bool Cancelada;
        }

        // Caminho (fim) -> operação; as rotas da nuvem exigem um token emitido pelo AuthenticateJson
        private static readonly (string Fim, string Operacao, bool Nuvem)[] oRotas =
        {
            ("/authenticatejson", "Autenticar", false),
            ("/nfe/autorizajson", "Autorizar", false), ("/api/nfwebapi/envianfejsoncompactado", "Autorizar", true),
            ("/nfe/cancela", "Cancelar", false), ("/api/nfwebapi/cancelanfe", "Cancelar", true),
            ("/nfe/consulta", "Consultar", false), ("/api/nfwebapi/consultanfe", "Consultar", true),
            ("/nfe/inutiliza", "Inutilizar", false), ("/api/nfwebapi/inutilizanfe", "Inutilizar", true),
            ("/nfe/cartacorrecao", "CartaCorrecao", false), ("/api/nfwebapi/cartacorrecaonfe", "CartaCorrecao", true),
            ("/nfe/getchaves_manifestacao", "Destinadas", false), ("/api/nfwebapi/chaves_manifestacao", "Destinadas", true),
            ("/nfentrada/manifesta", "Manifestar", false), ("/api/nfentradawebapi/enviamanifestacaonfeentrada", "Manifestar", true),
            ("/nfe/consultacadastro", "Cadastro", false),
            ("/nfe/getultimanota", "UltimaNota", false),
        };

        private static readonly Dictionary<string, string> oEventosManifesto = new Dictionary<string, string>
        {
            ["210200"] = "Confirmacao da Operacao",
            ["210210"] = "Ciencia da Operacao",
            ["210220"] = "Desconhecimento da Operacao",
            ["210240"] = "Operacao nao Realizada",
        };

        private static readonly JsonSerializerOptions oJson = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly List<NotaRegistrada> oNotas = new List<NotaRegistrada>();
        private readonly List<JsonObject> oDestinadas = new List<JsonObject>();
        private readonly List<JsonObject> oContribuintes = new List<JsonObject>();
        private readonly HashSet<string> oTokens = new HashSet<string>();
        private readonly object oTrava = new object();
        private TcpListener oListener;
        private long nProtocolo;

        public ServicoMIDe(string pArquivo)
        {
            JsonNode oDados = JsonNode.Parse(File.ReadAllText(pArquivo));
            oContribuintes.AddRange(oDados["contribuintes"].AsArray().Select(n => n.AsObject()));
            oDestinadas.AddRange(oDados["notasDestinadas"].AsArray().Select(n => n.AsObject()));
            foreach (JsonNode n in oDados["notasAutorizadas"].AsArray())
            {
                NotaRegistrada r = new NotaRegistrada
                {
                    Chave = Texto(n["chNFe"]), CNPJ = Texto(n["CNPJ"]), Serie = (int)Numero(n["serie"]), NNF = Numero(n["nNF"]),
                    Destinatario = Texto(n["destinatario"]), Email = Texto(n["email"]), VNF = Valor(n["vNF"]), Protocolo = NovoProtocolo()
                };
                r.Xml = XmlNota(r, new JsonArray());
                oNotas.Add(r);
            }
        }

        public void Iniciar(int pPorta)
        {
            oListener = new TcpListener(IPAddress.Loopback, pPorta);
            oListener.Start();
            Porta = ((IPEndPoint)oListener.LocalEndpoint).Port;
            new Thread(() => { while (true) { TcpClient c = oListener.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(_ => Atender(c)); } }) { IsBackground = true }.Start();
        }

        private void Atender(TcpClient oCliente)
        {
            using (oCliente)
            {
                NetworkStream s = oCliente.GetStream();
                MemoryStream vCabecalho = new MemoryStream();
                int b;
                while ((b = s.ReadByte()) >= 0)
                {
                    vCabecalho.WriteByte((byte)b);
                    if (vCabecalho.Length >= 4 && Encoding.ASCII.GetString(vCabecalho.ToArray(), (int)vCabecalho.Length - 4, 4) == "\r\n\r\n") break;
                }
                string[] vLinhas = Encoding.ASCII.GetString(vCabecalho.ToArray()).Split("\r\n");
                string[] vPedido = vLinhas[0].Split(' ');
                if (vPedido.Length < 2) return;
                Dictionary<string, string> vCabecalhos = vLinhas.Skip(1).Where(l => l.Contains(':'))
                    .ToDictionary(l => l[..l.IndexOf(':')].Trim(), l => l[(l.IndexOf(':') + 1)..].Trim(), StringComparer.OrdinalIgnoreCase);
                byte[] vCorpo = new byte[vCabecalhos.TryGetValue("Content-Length", out string vTamanho) ? int.Parse(vTamanho) : 0];
                s.ReadExactly(vCorpo);

                // Forma de proxy (endereço completo) ou forma de origem (só o caminho)
                Uri vUri = new Uri(vPedido[1].StartsWith("http", StringComparison.OrdinalIgnoreCase) ? vPedido[1] : "http://servico" + vPedido[1]);
                (int vStatus, string vResposta) = Responder(vUri, vCabecalhos, Encoding.UTF8.GetString(vCorpo));

                byte[] vSaida = Encoding.UTF8.GetBytes(vResposta);
                byte[] vInicio = Encoding.ASCII.GetBytes($"HTTP/1.1 {vStatus} {(HttpStatusCode)vStatus}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {vSaida.Length}\r\nConnection: close\r\n\r\n");
                s.Write(vInicio);
                s.Write(vSaida);
            }
        }

        private (int, string) Responder(Uri pUri, Dictionary<string, string> pCabecalhos, string pCorpo)
        {
            string vCaminho = pUri.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            var vRota = oRotas.FirstOrDefault(r => vCaminho.EndsWith(r.Fim));
            if (vRota.Operacao == null) return (404, "{\"Message\":\"Caminho desconhecido: " + pUri.AbsolutePath + "\"}");

            lock (oTrava)
            {
                if (vRota.Nuvem && !(pCabecalhos.TryGetValue("AutorizationToken", out string vToken) && oTokens.Contains(vToken)))
                    return (401, "{\"Message\":\"Token de autorizacao ausente ou invalido\"}");
                try
                {
                    Dictionary<string, string> vConsulta = pUri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => p.Split('=', 2)).ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "", StringComparer.OrdinalIgnoreCase);
                    if (vRota.Operacao == "Autenticar") return Autenticar(vConsulta);
                    if (vRota.Operacao == "UltimaNota") return (200, UltimaNota(vConsulta).ToJsonString(oJson));

                    // A autorização da nuvem chega compactada num único campo de formulário
                    if (vRota.Operacao == "Autorizar" && vRota.Nuvem)
                        pCorpo = Descompacta(WebUtility.UrlDecode(pCorpo.Split('=', 2)[1]));
                    JsonObject oPedido = JsonNode.Parse(pCorpo).AsObject();
                    JsonObject oResposta = vRota.Operacao switch
                    {
                        "Autorizar" => Autorizar(oPedido),
                        "Cancelar" => Cancelar(oPedido),
                        "Consultar" => Consultar(oPedido),
                        "Inutilizar" => Inutilizar(oPedido),
                        "CartaCorrecao" => CartaCorrecao(oPedido),
                        "Destinadas" => Destinadas(oPedido),
                        "Manifestar" => Manifestar(oPedido),
                        _ => Cadastro(oPedido),
                    };
                    return (200, oResposta.ToJsonString(oJson));
                }
                catch (Exception ex)
                {
                    return (400, new JsonObject { ["Message"] = "Pedido invalido: " + ex.Message }.ToJsonString(oJson));
                }
            }
        }

        private (int, string) Autenticar(Dictionary<string, string> pConsulta)
        {
            string[] vCampos = { "applicationId", "username", "password" };
            if (vCampos.Any(c => string.IsNullOrEmpty(pConsulta.GetValueOrDefault(c))))
                return (401, "{\"Message\":\"Informe applicationId, username e password\"}");

            string vToken = Guid.NewGuid().ToString("N");
            oTokens.Add(vToken);
            string[] vValores = { pConsulta["applicationId"], vToken, pConsulta["username"], "NFe" };
            JsonArray vLista = new JsonArray(vValores.Select((v, i) => (JsonNode)new JsonObject { ["Key"] = i + 1, ["Value"] = v }).ToArray());
            return (200, new JsonObject { ["AuthenticateJsonResult"] = vLista }.ToJsonString(oJson));
        }

        private JsonObject Autorizar(JsonObject pNota)
        {
            NotasRecebidas.Add(pNota);
            JsonArray vItens = pNota["ItemNFCeList"] as JsonArray ?? new JsonArray();
            long vNNF = Numero(pNota["nNF"]);
            if (vNNF <= 0 || vItens.Count == 0 || !int.TryParse(Texto(pNota["serie"]), out int vSerie))
                return Rejeicao("225", "Rejeicao: Falha no Schema XML da NF-e (numero, serie ou itens ausentes)");

            string vEmitente = Texto(pNota["CNPJ"]) ?? Texto(pNota["CPF"]);
            JsonObject oEmitente = Contribuinte(vEmitente);
            if (oEmitente == null || !(bool)oEmitente["Habilitado"])
                return Rejeicao("203", "Rejeicao: Emissor nao habilitado para emissao da NF-e");
            if (oNotas.Any(n => n.CNPJ == vEmitente && n.Serie == vSerie && n.NNF == vNNF))
                return Rejeicao("204", "Rejeicao: Duplicidade de NF-e");

            DateTime vEmissao = DateTimeOffset.TryParse(Texto(pNota["dhEmi"]), out DateTimeOffset o) ? o.DateTime : DateTime.Now;
            string vChave = Texto(oEmitente["cUF"]) + vEmissao.ToString("yyMM") + vEmitente.PadLeft(14, '0')
                          + Numero(pNota["mod"]).ToString("00") + vSerie.ToString("000") + vNNF.ToString("000000000")
                          + Math.Max(1, Numero(pNota["tpEmis"])) + Random.Shared.Next(100000000).ToString("00000000");
            vChave += DigitoVerificador(vChave);

            NotaRegistrada r = new NotaRegistrada
            {
                Chave = vChave, CNPJ = vEmitente, Serie = vSerie, NNF = vNNF, Destinatario = Texto(pNota["IDCONS"]),
                Email = Texto(pNota["email"]), VNF = Valor(pNota["vNF"]), Protocolo = NovoProtocolo()
            };
            r.Xml = XmlNota(r, vItens);
            oNotas.Add(r);

            JsonObject oResposta = Resposta("100", "Autorizado o uso da NF-e", r);
            oResposta["XmlCompactado"] = Compacta(r.Xml);
            return oResposta;
        }

        private JsonObject Cancelar(JsonObject pPedido)
        {
            NotaRegistrada r = oNotas.FirstOrDefault(n => n.Chave == Texto(pPedido["chNFe"]));
            if (r == null) return Rejeicao("217", "Rejeicao: NF-e nao consta na base de dados da SEFAZ");
            if (r.Cancelada) return Rejeicao("218", "Rejeicao: NF-e ja esta cancelada na base de dados da SEFAZ");
            r.Cancelada = true;
            return Resposta("135", "Evento registrado e vinculado a NF-e", r, NovoProtocolo());
        }

        private JsonObject Consultar(JsonObject pPedido)
        {
            NotaRegistrada r = oNotas.FirstOrDefault(n => n.CNPJ == Texto(pPedido["CNPJ"]) && n.Serie == (int)Numero(pPedido["serie"]) && n.NNF == Numero(pPedido["nNF"]));
            if (r == null) return Rejeicao("217", "Rejeicao: NF-e nao consta na base de dados da SEFAZ");
            JsonObject oResposta = r.Cancelada ? Resposta("101", "Cancelamento de NF-e homologado", r) : Resposta("100", "Autorizado o uso da NF-e", r);
            if (Texto(pPedido["DevolveXml"]) == "true") oResposta["NFe"] = r.Xml;
            return oResposta;
        }

        private JsonObject Inutilizar(JsonObject pPedido)
        {
            string vCNPJ = Texto(pPedido["CNPJ"]);
            int vSerie = (int)Numero(pPedido["serie"]);
            long vInicio = Numero(pPedido["nNFIni"]), vFim = Numero(pPedido["nNFFin"]);
            JsonObject oEmitente = Contribuinte(vCNPJ);
            if (oEmitente == null) return Rejeicao("203", "Rejeicao: Emissor nao habilitado para emissao da NF-e");
            if (oNotas.Any(n => n.CNPJ == vCNPJ && n.Serie == vSerie && n.NNF >= vInicio && n.NNF <= vFim))
                return Rejeicao("241", "Rejeicao: Um numero da faixa ja foi utilizado");

            string vProtocolo = NovoProtocolo();
            XElement vXml = new XElement("retInutNFe", new XElement("infInut",
                new XElement("tpAmb", Numero(pPedido["tpAmb"])), new XElement("cStat", 102), new XElement("xMotivo", "Inutilizacao de numero homologado"),
                new XElement("cUF", Texto(oEmitente["cUF"])), new XElement("ano", Numero(pPedido["ano"])), new XElement("CNPJ", vCNPJ),
                new XElement("serie", vSerie), new XElement("nNFIni", vInicio), new XElement("nNFFin", vFim),
                new XElement("dhRecbto", Agora()), new XElement("nProt", vProtocolo)));
            return new JsonObject { ["cStat"] = "102", ["xMotivo"] = "Inutilizacao de numero homologado", ["nProt"] = vProtocolo, ["dhRetorno"] = Agora(), ["NFe"] = vXml.ToString(SaveOptions.DisableFormatting) };
        }

        private JsonObject CartaCorrecao(JsonObject pPedido)
        {
            NotaRegistrada r = oNotas.FirstOrDefault(n => n.Chave == Texto(pPedido["chNFe"]));
            if (r == null) return Rejeicao("217", "Rejeicao: NF-e nao consta na base de dados da SEFAZ");
            r.SeqCCe++;
            string vProtocolo = NovoProtocolo();
            JsonObject oResposta = Resposta("135", "Evento registrado e vinculado a NF-e", r, vProtocolo);
            oResposta["NFe"] = XmlEvento((int)Numero(pPedido["tpAmb"]), r.Chave[..2], r.Chave, "110110", "Carta de Correcao registrada", r.SeqCCe, r.Destinatario, r.Email, vProtocolo);
            return oResposta;
        }

        private JsonObject Destinadas(JsonObject pPedido)
        {
            string vCNPJ = Texto(pPedido["CNPJ"]), vChave = Texto(pPedido["chNFe"]);
            long vUltimo = Numero(pPedido["UltimoNSU"]);
            List<JsonObject> vTodas = oDestinadas.Where(d => Texto(d["CNPJDest"]) == vCNPJ).OrderBy(d => Numero(d["NSU"])).ToList();
            // Com chNFe, só aquela nota; senão as de NSU acima do último, no máximo duas por página
            List<JsonObject> vPagina = string.IsNullOrEmpty(vChave)
                ? vTodas.Where(d => Numero(d["NSU"]) > vUltimo).Take(2).ToList()
                : vTodas.Where(d => Texto(d["chNFe"]) == vChave).ToList();
            long vNSU = vPagina.Count > 0 ? Numero(vPagina[^1]["NSU"]) : vUltimo;

            JsonArray vLista = new JsonArray(vPagina.Select(d => (JsonNode)new JsonObject(d.Where(c => c.Key != "CNPJDest")
                .Select(c => KeyValuePair.Create(c.Key, c.Key == "NSU" ? JsonValue.Create(Texto(c.Value)) : c.Value?.DeepClone())))).ToArray());
            return new JsonObject
            {
                ["NSU"] = vNSU,
                ["IndCont"] = string.IsNullOrEmpty(vChave) && vTodas.Any(d => Numero(d["NSU"]) > vNSU) ? "1" : "0",
                ["xMotivo"] = vPagina.Count > 0 ? "Documento localizado" : "Nenhum documento localizado",
                ["Retorno_Compactado"] = Compacta(vLista.ToJsonString(oJson)),
            };
        }

        private JsonObject Manifestar(JsonObject pPedido)
        {
            string vCNPJ = Texto(pPedido["CNPJDest"]), vChave = Texto(pPedido["chNFe"]);
            if (!oDestinadas.Any(d => Texto(d["CNPJDest"]) == vCNPJ && Texto(d["chNFe"]) == vChave))
                return Rejeicao("217", "Rejeicao: NF-e nao consta como destinada ao CNPJ " + vCNPJ);
            if (!oEventosManifesto.TryGetValue(Texto(pPedido["tpEvento"]) ?? "", out string vEvento))
                return Rejeicao("491", "Rejeicao: Tipo de evento de manifestacao invalido");

            string vProtocolo = NovoProtocolo();
            return new JsonObject
            {
                ["cStat"] = "135", ["xMotivo"] = "Evento registrado e vinculado a NF-e", ["chNFe"] = vChave, ["nProt"] = vProtocolo, ["dhRetorno"] = Agora(),
                ["tpEvento"] = Texto(pPedido["tpEvento"]),
                ["NFe"] = XmlEvento((int)Numero(pPedido["tpAmb"]), "91", vChave, Texto(pPedido["tpEvento"]), vEvento, 1, vCNPJ, null, vProtocolo),
            };
        }

        private JsonObject Cadastro(JsonObject pPedido)
        {
            string vDocumento = Texto(pPedido["CNPJ"]) ?? Texto(pPedido["CPF"]);
            JsonObject c = Contribuinte(vDocumento);
            bool bHabilitado = c != null && (bool)c["Habilitado"];
            return new JsonObject
            {
                ["Habilitado"] = bHabilitado, ["PodeEmitirNFe"] = bHabilitado, ["PodeEmitirCTe"] = false,
                ["RetornoPadrao"] = c == null
                    ? new JsonObject { ["cStat"] = "259", ["xMotivo"] = "Rejeicao: CNPJ/CPF da consulta nao cadastrado como contribuinte na UF" }
                    : new JsonObject { ["cStat"] = "111", ["xMotivo"] = "Consulta cadastro com uma ocorrencia: " + Texto(c["xNome"]) + " IE " + Texto(c["IE"]) + " " + Texto(c["UF"]) },
            };
        }

        private JsonObject UltimaNota(Dictionary<string, string> pConsulta)
        {
            int vSerie = int.Parse(pConsulta.GetValueOrDefault("Serie", "0"));
            long vUltima = oNotas.Where(n => n.CNPJ == pConsulta.GetValueOrDefault("CNPJ") && n.Serie == vSerie).Select(n => n.NNF).DefaultIfEmpty(0).Max();
            return new JsonObject { ["cStat"] = "100", ["xMotivo"] = "Ultimo numero autorizado", ["UltimoDocumento"] = vUltima.ToString() };
        }

        private JsonObject Contribuinte(string pDocumento) =>
            oContribuintes.FirstOrDefault(c => pDocumento != null && (Texto(c["CNPJ"]) == pDocumento || Texto(c["CPF"]) == pDocumento));

        private static JsonObject Rejeicao(string pStat, string pMotivo) =>
            new JsonObject { ["cStat"] = pStat, ["xMotivo"] = pMotivo, ["dhRetorno"] = Agora() };

        private static JsonObject Resposta(string pStat, string pMotivo, NotaRegistrada r, string pProtocolo = null) =>
            new JsonObject { ["cStat"] = pStat, ["xMotivo"] = pMotivo, ["chNFe"] = r.Chave, ["nProt"] = pProtocolo ?? r.Protocolo, ["dhRetorno"] = Agora() };

        private string NovoProtocolo() => "1" + DateTime.Now.ToString("yy") + (++nProtocolo).ToString("000000000000");

        private static string XmlNota(NotaRegistrada r, JsonArray pItens)
        {
            XElement vInfNFe = new XElement("infNFe", new XAttribute("Id", "NFe" + r.Chave),
                new XElement("ide", new XElement("serie", r.Serie), new XElement("nNF", r.NNF)),
                new XElement("emit", new XElement("CNPJ", r.CNPJ)),
                new XElement("dest", new XElement(TagDocumento(r.Destinatario, ""), r.Destinatario), new XElement("email", r.Email)),
                pItens.Select((it, i) => new XElement("det", new XAttribute("nItem", i + 1), new XElement("prod",
                    new[] { "cProd", "xProd", "NCM", "CFOP", "uCom", "qCom", "vUnCom", "vProd" }.Select(c => new XElement(c, Texto(it[c])))))),
                new XElement("total", new XElement("ICMSTot", new XElement("vNF", r.VNF.ToString("0.00", CultureInfo.InvariantCulture)))));
            XElement vProt = new XElement("protNFe", new XElement("infProt", new XElement("chNFe", r.Chave), new XElement("nProt", r.Protocolo),
                new XElement("cStat", 100), new XElement("xMotivo", "Autorizado o uso da NF-e")));
            return new XElement("nfeProc", new XAttribute("versao", "4.00"), new XElement("NFe", vInfNFe), vProt).ToString(SaveOptions.DisableFormatting);
        }

        private static string XmlEvento(int pAmbiente, string pOrgao, string pChave, string pTipo, string pDescricao, int pSeq, string pDestinatario, string pEmail, string pProtocolo) =>
            new XElement("TretEvento", new XAttribute("versao", "1.00"), new XElement("infEvento",
                new XElement("tpAmb", pAmbiente), new XElement("cOrgao", pOrgao), new XElement("cStat", 135),
                new XElement("xMotivo", "Evento registrado e vinculado a NF-e"), new XElement("chNFe", pChave),
                new XElement("tpEvento", pTipo), new XElement("xEvento", pDescricao), new XElement("nSeqEvento", pSeq),
                pDestinatario == null ? null : new XElement(TagDocumento(pDestinatario, "Dest"), pDestinatario),
                pEmail == null ? null : new XElement("emailDest", pEmail),
                new XElement("dhRegEvento", Agora()), new XElement("nProt", pProtocolo))).ToString(SaveOptions.DisableFormatting);

        private static string TagDocumento(string pDocumento, string pSufixo) =>
            (pDocumento?.Length == 14 ? "CNPJ" : pDocumento?.Length == 11 && pDocumento.All(char.IsDigit) ? "CPF" : "idEstrangeiro") + pSufixo;

        private static int DigitoVerificador(string pChave)
        {
            int vSoma = 0, vPeso = 2;
            for (int i = pChave.Length - 1; i >= 0; i--)
            {
                vSoma += (pChave[i] - '0') * vPeso;
                vPeso = vPeso == 9 ? 2 : vPeso + 1;
            }
            int vDigito = 11 - vSoma % 11;
            return vDigito >= 10 ? 0 : vDigito;
        }

        private static string Agora() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);

        private static string Texto(JsonNode n) =>
            n == null ? null : n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString();

        private static long Numero(JsonNode n) => string.IsNullOrEmpty(Texto(n)) ? 0 : long.Parse(Texto(n), CultureInfo.InvariantCulture);

        private static decimal Valor(JsonNode n) => n == null ? 0 : decimal.Parse(Texto(n), CultureInfo.InvariantCulture);

        private static string Compacta(string pTexto)
        {
            MemoryStream vSaida = new MemoryStream();
            using (GZipStream vGzip = new GZipStream(vSaida, CompressionMode.Compress)) vGzip.Write(Encoding.UTF8.GetBytes(pTexto));
            return Convert.ToBase64String(vSaida.ToArray());
        }

        private static string Descompacta(string pTexto)
        {
            using GZipStream vGzip = new GZipStream(new MemoryStream(Convert.FromBase64String(pTexto)), CompressionMode.Decompress);
            return new StreamReader(vGzip, Encoding.UTF8).ReadToEnd();
        }
    }
}
