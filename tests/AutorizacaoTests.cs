using System.Text.Json.Nodes;
using Beltaro.NFe.MIDe.Model.Response;
using Beltaro.NFe.MIDe.Stubs;
using Xunit;

namespace Beltaro.NFe.MIDe.Tests
{
    /// <summary>
    /// Os trabalhos que leem o banco do ERP (stand-in de erp.json): o que o serviço recebeu tem de
    /// trazer os valores do arquivo, e o chamador recebe a resposta do serviço.
    /// </summary>
    public class AutorizacaoTests
    {
        [Fact]
        public void Autorizacao_ERP_no_modo_client()
        {
            ServicoMIDe oServico = Ambiente.NovoServico();
            MIDe oMIDe = Ambiente.NovoMIDe(oServico: oServico);
            oMIDe.ObjParametros.AddAutorizacao("LOJA CENTRO", "101", "E1");
            GlobalResponse r = oMIDe.Autorizacao();
            Assert.Null(r.MensagemErro);
            Assert.Equal("100", r.cStat);
            Assert.Matches("^35\\d{4}11222333000181550010000001011\\d{9}$", r.chNFe);
            Assert.NotNull(r.nProt);
            Assert.Contains("<nNF>101</nNF>", r.NFe);

            JsonNode n = oServico.NotasRecebidas.Single();
            Assert.Equal(("1", 101L, 55, "45997418000153", 300.00m, 36.00m), ((string)n["serie"], (long)n["nNF"], (int)n["mod"], (string)n["IDCONS"], (decimal)n["vNF"], (decimal)n["vICMS"]));
            Assert.Equal(new[] { "CAM-POLO-AZ-M:61051000:12.00:1.65", "CAL-JEANS-42:62034200:24.00:3.30" },
                n["ItemNFCeList"].AsArray().Select(i => $"{i["cProd"]}:{i["NCM"]}:{i["vICMS"]}:{i["vPIS"]}"));
            Assert.Equal(new[] { "15:150.00", "15:150.00" }, n["PagNFCeList"].AsArray().Select(p => $"{p["tPag"]}:{p["vPag"]}"));
            Assert.Equal(300.00m, (decimal)n["DadosFat"]["vOrig"]);
            Assert.Equal(new[] { "001:2027-01-09", "002:2027-02-08" }, n["DupList"].AsArray().Select(d => $"{d["nDup"]}:{d["dVenc"]}"));
            Assert.Equal("12345678000195", (string)n["autXMLList"][0]["CNPJ"]);

            // Nota de serviço (ISS) com entrega em Niterói, que referencia uma NF-e pela chave e depois
            // uma NF em papel, num ERP cujos parâmetros DATA_VALIDADE_CFOP_EXPE e VALIDA_CFOP_EXPE estão NULL
            JsonNode vErp = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "erp.json")));
            vErp["PARAMETROS"][0]["VALOR_ATUAL"] = null;
            vErp["PARAMETROS"][1]["VALOR_ATUAL"] = null;
            string vArquivo = Path.GetTempFileName();
            File.WriteAllText(vArquivo, vErp.ToJsonString());
            ServidorSql oSqlNulo = new ServidorSql(vArquivo);
            oSqlNulo.Iniciar(0);
            // This connection string has no Provider=, unlike Ambiente.Conexao, and the test
            // expects it to work as well; it sends to the same oServico so the note can be read
            // back.
            MIDe oServicoNota = Ambiente.NovoMIDe(oServico: oServico, pConexao: $"Data Source=127.0.0.1,{oSqlNulo.Porta};Initial Catalog=ERP;User ID=erp;Password=erp");
            oServicoNota.ObjParametros.AddAutorizacao("LOJA CENTRO", "103", "1");
            Assert.Null(oServicoNota.Autorizacao().MensagemErro);
            n = oServico.NotasRecebidas.Last();
            Assert.Equal(("14.09", "1", 3303302), ((string)n["ItemNFCeList"][0]["CListServ"], (string)n["ItemNFCeList"][0]["indISS_ISSQN"], (int)n["ItemNFCeList"][0]["cMunFG"]));
            JsonNode vRef = n["NFrefList"].AsArray().Single();
            Assert.Equal(("35261211222333000181550010000000901102030404", "01", 4512L), ((string)vRef["refNFe"], (string)vRef["refNFList"][0]["mod"], (long)vRef["refNFList"][0]["nNF"]));
        }

        [Fact]
        public void Autorizacao_no_modo_nuvem_vai_compactada_com_a_DI()
        {
            MIDe oMIDe = Ambiente.NovoMIDe(bClient: false);
            oMIDe.ObjParametros.AddAutorizacao("LOJA CENTRO", "102", "E1");
            GlobalResponse r = oMIDe.Autorizacao();
            Assert.Null(r.MensagemErro);
            Assert.Equal("100", r.cStat);
            Assert.Matches("^35\\d{4}11222333000181550010000001021\\d{9}$", r.chNFe);

            JsonNode n = Ambiente.Servico.NotasRecebidas.Last();
            Assert.Equal(("3", "GB123456789", 1), ((string)n["TIPOIDCONS"], (string)n["IDCONS"], (int)n["tpAmb"]));
            JsonNode vItem = n["ItemNFCeList"].AsArray().Single();
            Assert.Equal(96.00m, (decimal)vItem["Grupo_II"]["vII"]);
            JsonNode vDI = vItem["DIList"].AsArray().Single();
            Assert.Equal(("2612345678", "PORTO DE SANTOS", "GTC-MILL-07"), ((string)vDI["nDI"], (string)vDI["xLocDesemb"], (string)vDI["adiList"][0]["cFabricante"]));
        }

        [Fact]
        public void Autorizacao_POS()
        {
            ServicoMIDe oServico = Ambiente.NovoServico();
            // The POS app type reads a different store and series from erp.json than the ERP type
            // does.
            MIDe oMIDe = Ambiente.NovoMIDe(pTipoApp: "POS", oServico: oServico);
            oMIDe.ObjParametros.AddAutorizacao("LOJA SHOPPING", "201", "P2");
            GlobalResponse r = oMIDe.Autorizacao();
            Assert.Null(r.MensagemErro);
            Assert.Equal("100", r.cStat);
            Assert.Matches("^35\\d{4}11222333000262550020000002011\\d{9}$", r.chNFe);

            JsonNode n = oServico.NotasRecebidas.Single();
            Assert.Equal(("2", "12345678909", "1", 159.90m), ((string)n["serie"], (string)n["IDCONS"], (string)n["indPres"], (decimal)n["vNF"]));
            JsonNode vPagto = n["PagNFCeList"].AsArray().Single();
            Assert.Equal(("03", 159.90m, "01", "A1B2C3"), ((string)vPagto["tPag"], (decimal)vPagto["vPag"], (string)vPagto["CardNFCeList"][0]["TBand"], (string)vPagto["CardNFCeList"][0]["cAut"]));
            // The POS note is expected to carry no billing group at all, not an empty one.
            Assert.Null(n["DadosFat"]);
        }

        [Fact]
        public void CartaCorrecao_envia_o_texto_do_banco_e_devolve_o_evento()
        {
            // A nota 95 tem duas cartas no banco: vai a mais recente, a primeira do arquivo
            MIDe oMIDe = Ambiente.NovoMIDe(oServico: Ambiente.NovoServico());
            oMIDe.ObjParametros.AddCartaCorrecao("35261211222333000181550010000000951135724681");
            GlobalResponse r = oMIDe.CartaCorrecao();
            Assert.Equal("135", r.cStat);
            Assert.Equal(("Carta de Correcao registrada", 1, "45997418000153", "fiscal@andrade.example"), (r.xEvento, r.nSeqEvento, r.CNPJCPFDest, r.emailDest));

            // jsonRequest holds the request MIDe sent, so its fields can be checked against the
            // database text and the event data.
            JsonNode oPedido = JsonNode.Parse(oMIDe.jsonRequest);
            Assert.Equal("ONDE SE LE PESO BRUTO 1,500 KG LEIA-SE PESO BRUTO 1,850 KG", (string)oPedido["xCorrecao"]);
            Assert.Equal("2026-12-11T15:30:00-03:00", (string)oPedido["dhEvento"]);
            Assert.Equal("110110", (string)oPedido["tpEvento"]);
        }

        [Fact]
        public void Erros_do_banco_chegam_a_MensagemErro_e_nada_e_enviado()
        {
            MIDe oMIDe = Ambiente.NovoMIDe();
            oMIDe.ObjParametros.AddAutorizacao("LOJA CENTRO", "999", "E1");
            Assert.Contains("Nota Fiscal não Encontrada Filial: LOJA CENTRO Nota: 999", oMIDe.Autorizacao().MensagemErro);
            Assert.Null(oMIDe.jsonRequest);

            MIDe oCarta = Ambiente.NovoMIDe();
            oCarta.ObjParametros.AddCartaCorrecao("35261211222333000181550010000000911556677885");
            Assert.Contains("Carta de Correção não Localizada", oCarta.CartaCorrecao().MensagemErro);
            Assert.Null(oCarta.jsonRequest);

            // The test expects nothing to listen on port 1, and Connect Timeout=1 keeps the failed
            // connection attempt short.
            MIDe oFechado = Ambiente.NovoMIDe(pConexao: "Data Source=127.0.0.1,1;Initial Catalog=ERP;User ID=erp;Password=erp;Connect Timeout=1");
            oFechado.ObjParametros.AddAutorizacao("LOJA CENTRO", "101", "E1");
            // The expected text is the connection error message from SqlClient, passed through
            // unchanged into MensagemErro.
            Assert.Contains("error occurred while establishing a connection to SQL Server", oFechado.Autorizacao().MensagemErro);
            Assert.Null(oFechado.jsonRequest);
        }
    }
}
