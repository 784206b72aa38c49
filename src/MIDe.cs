/*
 * Exposes the NFe operations to COM clients as one object: authorization, cancellation, correction
 * letter, status query, number voiding, manifest query and confirmation, taxpayer registry lookup
 * and last-number lookup. Every operation first checks ObjParametros with ValidaParametros, then
 * applies CarregarPadrao and hands the same parameters to the shared controller. It then builds a
 * request model, either directly from the parameters or through a helper controller, and delegates
 * to the matching controller method. Afterwards a null result or a set controller error flag is
 * folded into the response's MensagemErro, and the controller's jsonRequest and jsonResponse are
 * copied into this object. Callers therefore fill ObjParametros, and optionally bGenerateFile,
 * before invoking an operation, and read the JSON properties after it.
 */
using System;
using Beltaro.NFe.MIDe.Model;
using Beltaro.NFe.MIDe.Controller;
using Beltaro.NFe.MIDe.Controller.Nota;
using System.Runtime.Serialization;
using Beltaro.NFe.MIDe.Model.Response;
using Beltaro.NFe.MIDe.Repository;
using Beltaro.NFe.MIDe.Model.Request;

namespace Beltaro.NFe.MIDe
{
    /// <summary>
    /// AutoDual generates a class interface that COM clients can use with both early and late
    /// binding, and the ProgId is the name they use to create the object; DataContract marks it for
    /// data-contract serialization.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [DataContract]
    [System.Runtime.InteropServices.ProgId("Beltaro.NFe.MIDe")]
    public class MIDe
    {
        ///<summary> Variavel utilizada para inicialização do componente </summary>
        public Parametros ObjParametros { get; set; }


        /// <summary>
        /// Created in the constructor and reused by every call on this instance, so its Retorno
        /// and json fields carry over from one operation to the next; each operation clears Erro.
        /// </summary>
        private MIDe_Controller _oMIDe_Controller;
        /// <summary>
        /// Backing field for bGenerateFile; the setter keeps it equal to the controller's copy.
        /// </summary>
        private bool _bGenerateFile;
        ///<summary> Gera o XML no local especificado pelo cliente </summary>
        public bool bGenerateFile
        {
            get { return _bGenerateFile; }
            set
            {
                this._bGenerateFile = value;
                // Forwarded to the shared controller so the setting applies to every later
                // operation on this instance.
                this._oMIDe_Controller.bGenerateFile = value;
            }
        }


        ///<summary> Pacote de Informações de Envio </summary>
        public string jsonRequest { get; set; }

        ///<summary> Pacote de Informações de Retorno </summary>
        public string jsonResponse { get; set; }

        /// <summary>
        /// Creates empty parameters and the single controller that this instance reuses for all
        /// operations.
        /// </summary>
        public MIDe()
        {
            ObjParametros = new Parametros();
            // Must be created here because the bGenerateFile setter dereferences this field, and
            // property assignments from an object initializer run only after the constructor.
            _oMIDe_Controller = new MIDe_Controller();
        }

