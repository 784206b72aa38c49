/*
 * Holds configuration, service settings and per-operation input for NF-e requests in one mutable
 * object that COM clients can create. Callers set the environment with AddConfig and AddServicos,
 * then CarregarPadrao fills the endpoint paths, and the Add* methods load the input for a single
 * operation. Those methods trim their strings and share fields such as ChaveNFe, CNPJ, Motivo,
 * TpEvento and NotaFiscal, so each call overwrites what the previous operation left.
 * ValidaParametros reports whether the basic configuration is present.
 */
using Beltaro.NFe.MIDe.Model;
using System;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace Beltaro.NFe.MIDe.Model
{
    [ClassInterface(ClassInterfaceType.AutoDual), ProgId("Beltaro.NFe.MIDe.Model.Parametros")]
    [DataContract]
    public class Parametros
    {
        /// <summary>
        /// COM activation needs a public parameterless constructor; every field starts null, zero
        /// or false.
        /// </summary>
        public Parametros()
        {
        }

        #region 'Configuração'
        public string ConnectionString { get; set; }
        public string TipoApp { get; set; }
        /// <summary>
        /// CarregarPadrao treats 2 as homologation; every other value, including an unset 0,
        /// selects the production address and credentials.
        /// </summary>
        public byte TpAmbiente { get; set; }
        public string VersaoNFe { get; set; }
        public bool GeraDanfe { get; set; }
        /// <summary>
        /// Chooses which endpoint set CarregarPadrao loads, and makes URL_Servico required in
        /// ValidaParametros.
        /// </summary>
        public bool UsaClient { get; set; }
        #endregion

        #region 'Serviços'
        public string ApplicationID { get; set; }
        public string Usuario { get; set; }
        public string Senha { get; set; }
        public string URL_Servico { get; set; }
        public string CurrentCompany { get; set; }
        public string AutorizationToken { get; set; }
        public string CurrentUser { get; set; }
        public string AccessGroup { get; set; }
        /// <summary>
        /// The API_* paths are filled by CarregarPadrao; a path is left as an empty string when the
        /// selected route has no such endpoint.
        /// </summary>
        public string API_Autenticacao { get; set; }
        public string API_Autorizacao { get; set; }
        public string API_Cancelar { get; set; }
        public string API_Consultar { get; set; }
        public string API_Inutilizar { get; set; }
        public string API_CartaCorrecao { get; set; }
        public string API_ManifestoConsulta { get; set; }
        public string API_ManifestoConfirma { get; set; }
        public string API_ConsultaCadastro { get; set; }
        public string API_UltimaNumeracao { get; set; }

        #endregion

        #region 'Autorização de NF-e (Envio)'
        public string NotaFiscal { get; set; }
        public string SerieNota { get; set; }
        public string NomeFilial { get; set; }
        #endregion

        #region 'Cancelamento de NF-e'
        public string ChaveNFe { get; set; }
        public string NumProtocolo { get; set; }
        public string Motivo { get; set; }
        /// <summary>
        /// Shared by cancellation and manifest confirmation; AddCancelar supplies a default value
        /// when the caller passes none.
        /// </summary>
        public string TpEvento { get; set; }
        public string CNPJ { get; set; }
        #endregion

        #region 'Manifesto de NF-e'
        public bool IndicaResumo { get; set; }

        #endregion

        #region 'Inutilização de NF-e'
        public int Ano { get; set; }
        public int Nota_Ini { get; set; }
        public int Nota_Fim { get; set; }
        #endregion

        #region 'Consulta Cadastro'
        public string CNPJ_Consulta { get; set; }
        public string CPF_Consulta { get; set; }
        public string IE { get; set; }
        public string UF { get; set; }
        #endregion

        #region 'Manifesto Destinadas'
        public short SituacaoNFe { get; set; }
        public short SituacaoManifestacao { get; set; }
        public int UltimoNSU { get; set; }
        #endregion

        #region 'Manifesto de Confirmação'
        /// <summary>
        /// Written by AddCancelar and AddManifestoConfirma, both of which re-format a parsed date
        /// with seconds precision and a time-zone offset.
        /// </summary>
        public string DtOCorrencia { get; set; }
        #endregion

        public string Ativar_Modo_Teste { get; set; }

        /// <summary>
        /// Depends on UsaClient and TpAmbiente, so call it after AddServicos and AddConfig; the
        /// non-client branch replaces the URL_Servico that AddServicos stored.
        /// </summary>
        public void CarregarPadrao()
        {
            // Set on both routes, before the branch.
            ApplicationID = "<APPLICATION_ID>";

            if (UsaClient)
            {
                API_Autorizacao = "/NFe/AutorizaJSON/";
                API_Cancelar = "/NFe/Cancela/";
                API_Consultar = "/NFe/Consulta/";
                API_Inutilizar = "/NFe/Inutiliza/";
                API_CartaCorrecao = "/NFe/CartaCorrecao/";
                API_ManifestoConsulta = "/NFe/GetChaves_Manifestacao/";
                API_ManifestoConfirma = "/NFEntrada/Manifesta/";
                API_ConsultaCadastro = "/NFe/ConsultaCadastro/";
                API_UltimaNumeracao = "/NFe/GetUltimaNota";

                // On the client route, authentication is not used; URL_Servico keeps the value
                // AddServicos stored.
                API_Autenticacao = "";
                Usuario = "";
                Senha = "";
            }
            else
            {
                API_Autenticacao = "/Beltaro-TCS0101-BO-TcsAutorizacao-TcsAutorizacaoDomainService.svc/json/AuthenticateJson";
                API_Autorizacao = "/api/NFWebApi/EnviaNFeJsonCompactado";
                API_Cancelar = "/api/NFWebApi/CancelaNFe";
                API_Consultar = "/api/NFWebApi/ConsultaNFe";
                API_Inutilizar = "/api/NFWebApi/InutilizaNFe";
                API_CartaCorrecao = "/api/NFWebApi/CartaCorrecaoNFe";
                API_ManifestoConsulta = "/api/NFWebApi/Chaves_Manifestacao";
                API_ManifestoConfirma = "/api/nfentradawebapi/enviamanifestacaonfeentrada";
                // The non-client route has no registry-lookup or last-number endpoint, so both
                // paths are set to empty strings.
                API_ConsultaCadastro = "";
                API_UltimaNumeracao = "";

                if (TpAmbiente == 2) // Homologação
                {
                    URL_Servico = "https://apimanagement-homologacao.example";
                    Usuario = "erp.servico";
                    Senha = "<SENHA_HOMOLOGACAO>";
                }
                else
                {
                    URL_Servico = "http://cloud-producao.example/service/";
                    Usuario = "erp.servico";
                    Senha = "<SENHA_PRODUCAO>";
                }
            }
        }

        public void AddConfig(string pConnectionString, string pTipoApp, byte pTpAmbiente, string pVersaoNFe, bool pGeraDanfe)
        {
            // Trim throws NullReferenceException on a null string argument; ToUpper uses the
            // current culture.
            ConnectionString = pConnectionString.Trim();
            TipoApp = pTipoApp.Trim().ToUpper();
            TpAmbiente = pTpAmbiente;
            VersaoNFe = pVersaoNFe.Trim();
            GeraDanfe = pGeraDanfe;
        }

        public void AddServicos(string pURL_Servico, bool pUsaClient)
        {
            // Overwritten by CarregarPadrao when UsaClient is false.
            URL_Servico = pURL_Servico.Trim();
            UsaClient = pUsaClient;
        }

        public void AddAutorizacao(string pNomeFilial, string pNotaFiscal, string pSerieNota)
        {
            NomeFilial = pNomeFilial.Trim();
            NotaFiscal = pNotaFiscal.Trim();
            // SerieNota is stored as given, without trimming, so it may be null; the other two
            // arguments must be non-null.
            SerieNota = pSerieNota;
        }

        public void AddCancelar(string pChaveNFe, string pMotivo, string pDtOCorrencia, string pTpEvento = "110111")
        {
            ChaveNFe = pChaveNFe.Trim();
            Motivo = pMotivo.Trim();
            // DateTime.Parse follows the current culture and throws FormatException on unparsable
            // text. ChaveNFe and Motivo have already been replaced at that point, but TpEvento has
            // not.
            DtOCorrencia = DateTime.Parse(pDtOCorrencia.Trim()).ToString("yyyy-MM-ddTHH:mm:sszzzz");
            TpEvento = pTpEvento.Trim();
        }

        public void AddCartaCorrecao(string pChaveNFe)
        {
            // Stored untrimmed, unlike the other Add* methods, and null is accepted.
            ChaveNFe = pChaveNFe;
        }

        public void AddConsulta(string pChaveNFe, string pCNPJ, string pNotaFiscal, string pSerieNota)
        {
            ChaveNFe = pChaveNFe.Trim();
            CNPJ = pCNPJ.Trim();
            NotaFiscal = pNotaFiscal.Trim();
            SerieNota = pSerieNota;
        }

        public void AddInutiliza(string pChaveNFe, string pCNPJ, int pAno, int pNota_Ini, int pNota_Fim, string pSerieNota, string pMotivo)
        {
            ChaveNFe = pChaveNFe.Trim();
            CNPJ = pCNPJ.Trim();
            Ano = pAno;
            Nota_Ini = pNota_Ini;
            // A final number of 0 means a single-number range: (150, 0) stores 150 to 150.
            Nota_Fim = (pNota_Fim == 0 ? pNota_Ini : pNota_Fim);
            SerieNota = pSerieNota;
            Motivo = pMotivo.Trim();
        }

        public void AddConsultaCadastro(string pCNPJ, string pCNPJCPF_Consulta, string pIE, string pUF)
        {
            CNPJ = pCNPJ.Trim();
            // Length is checked after trimming. More than 11 characters counts as a CNPJ (14
            // digits), otherwise as a CPF (11 digits). Only one of CNPJ_Consulta or CPF_Consulta
            // is written; the other is cleared, so an earlier lookup's document is not sent.
            if (pCNPJCPF_Consulta.Trim().Length > 11)
            {
                // The test counts characters, not digits, so a punctuated CPF such as
                // 123.456.789-01 has 14 characters and takes this branch.
                CNPJ_Consulta = pCNPJCPF_Consulta.Trim();
                CPF_Consulta = null;
                // IE is kept only for CNPJ lookups; the CPF branch clears it.
                IE = pIE.Trim();
            }
            else
            {
                CPF_Consulta = pCNPJCPF_Consulta.Trim();
                CNPJ_Consulta = null;
                IE = null;
            }
            UF = pUF.Trim();
        }

        /// <summary>
        /// The defaults store 1 for both situation fields, 0 for UltimoNSU and an empty ChaveNFe.
        /// </summary>
        public void AddManifestoConsulta(string pCNPJ, short pSituacaoNFe = 1, short pSituacaoManifestacao = 1, int pUltimoNSU = 0, string pChaveNFe = "", bool pIndicaResumo = true)
        {
            CNPJ = pCNPJ.Trim();
            SituacaoNFe = pSituacaoNFe;
            SituacaoManifestacao = pSituacaoManifestacao;
            UltimoNSU = pUltimoNSU;
            ChaveNFe = pChaveNFe.Trim();
            IndicaResumo = pIndicaResumo;
        }

        public void AddManifestoConfirma(string pChaveNFe, string pCNPJ, string pTpEvento, string pDtOCorrencia, string pMotivo)
        {
            ChaveNFe = pChaveNFe.Trim();
            CNPJ = pCNPJ.Trim();
            TpEvento = pTpEvento.Trim();
            Motivo = pMotivo.Trim();
            // The date is parsed last, so a FormatException leaves every other field of this call
            // already updated.
            DtOCorrencia = DateTime.Parse(pDtOCorrencia.Trim()).ToString("yyyy-MM-ddTHH:mm:sszzzz");
        }

        /// <summary>
        /// Checks every condition without stopping early. URL_Servico is required only in client
        /// mode, and endpoint paths and credentials are not checked.
        /// </summary>
        public bool ValidaParametros()
        {
            bool f = true;

            if (UsaClient)
            {
                if (string.IsNullOrEmpty(URL_Servico)) { f = false; }
            }
            if (string.IsNullOrEmpty(ConnectionString)) { f = false; }
            if (string.IsNullOrEmpty(TipoApp)) { f = false; }
            if (string.IsNullOrEmpty(VersaoNFe)) { f = false; }
            return f;
        }
    }
}
