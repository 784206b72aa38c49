/*
 * Exercises the MIDe client's operations against a test service built by Ambiente: cancel, query,
 * number-range voiding, manifest query and confirmation, registry lookup and last-number lookup.
 * It checks both the parsed responses and the raw jsonRequest and jsonResponse strings the client
 * keeps after each call. Each test fills ObjParametros with an Add* call and then invokes the
 * matching operation. Because the parameters and the last request and response stay on the MIDe
 * instance, several tests chain calls on one instance to see what carries over. Other tests cover
 * cloud mode (bClient false), the POS app type, daily file logging, missing setup and unreachable
 * endpoints.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Beltaro.NFe.MIDe.Model.Response;
using Beltaro.NFe.MIDe.Stubs;
using Newtonsoft.Json;
using Xunit;

namespace Beltaro.NFe.MIDe.Tests
{
    /// <summary> Os trabalhos que não leem o banco do ERP, pelo MIDe como o chamador o usa. </summary>
    public class ServicoTests
    {
        /// <summary>
        /// Issuer CNPJ used in most calls and expected back wherever the client fills the CNPJ from
        /// a key or from parameters.
        /// </summary>
        private const string Emitente = "11222333000181";
        private const string Chave90 = "35261211222333000181550010000000901102030404";
        /// <summary>
        /// The service returns this key's note with &lt;nNF&gt;91&lt;/nNF&gt;, and the voiding test
        /// expects number 91 and series 1 to be taken from it.
        /// </summary>
        private const string Chave91 = "35261211222333000181550010000000911556677885";
        private const string Chave95 = "35261211222333000181550010000000951135724681";
        private const string Destinada1 = "41261233445566000186550010000045101111122222";
        /// <summary>
        /// Exact text the client places in jsonResponse when setup is missing; it is compared
        /// literally, so any change in the client's wording fails two assertions.
        /// </summary>
        private const string Verifique = "Verifique os parametros de inicialização deste Componente AddConfig e AddServicos";

        [Fact]
        public void Cancelar_cancela_a_nota_no_servico()
        {
            // One service instance serves both calls here, and the later query is expected to
            // report 101 for the key that was just cancelled.
            ServicoMIDe oServico = Ambiente.NovoServico();
            MIDe oMIDe = Ambiente.NovoMIDe(oServico: oServico);
            oMIDe.ObjParametros.AddCancelar(Chave90, "Erro de digitacao", "13/12/2026 10:00:00");
            GlobalResponse r = oMIDe.Cancelar();
            Assert.Equal("135", r.cStat);
            Assert.Null(r.MensagemErro);
            // jsonRequest holds the body of the last request sent; the cancel is expected to go
            // out as event type 110111.
            Assert.Equal("110111", (string)JsonNode.Parse(oMIDe.jsonRequest)["tpEvento"]);

            // Calling AddConsulta on the same ObjParametros sets up a key-only query for the
            // second call.
            oMIDe.ObjParametros.AddConsulta(Chave90, "", "", "");
            Assert.Equal("101", oMIDe.Consultar().cStat);
        }

        [Fact]
        public void Consultar_pela_chave_no_modo_nuvem_entra_e_devolve_o_xml()
        {
            // Cloud mode, with the query given by key alone and CNPJ, number and series left
            // empty.
            MIDe oMIDe = Ambiente.NovoMIDe(bClient: false);
            oMIDe.ObjParametros.AddConsulta(Chave91, "", "", "");
            GlobalResponse r = oMIDe.Consultar();
            Assert.Null(r.MensagemErro);
            Assert.Equal("100", r.cStat);
            Assert.Equal(Chave91, r.chNFe);
            Assert.Contains("<nNF>91</nNF>", r.NFe);
            // A sessão do AuthenticateJson fica em ObjParametros e vai nos cabeçalhos
            Assert.Matches("^[0-9a-f]{32}$", oMIDe.ObjParametros.AutorizationToken);
            Assert.Equal("erp.servico", oMIDe.ObjParametros.CurrentUser);
        }

        [Fact]
        public void Inutilizar_uma_faixa()
        {
            MIDe oMIDe = Ambiente.NovoMIDe();
            // No key is given, so CNPJ, year, range 300 to 305 and series "1" are passed
            // explicitly; the returned XML must carry that range.
            oMIDe.ObjParametros.AddInutiliza("", Emitente, 2026, 300, 305, "1", "Falha no sistema");
            GlobalResponse r = oMIDe.Inutilizar();
            Assert.Equal("102", r.cStat);
            Assert.Equal(2, r.tpAmb);
            Assert.Contains("<nNFIni>300</nNFIni><nNFFin>305</nNFFin>", r.NFe);
        }

        [Fact]
        public void Chave_informada_da_o_CNPJ_a_serie_o_numero_e_o_ano()
        {
            MIDe oMIDe = Ambiente.NovoMIDe();
            // Only a key is given, with zero or empty fields; the request body must hold year
            // 2026, the issuer CNPJ, range 91 to 91 and series 1, and the service answers 241.
            oMIDe.ObjParametros.AddInutiliza(Chave91, "", 0, 0, 0, "", "Numero usado");
            Assert.Equal("241", oMIDe.Inutilizar().cStat);
            JsonNode oPedido = JsonNode.Parse(oMIDe.jsonRequest);
            Assert.Equal(new object[] { 2026, Emitente, 91, 91, 1 },
                new object[] { (int)oPedido["ano"], (string)oPedido["CNPJ"], (int)oPedido["nNFIni"], (int)oPedido["nNFFin"], (int)oPedido["serie"] });
        }

        [Fact]
        public void ManifestoConsulta_pagina_por_NSU_ou_busca_uma_chave()
        {
            MIDe oMIDe = Ambiente.NovoMIDe();
            // Without an NSU or a key the call pages by NSU; afterwards UltimoNSU on the
            // parameters equals the returned NSU of 3, so the next call continues from there.
            oMIDe.ObjParametros.AddManifestoConsulta(Emitente);
            ManifestoConsultaResponse r = oMIDe.ManifestoConsulta();
            Assert.Equal(3, r.ChavesDestinacaoQtde);
            Assert.Equal(3, r.NSU);
            Assert.Equal(3, oMIDe.ObjParametros.UltimoNSU);
            Assert.Equal(new[] { Destinada1, "41261233445566000186550010000045111333344440", "33261277889911000146550010000008721555566661" },
                r.ChavesDestinacaoList.Select(c => c.chNFe));
            // Retorno_Descompactado carries the same list as JSON, and its keys must match
            // ChavesDestinacaoList in order.
            Assert.Equal(r.ChavesDestinacaoList.Select(c => c.chNFe), JsonConvert.DeserializeObject<List<ChavesDestinacao>>(r.Retorno_Descompactado).Select(c => c.chNFe));

            // Passing pChaveNFe switches to a single-key lookup.
            oMIDe.ObjParametros.AddManifestoConsulta(Emitente, pChaveNFe: Destinada1);
            r = oMIDe.ManifestoConsulta();
            Assert.Equal(Destinada1, r.ChavesDestinacaoList.Single().chNFe);
            // Compared as an exact string, so property order and the absence of any other field
            // both matter.
            Assert.Equal("{\"CNPJ\":\"11222333000181\",\"chNFe\":\"" + Destinada1 + "\"}", oMIDe.jsonRequest);
        }

        [Fact]
        public void ManifestoConfirma_devolve_os_dados_do_evento()
        {
            MIDe oMIDe = Ambiente.NovoMIDe();
            // Event type 210200 is expected to come back described as "Confirmacao da Operacao",
            // with cOrgao 91 and sequence 1.
            oMIDe.ObjParametros.AddManifestoConfirma(Destinada1, Emitente, "210200", "13/12/2026 11:00:00", "Mercadoria recebida");
            GlobalResponse r = oMIDe.ManifestoConfirma();
            Assert.Equal("135", r.cStat);
            Assert.Equal("Confirmacao da Operacao", r.xEvento);
            Assert.Equal(Emitente, r.CNPJCPFDest);
            Assert.Equal("91", r.cOrgao);
            Assert.Equal(1, r.nSeqEvento);
        }

        [Fact]
        public void ConsultaCadastro_por_CNPJ_ou_CPF()
        {
            MIDe oMIDe = Ambiente.NovoMIDe();
            // The arguments are issuer, the queried document (14 digits here), IE and UF.
            oMIDe.ObjParametros.AddConsultaCadastro(Emitente, "45997418000153", "86543210", "RJ");
            CadastroResponse r = oMIDe.ConsultaCadastro();
            Assert.True(r.Habilitado);
            Assert.Equal("111", r.RetornoPadrao.cStat);

            // An 11-digit document is sent as CPF; the request keeps only CPF and omits IE and
            // CNPJ, even though an IE is passed.
            oMIDe.ObjParametros.AddConsultaCadastro(Emitente, "12345678909", "0012345670081", "MG");
            r = oMIDe.ConsultaCadastro();
            Assert.True(r.PodeEmitirNFe);
            Assert.Equal("12345678909", (string)JsonNode.Parse(oMIDe.jsonRequest)["CPF"]);
            Assert.Null(JsonNode.Parse(oMIDe.jsonRequest)["IE"]);
            Assert.Null(JsonNode.Parse(oMIDe.jsonRequest)["CNPJ"]);
        }

        [Fact]
        public void GetUltimaNota_devolve_o_maior_numero_da_serie()
        {
            // Client mode with a fresh service; the highest number for series "1" is expected as
            // the string "95".
            MIDe oMIDe = Ambiente.NovoMIDe(oServico: Ambiente.NovoServico());
            UltimaNotaResponse r = oMIDe.GetUltimaNota(Emitente, "1");
            Assert.Equal("95", r.UltimoDocumento);
            Assert.Null(r.MensagemErro);
        }

        [Fact]
        public void bGenerateFile_grava_pedido_e_resposta_no_log_do_dia()
        {
            MIDe oMIDe = Ambiente.NovoMIDe();
            // With bGenerateFile on, the request and the response are appended to separate log
            // files for the current day.
            oMIDe.bGenerateFile = true;
            oMIDe.ObjParametros.AddConsulta("", Emitente, "91", "1");
            oMIDe.Consultar();
            // The log path is the temp folder, then the upper-cased module name of the running
            // process, then Log\GC_; REQUEST_ or RESPONSE_ plus yyyyMMdd.txt completes each file
            // name.
            string vLog = string.Format("{0}\\{1}\\Log\\GC_", Path.GetTempPath(), Process.GetCurrentProcess().MainModule.ModuleName.Trim().ToUpper());
            string vDia = DateTime.Now.ToString("yyyyMMdd") + ".txt";
            // The request line carries the operation tag, the CNPJ and "NF: number-series" before
            // the JSON body.
            Assert.Contains("Consultar (1.0.0.0)] CNPJ: " + Emitente + " NF: 91-1 " + oMIDe.jsonRequest, File.ReadAllText(vLog + "REQUEST_" + vDia));
            Assert.Contains(oMIDe.jsonResponse, File.ReadAllText(vLog + "RESPONSE_" + vDia));
        }

        [Fact]
        public void Sem_os_parametros_de_inicializacao_nada_e_enviado()
        {
            // Built without Ambiente, so no config or service is set up.
            MIDe oVazio = new MIDe();
            oVazio.ObjParametros.AddConsulta(Chave91, "", "", "");
            Assert.Null(oVazio.Consultar().cStat);
            Assert.Equal(Verifique, oVazio.jsonResponse);

            MIDe oSemUrl = Ambiente.NovoMIDe();
            // An empty service URL also blocks the send; jsonRequest stays "", meaning no body was
            // built.
            oSemUrl.ObjParametros.AddServicos("", true);
            oSemUrl.ObjParametros.AddConsulta(Chave91, "", "", "");
            Assert.Null(oSemUrl.Consultar().cStat);
            Assert.Equal(Verifique, oSemUrl.jsonResponse);
            Assert.Equal("", oSemUrl.jsonRequest);
        }

        [Fact]
        public void Data_vazia_e_recusada_sem_envio_e_o_erro_nao_passa_para_a_operacao_seguinte()
        {
            MIDe oMIDe = Ambiente.NovoMIDe();
            oMIDe.ObjParametros.AddManifestoConfirma(Destinada1, Emitente, "210200", "13/12/2026 11:00:00", "x");
            // DtOCorrencia is blanked after the Add call, so validation rejects the date before
            // any request; jsonRequest stays null here, not "".
            oMIDe.ObjParametros.DtOCorrencia = "";
            GlobalResponse r = oMIDe.ManifestoConfirma();
            Assert.Contains("Data de Ocorrencia Inválida", r.MensagemErro);
            Assert.Null(r.cStat);
            Assert.Null(oMIDe.jsonRequest);

            // The next operation on the same instance succeeds and carries no leftover
            // MensagemErro from the rejected one.
            oMIDe.ObjParametros.AddConsulta(Chave91, "", "", "");
            r = oMIDe.Consultar();
            Assert.Equal("100", r.cStat);
            Assert.Null(r.MensagemErro);
        }

        [Fact]
        public void Operacoes_fora_do_seu_modo_sao_recusadas()
        {
            // Cloud mode refuses GetUltimaNota with a fixed message.
            MIDe oNuvem = Ambiente.NovoMIDe(bClient: false);
            Assert.Equal("Este recurso é valido somente para fiscal flow client ativo.", oNuvem.GetUltimaNota(Emitente, "1").MensagemErro);

            // The POS app type refuses CartaCorrecao; the message is matched literally, including
            // "/n".
            MIDe oPos = Ambiente.NovoMIDe(pTipoApp: "POS");
            oPos.ObjParametros.AddCartaCorrecao(Chave95);
            Assert.Equal("Disponível Somente para o ERP /n", oPos.CartaCorrecao().MensagemErro);
        }

        [Fact]
        public void Servico_fora_do_ar_ou_recusando_chega_a_MensagemErro()
        {
            MIDe oMIDe = Ambiente.NovoMIDe();
            // Nothing listens on loopback port 1, so the send fails; the error prefix names the
            // full URL, including each operation's path.
            oMIDe.ObjParametros.AddServicos("http://127.0.0.1:1", true);
            oMIDe.ObjParametros.AddConsulta(Chave91, "", "", "");
            Assert.StartsWith("Modulo:[Enviar (1.0.0.0)], Erro na comunicação com o Web Service http://127.0.0.1:1/NFe/Consulta/", oMIDe.Consultar().MensagemErro);
            oMIDe.ObjParametros.AddManifestoConsulta(Emitente);
            Assert.StartsWith("Modulo:[Enviar (1.0.0.0)], Erro na comunicação com o Web Service http://127.0.0.1:1/NFe/GetChaves_Manifestacao/", oMIDe.ManifestoConsulta().MensagemErro);

            // No modo nuvem a consulta de cadastro não tem caminho (CarregarPadrao): o serviço responde 404
            MIDe oNuvem = Ambiente.NovoMIDe(bClient: false);
            oNuvem.ObjParametros.AddConsultaCadastro(Emitente, "45997418000153", "86543210", "RJ");
            Assert.Contains("Erro no Web Service: 404", oNuvem.ConsultaCadastro().MensagemErro);
        }
    }
}