        /// <summary>
        /// Metodo Principal para Gerar a Nota e enviar a SEFAZ
        /// </summary>
        /// <returns></returns>
        public GlobalResponse Autorizacao()
        {
            //Variavel para retornar ao dll em C++
            GlobalResponse oRespGlobal = new GlobalResponse();

            // When validation fails nothing is sent: the returned response is empty, jsonRequest
            // is cleared and jsonResponse holds a hint to configure the component instead of JSON.
            if (ObjParametros.ValidaParametros())
            {
                // Defaults are loaded before the controller and Principal_Controller receive the
                // parameters, so both see the completed values.
                ObjParametros.CarregarPadrao();
                _oMIDe_Controller.oParametros = this.ObjParametros;

                // An exception from loading or sending appends its message to the response, and
                // the error-merge step after the try still runs.
                try
                {
                    //Instancia do Controller Principal
                    Principal_Controller oPrincipal = new Principal_Controller() { oParametros = this.ObjParametros };

                    //Carrega todas as informações necessárias para gerar as notas
                    Model.Request.Nota oNota = oPrincipal.Processo();

                    // A null note means Principal_Controller could not assemble it. Its Retorno is
                    // moved into the controller with Erro set, so the merge below reports it like
                    // a controller failure.
                    if (oNota != null)
                    {
                        //Envia para o Mder_Controler
                        //------------------------
                        oRespGlobal = _oMIDe_Controller.Autorizacao(oNota);
                        //------------------------
                    }
                    else
                    {
                        _oMIDe_Controller.Erro = true;
                        _oMIDe_Controller.Retorno = oPrincipal.Retorno;
                    }
                }
                catch (Exception ex)
                {
                    oRespGlobal.MensagemErro += ex.Message + "/n";
                }

                // Merge step repeated in every operation: a null result or a set Erro flag yields
                // a response whose MensagemErro has the controller's Retorno appended. Example:
                // the controller returns null with Retorno "X", so a new GlobalResponse carrying
                // "X" is returned.
                if (oRespGlobal == null || _oMIDe_Controller.Erro)
                {
                    if (oRespGlobal == null) oRespGlobal = new GlobalResponse();
                    oRespGlobal.MensagemErro += _oMIDe_Controller.Retorno + "/n";
                }

                // Copied after every validated attempt, including failed ones, so callers can
                // inspect the last exchange the controller recorded.
                jsonRequest = _oMIDe_Controller.jsonRequest;
                jsonResponse = _oMIDe_Controller.jsonResponse;
            }
            else
            {
                jsonRequest = string.Empty;
                jsonResponse = "Verifique os parametros de inicialização deste Componente AddConfig e AddServicos";
            }

            return oRespGlobal;
        }
        
        /// <summary>
        /// Metodo para Cancelar a Nota
        /// </summary>
        /// <returns></returns>
        public GlobalResponse Cancelar()
        {
            GlobalResponse oRespGlobal = new GlobalResponse();

            if (ObjParametros.ValidaParametros())
            {

                ObjParametros.CarregarPadrao();
                _oMIDe_Controller.oParametros = this.ObjParametros;

                try
                {   //Monta o Pacote de Informações de Cancelamento de Nota
                    // The cancellation event takes ChaveNFe, Motivo, TpEvento and TpAmbiente as
                    // given and fixes the version at "1.00". DtOCorrencia is passed through
                    // PoeHoras, so a midnight value gets a time and an offset.
                    Model.Request.Cancelar oCancelar = new Model.Request.Cancelar()
                    {
                        chNFe = ObjParametros.ChaveNFe,
                        dhEvento = PoeHoras(ObjParametros.DtOCorrencia),
                        xJust = ObjParametros.Motivo,
                        tpEvento = ObjParametros.TpEvento,
                        versao = "1.00",
                        tpAmb = ObjParametros.TpAmbiente
                    };

                    //Envia para o Mder_Controler
                    //-----------------
                    oRespGlobal = _oMIDe_Controller.Cancelar(oCancelar);
                    //-----------------
                }
                catch (Exception ex)
                {
                    oRespGlobal.MensagemErro += ex.Message + "/n";
                }

                if (oRespGlobal == null || _oMIDe_Controller.Erro)
                {
                    if (oRespGlobal == null) oRespGlobal = new GlobalResponse();
                    oRespGlobal.MensagemErro += _oMIDe_Controller.Retorno + "/n";
                }

                jsonRequest = _oMIDe_Controller.jsonRequest;
                jsonResponse = _oMIDe_Controller.jsonResponse;

            }
            else
            {
                jsonRequest = string.Empty;
                jsonResponse = "Verifique os parametros de inicialização deste Componente AddConfig e AddServicos";
            }

            return oRespGlobal;


        }
        
        /// <summary>
        /// Metodo para Carta de Correção
        /// </summary>
        /// <returns></returns>
        public GlobalResponse CartaCorrecao()
        {
            GlobalResponse oRespGlobal = new GlobalResponse();

            if (ObjParametros.ValidaParametros())
            {
                // Only an application type of exactly "ERP" (compared case-sensitively) may send a
                // correction letter. Otherwise an error message is returned and jsonRequest and
                // jsonResponse keep their previous values.
                if (ObjParametros.TipoApp == "ERP")
                {
                    ObjParametros.CarregarPadrao();
                    _oMIDe_Controller.oParametros = this.ObjParametros;

                    try
                    {
                        // The letter's content comes from CCorrecao_Controller, not from the
                        // parameters; a null result carries its reason in the loader's Retorno.
                        CCorrecao_Controller oParamCCorrecao = new CCorrecao_Controller() { oParametros = ObjParametros };

                        Model.Request.CartaCorrecao oCCorrecao = oParamCCorrecao.Carregar_Correcao();

                        if (oCCorrecao != null)
                        {
                            // Normalizes the event time: a value containing "00:00:00" is
                            // rewritten by PoeHoras, and anything else passes through unchanged.
                            oCCorrecao.dhEvento = PoeHoras(oCCorrecao.dhEvento);

                            //Envia para o Mder_Controler
                            //------------------------
                            oRespGlobal = _oMIDe_Controller.CartaCorrecao(oCCorrecao);
                            //------------------------
                        }
                        else
                        {
                            // Moves the loader's failure into the shared controller so the merge
                            // step reports it.
                            _oMIDe_Controller.Erro = true;
                            _oMIDe_Controller.Retorno = oParamCCorrecao.Retorno;
                        }
                    }
                    catch (Exception ex)
                    {
                        oRespGlobal.MensagemErro += ex.Message + "/n";
                    }

                    if (oRespGlobal == null || _oMIDe_Controller.Erro)
                    {
                        if (oRespGlobal == null) oRespGlobal = new GlobalResponse();
                        oRespGlobal.MensagemErro += _oMIDe_Controller.Retorno + "/n";
                    }

                    jsonRequest = _oMIDe_Controller.jsonRequest;
                    jsonResponse = _oMIDe_Controller.jsonResponse;
                }
                else
                {
                    oRespGlobal.MensagemErro += "Disponível Somente para o ERP /n";
                }

            }
            else
            {
                jsonRequest = string.Empty;
                jsonResponse = "Verifique os parametros de inicialização deste Componente AddConfig e AddServicos";
            }

            return oRespGlobal;
        }
        
        /// <summary>
        /// Metodo para Polling
        /// </summary>
        /// <returns></returns>
        public GlobalResponse Consultar()
        {
            GlobalResponse oRespGlobal = new GlobalResponse();

            if (ObjParametros.ValidaParametros())
            {

                ObjParametros.CarregarPadrao();
                _oMIDe_Controller.oParametros = this.ObjParametros;

                // Conversions run inside the try, so bad values surface as messages: the "0"
                // prefix turns an empty NotaFiscal into 0, while non-digit text throws and is
                // caught below. The query request fixes GeraDanfeHTML to "false" and DevolveXml to
                // "true", and sends GeraDanfe as the text "true" or "false".
                try
                {   

                    //Se o Usados tiver enviado apenas a Chave da Nota, então
                    //Se tiver a CHAVE DA NOTA ENVIADA, e  preciso Montar tambem o NroNota e a Serie para ser atualizado na Tabela Nota_Fiscal caso tenha enviado chave da Nfe
                    if (!string.IsNullOrEmpty(ObjParametros.ChaveNFe) && ObjParametros.ChaveNFe.Length >= 35)
                    {
                        // Slices the NFe access key, whose layout is UF(2), year-month(4),
                        // CNPJ(14), model(2), series(3) and number(9), followed by further fields.
                        // The length check of at least 35 covers every slice taken here. Example:
                        // zero-based positions 22-24 reading "001" and 25-33 reading "000001234"
                        // give SerieNota "001" and NotaFiscal "000001234", which later converts to
                        // 1234.
                        ObjParametros.NotaFiscal = ObjParametros.ChaveNFe.Substring(25, 9);
                        ObjParametros.SerieNota = ObjParametros.ChaveNFe.Substring(22, 3);
                        // These assignments overwrite the caller's NotaFiscal, SerieNota and CNPJ
                        // in ObjParametros, so the values stay changed for later operations on
                        // this instance.
                        ObjParametros.CNPJ = ObjParametros.ChaveNFe.Substring(6, 14);
                    }

                    //Monta o Pacote de Informações de Polling (Consulta da Nota)
                    Model.Request.Consultar oConsultar = new Model.Request.Consultar()
                    {
                        nNF = Convert.ToInt64("0" + ObjParametros.NotaFiscal),
                        serie = ObjParametros.SerieNota,
                        CNPJ = ObjParametros.CNPJ,
                        xversao = ObjParametros.VersaoNFe,
                        tpDanfe = ObjParametros.TpAmbiente,
                        GeraDanfeHTML = "false",
                        DevolveXml = "true",
                        GeraDanfe = ObjParametros.GeraDanfe ? "true" : "false"
                    };

                    //Envia para o Mder_Controler
                    //-----------------------------
                    oRespGlobal = _oMIDe_Controller.Consultar(oConsultar);
                    //-----------------------------
                }
                catch (Exception ex)
                {
                    oRespGlobal.MensagemErro += ex.Message + "/n";
                }

                if (oRespGlobal == null || _oMIDe_Controller.Erro)
                {
                    if (oRespGlobal == null) oRespGlobal = new GlobalResponse();
                    oRespGlobal.MensagemErro += _oMIDe_Controller.Retorno + "/n";
                }



                jsonRequest = _oMIDe_Controller.jsonRequest;
                jsonResponse = _oMIDe_Controller.jsonResponse;

            }
            else
            {
                jsonRequest = string.Empty;
                jsonResponse = "Verifique os parametros de inicialização deste Componente AddConfig e AddServicos";
            }

            return oRespGlobal;


        }
        
        /// <summary>
        /// Metodo para Inutilizar Número de Nota e Serie
        /// </summary>
        /// <returns></returns>
        public GlobalResponse Inutilizar()
        {
            GlobalResponse oRespGlobal = new GlobalResponse();
            if (ObjParametros.ValidaParametros())
            {
                ObjParametros.CarregarPadrao();
                _oMIDe_Controller.oParametros = this.ObjParametros;

                // Conversions run inside the try: an empty or non-numeric SerieNota makes
                // Convert.ToInt32 throw, and the message is appended to the response. DevolveXml
                // is always requested as "true".
                try
                {
                    //Se o Usados tiver enviado apenas a Chave da Nota, então
                    //Se tiver a CHAVE DA NOTA ENVIADA, e  preciso Montar tambem o NroNota e a Serie para ser atualizado na Tabela Nota_Fiscal caso tenha enviado chave da Nfe
                    if (!string.IsNullOrEmpty(ObjParametros.ChaveNFe) && ObjParametros.ChaveNFe.Length >= 35)
                    {
                        // Derives a single-number voiding range from the access key. The two year
                        // digits YY at zero-based positions 2-3 give 2000 + YY, and the number at
                        // 25-33 becomes Nota_Ini. Nota_Fim is then set equal to it, so exactly one
                        // number is voided. Without a key, Ano, Nota_Ini, Nota_Fim and SerieNota
                        // come from the caller.
                        ObjParametros.Ano = 2000 + Convert.ToInt16(ObjParametros.ChaveNFe.Substring(2, 2));
                        ObjParametros.Nota_Ini = Convert.ToInt32(ObjParametros.ChaveNFe.Substring(25, 9));
                        // Series and CNPJ come from the same key positions as in Consultar and
                        // overwrite the caller's values.
                        ObjParametros.SerieNota = ObjParametros.ChaveNFe.Substring(22, 3);
                        ObjParametros.CNPJ = ObjParametros.ChaveNFe.Substring(6, 14);
                        ObjParametros.Nota_Fim = ObjParametros.Nota_Ini;
                    }

                    //Monta o Pacote de Informações de Inutilização de Nota
                    Model.Request.Inutilizar oInutilizar = new Model.Request.Inutilizar()
                    {
                        ano = ObjParametros.Ano,
                        CNPJ = ObjParametros.CNPJ,
                        nNFIni = ObjParametros.Nota_Ini,
                        nNFFin = ObjParametros.Nota_Fim,
                        serie = Convert.ToInt32(ObjParametros.SerieNota),                        
                        xJust = ObjParametros.Motivo,
                        DevolveXml = "true",
                        tpAmb =ObjParametros.TpAmbiente
                    };

                    //Envia para o Mder_Controler
                    //-------------------------
                    oRespGlobal = _oMIDe_Controller.Inutilizar(oInutilizar);
                    //-------------------------

                }
                catch (Exception ex)
                {
                    oRespGlobal.MensagemErro += ex.Message + "/n";
                }

                if (oRespGlobal == null || _oMIDe_Controller.Erro)
                {
                    if (oRespGlobal == null) oRespGlobal = new GlobalResponse();
                    oRespGlobal.MensagemErro += _oMIDe_Controller.Retorno + "/n";
                }

                jsonRequest = _oMIDe_Controller.jsonRequest;
                jsonResponse = _oMIDe_Controller.jsonResponse;

            }
            else
            {
                jsonRequest = string.Empty;
                jsonResponse = "Verifique os parametros de inicialização deste Componente AddConfig e AddServicos";
            }

            return oRespGlobal;
        }

        /// <summary>
        /// Metodo Para Consultar Notas Destinadas ao CNPJ
        /// </summary>
        /// <returns></returns>
        public ManifestoConsultaResponse ManifestoConsulta()
        {
            // Returns a ManifestoConsultaResponse rather than a GlobalResponse, but follows the
            // same validate, delegate, merge and copy steps.
            ManifestoConsultaResponse oRespGlobal = new ManifestoConsultaResponse();

            if (ObjParametros.ValidaParametros())
            {
                ObjParametros.CarregarPadrao();
                _oMIDe_Controller.oParametros = this.ObjParametros;
                // The query passes the caller's CNPJ, both situation filters, UltimoNSU,
                // IndicaResumo and ChaveNFe unchanged.
                try
                {
                    //Monta o Pacote de Informações de Consulta do Manifesto
                    Model.Request.ManifestoConsulta oManifestoConsulta = new Model.Request.ManifestoConsulta()
                    {
                        CNPJ = ObjParametros.CNPJ,
                        SituacaoNFe = ObjParametros.SituacaoNFe,
                        SituacaoManifestacao = ObjParametros.SituacaoManifestacao,
                        UltimoNSU = ObjParametros.UltimoNSU,
                        IndicaResumo = ObjParametros.IndicaResumo,
                        chNFe = ObjParametros.ChaveNFe
                    };

                    //Envia para o Mder_Controler
                    //----------------------------
                    oRespGlobal = _oMIDe_Controller.ManifestoConsulta(oManifestoConsulta);
                    //----------------------------
                }
                catch (Exception ex)
                {
                    oRespGlobal.MensagemErro += ex.Message + "/n";
                }

                if (oRespGlobal == null || _oMIDe_Controller.Erro)
                {
                    if (oRespGlobal == null) oRespGlobal = new ManifestoConsultaResponse();
                    oRespGlobal.MensagemErro += _oMIDe_Controller.Retorno + "/n";
                }

                jsonRequest = _oMIDe_Controller.jsonRequest;
                jsonResponse = _oMIDe_Controller.jsonResponse;
            }
            else
            {
                jsonRequest = string.Empty;
                jsonResponse = "Verifique os parametros de inicialização deste Componente AddConfig e AddServicos";
            }

            return oRespGlobal;
        }

        /// <summary>
        /// Metodo para Manifestar  - Ciencia, Alteração ou Desconhecimento
        /// </summary>
        /// <returns></returns>
        public GlobalResponse ManifestoConfirma()
        {
            GlobalResponse oRespGlobal = new GlobalResponse();

            if (ObjParametros.ValidaParametros())
            {
                ObjParametros.CarregarPadrao();
                _oMIDe_Controller.oParametros = this.ObjParametros;

                // The manifest event uses DtOCorrencia as given, without the PoeHoras adjustment
                // applied in Cancelar. It sends the configured CNPJ as the recipient CNPJDest and
                // fixes the version at "1.00".
                try
                {
                    //Monta o Pacote de Informações de Manifesto
                    Model.Request.ManifestoConfirma oManifestCad = new Model.Request.ManifestoConfirma()
                    {
                        chNFe = ObjParametros.ChaveNFe,
                        dhEvento = ObjParametros.DtOCorrencia,
                        xJust = ObjParametros.Motivo,
                        tpEvento = ObjParametros.TpEvento,
                        versao = "1.00",
                        tpAmb = ObjParametros.TpAmbiente,
                        CNPJDest = ObjParametros.CNPJ
                    };

                    //Envia para o Mder_Controler
                    //--------------------------
                    oRespGlobal = _oMIDe_Controller.ManifestoConfirma(oManifestCad);
                    //--------------------------
                }
                catch (Exception ex)
                {
                    oRespGlobal.MensagemErro += ex.Message + "/n";
                }

                if (oRespGlobal == null || _oMIDe_Controller.Erro)
                {
                    if (oRespGlobal == null) oRespGlobal = new GlobalResponse();
                    oRespGlobal.MensagemErro += _oMIDe_Controller.Retorno + "/n";
                }

                jsonRequest = _oMIDe_Controller.jsonRequest;
                jsonResponse = _oMIDe_Controller.jsonResponse;
            }
            else
            {
                jsonRequest = string.Empty;
                jsonResponse = "Verifique os parametros de inicialização deste Componente AddConfig e AddServicos";
            }

            return oRespGlobal;
        }

        /// <summary>
        /// Metodo para Consultar Cadastro de Contribuinte
        /// </summary>
        /// <returns></returns>
        public CadastroResponse ConsultaCadastro()
        {
            CadastroResponse oRespGlobal = new CadastroResponse();

            if (ObjParametros.ValidaParametros())
            {
                ObjParametros.CarregarPadrao();
                _oMIDe_Controller.oParametros = this.ObjParametros;

                // Empty CPF, CNPJ, IE and UF filters become null, so an unset filter is sent as
                // null rather than as an empty string. The configured CNPJ is sent as
                // CNPJSolicitante.
                try
                {
                    //Monta o Pacote de Informações de Cadastro
                    Model.Request.ConsultaCadastro oConsultaCad = new Model.Request.ConsultaCadastro()
                    {
                        CNPJSolicitante = ObjParametros.CNPJ,
                        CPF = string.IsNullOrEmpty(ObjParametros.CPF_Consulta) ? null : ObjParametros.CPF_Consulta,
                        CNPJ = string.IsNullOrEmpty(ObjParametros.CNPJ_Consulta) ? null : ObjParametros.CNPJ_Consulta,
                        IE = string.IsNullOrEmpty(ObjParametros.IE) ? null : ObjParametros.IE,
                        UF = string.IsNullOrEmpty(ObjParametros.UF) ? null : ObjParametros.UF
                    };

                    //Envia para o Mder_Controler
                    //---------------------------
                    oRespGlobal = _oMIDe_Controller.ConsultaCadastro(oConsultaCad);
                    //---------------------------
                }
                catch (Exception ex)
                {
                    oRespGlobal.MensagemErro += ex.Message + "/n";
                }


                if (oRespGlobal == null || _oMIDe_Controller.Erro)
                {
                    if (oRespGlobal == null) oRespGlobal = new CadastroResponse();
                    oRespGlobal.MensagemErro += _oMIDe_Controller.Retorno + "/n";
                }

                jsonRequest = _oMIDe_Controller.jsonRequest;
                jsonResponse = _oMIDe_Controller.jsonResponse;
            }
            else
            {
                jsonRequest = string.Empty;
                jsonResponse = "Verifique os parametros de inicialização deste Componente AddConfig e AddServicos";
            }

            return oRespGlobal;
        }

        /// <summary>
        /// Metodo proprietario para Buscar Ultimo Numero de nota a ser enviado para o MIDe
        /// </summary>
        /// <param name="CNPJ"></param>
        /// <param name="Serie"></param>
        /// <returns></returns>
        public UltimaNotaResponse GetUltimaNota(string CNPJ, string Serie)
        {
            UltimaNotaResponse UltimaNotaResponse = new UltimaNotaResponse();

            if (ObjParametros.ValidaParametros())
            {
                // The lookup runs only when UsaClient is true. Otherwise an explanatory message is
                // returned and jsonRequest and jsonResponse keep their previous values.
                if (!ObjParametros.UsaClient == true)
                {
                    UltimaNotaResponse.MensagemErro += "Este recurso é valido somente para fiscal flow client ativo.";
                }
                else
                {
                    // Unlike the other operations, CarregarPadrao runs inside the try here, so an
                    // exception from loading defaults also becomes an error message.
                    try
                    {
                        ObjParametros.CarregarPadrao();
                        _oMIDe_Controller.oParametros = this.ObjParametros;
                        UltimaNotaResponse = _oMIDe_Controller.UltimaNota(CNPJ, Serie);

                        // A null result is turned into an error, so the merge below builds a
                        // response carrying the controller's Retorno. Messages in this method are
                        // appended without a separator.
                        if (UltimaNotaResponse == null)
                        {
                            _oMIDe_Controller.Erro = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        UltimaNotaResponse.MensagemErro += ex.Message;
                    }

                    if (UltimaNotaResponse == null || _oMIDe_Controller.Erro)
                    {
                        if (UltimaNotaResponse == null) UltimaNotaResponse = new UltimaNotaResponse();
                        UltimaNotaResponse.MensagemErro += _oMIDe_Controller.Retorno;
                    }

                    jsonRequest = _oMIDe_Controller.jsonRequest;
                    jsonResponse = _oMIDe_Controller.jsonResponse;
                }
            }
            else
            {
                jsonRequest = string.Empty;
                jsonResponse = "Verifique os parametros de inicialização deste Componente AddConfig e AddServicos";
            }

            return UltimaNotaResponse;
        }


        /// <summary>
        /// Gives a date-only value a time of day and a UTC offset. Only input containing "00:00:00"
        /// is changed: if its day is today on the local clock, the current time and local offset
        /// are appended. Any other day gets "T23:59:00" plus the current local offset, and other
        /// input is returned unchanged. pData must not be null, and changed values must parse with
        /// the current culture or Convert.ToDateTime throws.
        /// </summary>
        private string PoeHoras(string pData)
        {
            if (pData.ToString().Contains("00:00:00"))
            {
                if (Convert.ToDateTime(pData).ToString("yyyy-MM-dd") == DateTime.Now.ToString("yyyy-MM-dd"))
                    return Convert.ToDateTime(pData).ToString("yyyy-MM-dd") + DateTime.Now.ToString("THH:mm:sszzzz");
                else return Convert.ToDateTime(pData).ToString("yyyy-MM-dd") + "T23:59:00" + DateTime.Now.ToString("zzzz");
            }
            else return pData;
        }
    }
}
