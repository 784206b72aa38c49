/*
 * Builds the in-memory invoice for one note, identified by the number, series and branch in
 * oParametros, by running SQL Server queries and copying their columns into oNota and
 * oNotaParametros. Nota_Parametros must run first, because later queries reuse the document type,
 * counterpart name, branch code and transaction code it stores. Nota_Parametros_Outros then adds
 * the CLIFOR code, model, series and instalment count, which Nota_Autorizados and Nota_Pagto read.
 * Each method opens its own connection and overwrites the shared query field. On failure a method
 * returns false with bErro and Retorno set. Statements differ for the "ERP" and "POS" values of
 * TipoApp.
 */
using Beltaro.NFe.MIDe.Model;
using Beltaro.NFe.MIDe.Model.Request;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Beltaro.NFe.MIDe.Repository
{
    /// <summary>
    /// Holds the caller's parameters, the partly built invoice and the error state for one note.
    /// The methods fill these by side effect rather than returning data. No method here clears the
    /// lists it adds to, so reusing an instance for a second note would keep the first note's
    /// entries alongside the new ones.
    /// </summary>
    public class Nota_Repository
    {
        /// <summary>
        /// Header data read by Nota_Parametros, plus values set later by DadosFilial, ModeloSerie,
        /// QtParcelasPagto and the two CFOP lookups. Most other queries take their filters from it,
        /// so it must be filled before them.
        /// </summary>
        public Nota_Parametros oNotaParametros { get; set; }
        /// <summary>
        /// The invoice being assembled. Nota fills the header and totals. The reference, billing,
        /// payment and FILIAIS_ACESSO_XML methods add to its lists, or set a list to null when the
        /// database has nothing for it.
        /// </summary>
        public Nota oNota { get; set; }
        /// <summary>
        /// Creates the three objects the methods write into. oParametros is not created here, so
        /// the caller must assign it before any query method runs, since every one of them reads
        /// its connection string.
        /// </summary>
        public Nota_Repository()
        {
            oNota = new Nota();
            oNFRef = new Nota_Referencia();
            oNotaParametros = new Nota_Parametros();

        }
        /// <summary>
        /// Set to true by any method that fails. No method here sets it back to false, so it tells
        /// whether any step on this instance has failed, not only the latest one.
        /// </summary>
        public bool bErro { get; set; }
        /// <summary>
        /// Text of the latest failure, in the form Modulo:[method name (assembly version)] followed
        /// by the message. A later failure overwrites an earlier one, while bErro stays true.
        /// </summary>
        public string Retorno { get; set; }
        /// <summary>
        /// Caller-supplied settings read throughout: connection string, note number, series, branch
        /// name, TipoApp, environment and layout version.
        /// </summary>
        public Parametros oParametros { get; set; }
        /// <summary>
        /// Reset by Nota_Referencia and set to true by any reference query that returns at least
        /// one row. It decides whether oNFRef is attached to oNota.NFrefList.
        /// </summary>
        public bool bNotaReferencia = false;
        /// <summary>
        /// SQL text shared by the query methods. Each method builds its statement here just before
        /// executing it, so between calls the field holds only the last statement run.
        /// PegaValorParametro builds its text in a local variable instead.
        /// </summary>
        private string query = "";
        /// <summary>
        /// Single reference container that both referenced-note queries and both ECF queries add
        /// to. Nota_Referencia adds it to the invoice once, and only when one of them found a row.
        /// </summary>
        Nota_Referencia oNFRef;

        #region "Nota"
        /// <summary>
        /// Reads the note's header row and hands it to oNotaParametros.Add. Tipo_Doc is the last
        /// character of ORIGEM_NF, and later methods use it to choose between entry ("E") and exit
        /// ("S") logic. Tipo_Doc_Chave is the first character of ORIGEM_NF. Returns false with a
        /// "not found" message naming branch, number and series when no row matches.
        /// </summary>
        public bool Nota_Parametros()
        {
            // The ERP and POS statements differ only in the CODIGO_FILIAL column. The ERP one
            // aliases COD_FILIAL, so both branch-code arguments to Add receive the same value. The
            // POS one reads the view's own CODIGO_FILIAL column.
            if (oParametros.TipoApp == "ERP")
            {
                // AAMM_EMISSAO takes characters 3 to 6 of the style-112 yyyymmdd text, so it is
                // the two-digit year followed by the month. CODIGO_UF_IBGE is the first two digits
                // of the issuer's municipality code. Both e-mail columns are trimmed on each side.
                query = @"SELECT NFE.CHAVE_NFE AS CHAVEACESSO
	                             ,RIGHT(RTRIM(NFE.ORIGEM_NF),1) AS TIPO_DOC 
	                             ,SUBSTRING(ORIGEM_NF,1,1) AS TIPO_DOC_CHAVE
	                             ,NFE.NOME_CLIFOR
	                             ,NFE.CNPJ_EMITENTE
	                             ,NFE.CIDADE_EMITENTE
	                             ,NFE.UF_EMITENTE
	                             ,SUBSTRING(CONVERT(VARCHAR(20),NFE.EMISSAO,112),3,4) AS AAMM_EMISSAO
	                             ,NFE.TIPO_EMISSAO_NFE
	                             ,SUBSTRING(NFE.EMITENTE_COD_MUNICIPIO_IBGE,1,2) AS CODIGO_UF_IBGE
	                             ,LTRIM(RTRIM(EMAIL_NFE)) AS EMAIL_NFE
                                 ,LTRIM(RTRIM(EMAIL_DESTINATARIO)) AS EMAIL_DESTINATARIO
	                             ,VERSAO_LAYOUT_NFE
	                             ,NF_NUMERO_REFERENCIADA
                                 ,TIPO_OPERACAO
                                 ,NFE.COD_FILIAL AS CODIGO_FILIAL
                                 ,NFE.COD_FILIAL
                                 ,INDICA_OPERACAO_FINAL
                                 ,COD_TRANSACAO
                           FROM  W_IMPRESSAO_NFE AS NFE (NoLock)
                          WHERE  NF       = @NF
                            AND  SERIE_NF = @SERIE
                            AND  FILIAL   = @FILIAL";
            }


            // A TipoApp other than "ERP" or "POS" leaves query as the previous method's statement,
            // or empty on a new instance. Executing empty command text throws, which lands in the
            // catch below.
            if (oParametros.TipoApp == "POS")
            {
                query = @"SELECT NFE.CHAVE_NFE AS CHAVEACESSO
	                             ,RIGHT(RTRIM(NFE.ORIGEM_NF),1) AS TIPO_DOC 
	                             ,SUBSTRING(ORIGEM_NF,1,1) AS TIPO_DOC_CHAVE
	                             ,NFE.NOME_CLIFOR
	                             ,NFE.CNPJ_EMITENTE
	                             ,NFE.CIDADE_EMITENTE
	                             ,NFE.UF_EMITENTE
	                             ,SUBSTRING(CONVERT(VARCHAR(20),NFE.EMISSAO,112),3,4) AS AAMM_EMISSAO
	                             ,NFE.TIPO_EMISSAO_NFE
	                             ,SUBSTRING(NFE.EMITENTE_COD_MUNICIPIO_IBGE,1,2) AS CODIGO_UF_IBGE
	                             ,LTRIM(RTRIM(EMAIL_NFE)) AS EMAIL_NFE
                                 ,LTRIM(RTRIM(EMAIL_DESTINATARIO)) AS EMAIL_DESTINATARIO
	                             ,VERSAO_LAYOUT_NFE
	                             ,NF_NUMERO_REFERENCIADA
                                 ,TIPO_OPERACAO
                                 ,NFE.CODIGO_FILIAL
                                 ,NFE.COD_FILIAL
                                 ,INDICA_OPERACAO_FINAL
                                 ,COD_TRANSACAO
                           FROM  W_IMPRESSAO_NFE AS NFE (NoLock)
                          WHERE  NF       = @NF
                            AND  SERIE_NF = @SERIE
                            AND  FILIAL   = @FILIAL";
            }

            // Line breaks and tabs are removed without inserting anything in their place. The
            // statement still parses only because each line of the literal keeps leading spaces or
            // starts with a comma. A new line added without a separating space would be glued onto
            // the previous token.
            query = Regex.Replace(query, @"\n|\r|\t", string.Empty);

            try
            {
                // The using blocks dispose the command and connection on every exit, including the
                // early return false inside them.
                using (SqlConnection cnn = new SqlConnection(oParametros.ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, cnn))
                    {
                        // The note is identified by number, series and branch name, and the same
                        // three values filter most queries in this class.
                        AdicionarParametro(cmd, "@NF", oParametros.NotaFiscal);
                        AdicionarParametro(cmd, "@SERIE", oParametros.SerieNota);
                        AdicionarParametro(cmd, "@FILIAL", oParametros.NomeFilial);
                        cnn.Open();
                        // A CommandTimeout of 0 lets the command wait without limit. Every query
                        // in this class uses the same setting.
                        cmd.CommandTimeout = 0;
                        SqlDataReader dr = cmd.ExecuteReader();
                        // With several matching rows, Add is called once per row in reader order.
                        // An empty result is treated as a failure of this step rather than leaving
                        // oNotaParametros unfilled.
                        if (dr.HasRows)
                        {
                            while (dr.Read())
                            {
                                // NF_NUMERO_REFERENCIADA goes through TratarInt, and
                                // W_NOTAS_REFERENCIADAS later compares it with 1.
                                // INDICA_OPERACAO_FINAL is parsed by Convert.ToBoolean, which
                                // accepts only "True" or "False" text in any case. Any other text,
                                // such as "1", throws and lands in the catch with an "Erro não
                                // esperado" message.
                                oNotaParametros.Add(
                                     dr["CHAVEACESSO"].ToString()
                                    , dr["TIPO_DOC"].ToString()
                                    , dr["TIPO_DOC_CHAVE"].ToString()
                                    , dr["NOME_CLIFOR"].ToString()
                                    , dr["CNPJ_EMITENTE"].ToString()
                                    , dr["UF_EMITENTE"].ToString()
                                    , dr["CIDADE_EMITENTE"].ToString()
                                    , dr["AAMM_EMISSAO"].ToString()
                                    , dr["TIPO_EMISSAO_NFE"].ToString()
                                    , dr["CODIGO_UF_IBGE"].ToString()
                                    , dr["EMAIL_NFE"].ToString()
                                    , dr["EMAIL_DESTINATARIO"].ToString()
                                    , dr["VERSAO_LAYOUT_NFE"].ToString()
                                    , Funcoes.TratarInt(dr["NF_NUMERO_REFERENCIADA"].ToString())
                                    , dr["TIPO_OPERACAO"].ToString()
                                    , dr["COD_FILIAL"].ToString()
                                    , dr["CODIGO_FILIAL"].ToString()
                                    , Convert.ToBoolean(dr["INDICA_OPERACAO_FINAL"].ToString())
                                    , dr["COD_TRANSACAO"].ToString()
                                    );
                            }
                        }
                        else
                        {
                            bErro = true;
                            Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name +
                                " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]" +
                                ", Nota Fiscal não Encontrada"
                                + " Filial: " + oParametros.NomeFilial
                                + " Nota: " + oParametros.NotaFiscal
                                + "  Série: " + oParametros.SerieNota + " "
                                ;
                            return false;
                        }

                    }

                }

            }
            catch (Exception ex)
            {


                // Connection, SQL and column conversion errors from the reading loop all end here,
                // with only the exception message kept in Retorno.
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name +
                    " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]" +
                    ", Erro não esperado: " + ex.Message
                    ;

                return false;
            }



            return true;


        }

        /// <summary>
        /// Runs the supporting lookups in a fixed order and stops at the first checked one that
        /// returns false. DadosFilial fills CliFor_FilialNota. ModeloSerie fills oNota.mod and
        /// SerieOficial. The two CFOP lookups fill their ERP settings. QtParcelasPagto fills
        /// Qtde_Parcela for Nota_Pagto. Its POS statement needs Codigo_Filial, so Nota_Parametros
        /// must have run first.
        /// </summary>
        public bool Nota_Parametros_Outros()
        {
            // Each step sets bErro and Retorno itself when it fails, so this method only passes
            // false upward without adding a message.
            if (!DadosFilial())
                return false;

            if (!ModeloSerie())
                return false;

            // Both CFOP lookups return true at once for non-ERP applications, so for POS only
            // DadosFilial and ModeloSerie can stop the sequence.
            if (!PegarDataValidadeCFOPEXP())
                return false;

            if (!PegarCFOPEXP())
                return false;

            QtParcelasPagto();



            return true;



        }

        /// <summary>
        /// Reads the main invoice row and copies it into oNota: header, issuer, recipient and
        /// address, delivery, carrier, notes, totals, export, purchase, volumes and vehicle. Many
        /// defaults and the "EX" foreign cases are worked out in SQL, and most text columns pass
        /// through DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE. The C# side adds the ERP/POS discount
        /// formula, the INTERMERDIADOR block and the handling of negative product values. Returns
        /// false on no row, on a copy error or on a database error, each with its own message.
        /// </summary>
        public bool Nota()
        {


            // Multiplier used only to turn a negative vProd positive.
            int cc = -1;

            // Several columns are normalised before reaching C#. TIPO_EMISSAO_NFE and
            // FIN_EMISSAO_NFE turn 0 or NULL into 1. ORIGEM_NF becomes 1 when its last character
            // is "S", and 0 otherwise. DATA_CONTINGENCIA_UTC is converted with style 126, and both
            // contingency columns are NULL when the emission type is 1. RAZAO_SOCIAL and the
            // addresses are cut to 60 characters.
            query = "Select   DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT,NFE.DESC_NATUREZA) AS 'DESC_NATUREZA'" +
                                   @",TIPO_PGTO_NFE						" +
                                   @",NFE.NF                          " +
                                   @",NFE.UTC_EMISSAO                                                           " +
                                   @",NFE.UTC_DATA_SAIDA                                                                  " +
                                   @",CASE  WHEN RIGHT(RTRIM(NFE.ORIGEM_NF), 1) = 'S' THEN 1 ELSE 0 END  AS 'ORIGEM_NF'                           " +
                                   @",CONVERT(NVARCHAR, LTRIM(NFE.ID_DESTINO_OPERACAO))    AS 'ID_DESTINO_OPERACAO'                        " +
                                   @",LTRIM(RTRIM(NFE.FORMATO_IMP_DANFE_NFE))             AS 'FORMATO_IMP_DANFE_NFE'       " +
                                   @",CASE WHEN ISNULL(NFE.TIPO_EMISSAO_NFE, 0) = 0  THEN 1 ELSE RTRIM(NFE.TIPO_EMISSAO_NFE) END AS 'TIPO_EMISSAO_NFE'                " +
                                   @",CASE WHEN LTRIM(RTRIM(NFE.AMBIENTE_NFE))   = '1'   THEN '1' ELSE '2'                         END AS 'AMBIENTE_NFE'" +
                                   @",CASE WHEN ISNULL(NFE.FIN_EMISSAO_NFE, 0)  = 0  THEN 1 ELSE RTRIM(NFE.FIN_EMISSAO_NFE)  END AS 'FIN_EMISSAO_NFE'" +
                                   @",RTRIM(NFE.INDICA_OPERACAO_FINAL)    AS 'INDICA_OPERACAO_FINAL'                                    " +
                                   @",RTRIM(NFE.INDICA_PRESENCA_COMPRADOR) AS 'INDICA_PRESENCA_COMPRADOR'                            " +
                                   @",NFE.CRT	 " +
	                               @",CASE WHEN NFE.TIPO_EMISSAO_NFE = 1 THEN NULL ELSE CONVERT(VARCHAR(25),NFE.DATA_CONTINGENCIA_UTC,126)                           END AS 'DATA_CONTINGENCIA_UTC' " +
                                   @",CASE WHEN NFE.TIPO_EMISSAO_NFE = 1 THEN NULL ELSE DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT,NFE.JUSTIFICATIVA_CONTINGENCIA) END AS 'JUSTIFICATIVA_CONTINGENCIA'	" +
                                   @",NFE.PJ_PF_EMITENTE" +
								   @",NFE.CNPJ_EMITENTE " +
                                   @",NFE.DOC_ESTRANGEIRO" +
                                   @",CASE WHEN NFE.PJ_PF = 0 AND NFE.UF <> 'EX' THEN 1 ELSE CASE WHEN     NFE.PJ_PF = 1 AND NFE.UF <> 'EX' THEN 2 ELSE 3 END END AS 'TIPOIDCONS' " +
                                   @",CASE WHEN NFE.UF = 'EX'  THEN  RTRIM(NFE.DOC_ESTRANGEIRO) ELSE RTRIM(NFE.CNPJ_DESTINATARIO) END AS 'IDCONS'" +
                                   @",DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, SUBSTRING(NFE.RAZAO_SOCIAL, 1, 60)) AS 'RAZAO_SOCIAL'" +
                                   @",RTRIM(CONVERT(NVARCHAR,NFE.INDICADOR_IE_DESTINARARIO )) AS 'INDICADOR_IE_DESTINARARIO'" +
                                   @",DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(1, NFE.RG_IE)  AS 'RG_IE'" +
                                   @",NFE.INSCRICAO_SUFRAMA " +
                                   @",NFE.EMAIL_NFE" +
                                   @",SUBSTRING(DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, NFE.ENDERECO), 1, 60) AS 'ENDERECO' " +
                                   @",CASE WHEN ISNULL(NFE.NUMERO, '')      = ''   THEN '0'        ELSE DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, NFE.NUMERO)      END AS 'NUMERO'" +
                                   @",CASE WHEN ISNULL(NFE.COMPLEMENTO, '') = ''   THEN null       ELSE DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, NFE.COMPLEMENTO) END AS 'COMPLEMENTO'  " +
                                   @",CASE WHEN ISNULL(NFE.BAIRRO, '')      = ''   THEN null       ELSE DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, NFE.BAIRRO)      END AS 'BAIRRO'" +
                                   @",CASE WHEN NFE.UF                      = 'EX' THEN '9999999'  ELSE RTRIM(NFE.COD_MUNICIPIO_IBGE)                                  END AS 'COD_MUNICIPIO_IBGE' " +
                                   @",CASE WHEN NFE.UF                      = 'EX' THEN 'EXTERIOR' ELSE DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, NFE.CIDADE)      END AS 'CIDADE' " +
                                   @",CASE WHEN ISNULL(NFE.UF, '')          = ''   THEN null       ELSE RTRIM(NFE.UF)                                                  END AS 'UF'" +
                                   @",CASE WHEN ISNULL(NFE.CEP, '')         = ''   THEN null       ELSE DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(1, RTRIM(NFE.CEP))        END AS 'CEP'" +
                                   @",(SELECT TOP 1 RIGHT(RTRIM(COD_PAIS_BC), 4) FROM LCF_LX_PAIS (NOLOCK) WHERE DESC_PAIS = NFE.PAIS)  AS 'cPAIS'  " +
                                   @",DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, NFE.PAIS) AS 'xPAIS'" +
                                   @",CASE WHEN NFE.UF <> 'EX' THEN CASE WHEN       NFE.DDD1      IS NOT NULL
                                                                              AND NFE.TELEFONE1 IS NOT NULL
                                                                              AND (ISNULL(NFE.DDD1,'') + ISNULL(NFE.TELEFONE1,'')) <> ''
                                                                       THEN   '' 
                                                                            + RIGHT(RTRIM(NFE.DDD1), 2) 
                                                                            + RIGHT(RTRIM(DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(1, NFE.TELEFONE1)), 8)
                                                                       ELSE null  
			                                                                   END  
                                                             ELSE CASE WHEN       NFE.DDI       IS NOT NULL
                                                                              AND NFE.DDD1      IS NOT NULL
                                                                              AND NFE.TELEFONE1 IS NOT NULL
                                                                              AND (ISNULL(NFE.DDI,'') + ISNULL(NFE.DDD1,'') + ISNULL(NFE.TELEFONE1,'')) <> ''  
                                                                       THEN   '' 
                                                                            + RIGHT(RTRIM(NFE.DDI), 5) 
                                                                            + RIGHT(RTRIM(NFE.DDD1), 2) 
                                                                            + RIGHT(RTRIM(DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(1, NFE.TELEFONE1)), 8)
                                                                       ELSE null
                                                                   END
                                           END AS 'TELEFONE' " +
                                    @",CASE WHEN NFE.PJ_PF = 1 THEN CASE WHEN NFE.UF <> 'EX' THEN RTRIM(NFE.ENTREGA_CGC) ELSE NULL END ELSE NULL END AS 'CNPJENTREGA'	" +
		                            @",CASE WHEN NFE.PJ_PF = 0 AND NFE.UF <> 'EX' THEN RTRIM(NFE.ENTREGA_CGC) ELSE NULL END AS 'CPFENTREGA'" +
                                    @",SUBSTRING(DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, NFE.ENTREGA_ENDERECO), 1, 60) AS 'ENTREGA_ENDERECO'" +
                                    @",CASE WHEN   NFE.ENTREGA_NUMERO = '' OR NFE.ENTREGA_NUMERO IS NULL THEN '0'    ELSE DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, NFE.ENTREGA_NUMERO)      END  AS 'ENTREGA_NUMERO'" +
                                    @",CASE WHEN   NFE.ENTREGA_COMPLEMENTO = '' OR NFE.ENTREGA_COMPLEMENTO IS NULL THEN null ELSE DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, NFE.ENTREGA_COMPLEMENTO) END AS  'ENTREGA_COMPLEMENTO'" +
                                    @",CASE WHEN ISNULL(NFE.ENTREGA_BAIRRO, '') <> '' THEN DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, NFE.ENTREGA_BAIRRO) ELSE null END AS 'ENTREGA_BAIRRO'" +
                                    @",CASE WHEN NFE.UF = 'EX'  THEN  '9999999'  ELSE LTRIM(RTRIM(NFE.COD_MUNICIPIO_IBGE_ENTREGA)) END AS 'COD_MUNICIPIO_IBGE_ENTREGA'" +
                                    @",CASE WHEN NFE.UF = 'EX'  THEN  'EXTERIOR' ELSE DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, NFE.ENTREGA_CIDADE) END AS 'ENTREGA_CIDADE'" +
                                    @",CASE WHEN ISNULL(NFE.ENTREGA_UF, '') = '' THEN null  ELSE RTRIM(NFE.ENTREGA_UF) END AS 'ENTREGA_UF'" +
                                    @",CASE WHEN NFE.ENTREGA_CIF = 1            THEN 0     ELSE CASE WHEN NFE.ENTREGA_CIF = 0 THEN 1 ELSE LTRIM(RTRIM(STR(NFE.ENTREGA_CIF))) END END AS 'ENTREGA_CIF'" +
                                    @",CASE WHEN NFE.TRANSPORTADORA IS NOT NULL THEN CASE WHEN NFE.TRANSPORTADORA_PF_PJ = 0 THEN LTRIM(RTRIM(NFE.TRANSPORTADORA_CNPJ)) ELSE NULL END END AS 'TRANSPORTADORA_CNPJ'" +
                                    @",CASE WHEN NFE.TRANSPORTADORA IS NOT NULL THEN CASE WHEN NFE.TRANSPORTADORA_PF_PJ = 1 THEN LTRIM(RTRIM(NFE.TRANSPORTADORA_CNPJ)) ELSE NULL END END AS 'TRANSPORTADORA_CPF'" +
                                    @",CASE WHEN NFE.TRANSPORTADORA IS NOT NULL THEN DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, NFE.TRANSPORTADORA) END AS 'TRANSPORTADORA'" +
                                    @",CASE WHEN NFE.TRANSPORTADORA IS NOT NULL THEN CASE WHEN(NFE.TRANSPORTADORA_PF_PJ = 1 AND NFE.TRANSPORTADORA_IE IS NULL) THEN NULL ELSE DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(1, NFE.TRANSPORTADORA_IE) END END AS 'TRANSPORTADORA_IE'" +
                                    @",CASE WHEN NFE.TRANSPORTADORA IS NOT NULL THEN CASE WHEN ISNULL(NFE.TRANSPORTADORA_ENDERECO, '') = '' THEN NULL ELSE DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, SUBSTRING(NFE.TRANSPORTADORA_ENDERECO, 1, 60)) END END AS 'TRANSPORTADORA_ENDERECO'" +
                                    @",CASE WHEN NFE.TRANSPORTADORA IS NOT NULL THEN CASE WHEN ISNULL(NFE.TRANSPORTADORA_CIDADE  , '') = '' THEN NULL ELSE DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, NFE.TRANSPORTADORA_CIDADE) END END AS 'TRANSPORTADORA_CIDADE'" +
                                    @",CASE WHEN NFE.TRANSPORTADORA IS NOT NULL THEN CASE WHEN ISNULL(NFE.TRANSPORTADORA_UF      , '') = '' THEN NULL ELSE RTRIM(NFE.TRANSPORTADORA_UF) END END AS 'TRANSPORTADORA_UF'" +
                                    @",NFE.ICMS_BASE " +
                                    @",NFE.ICMS" +
									@",ICMS_BST" +
                                    @",NFE.ICMS_ZF" +
                                    @",NFE.ICMS_DESONERADO " +
                                    @",NFE.FECP_DEST" +
                                    @",NFE.DICMS_DEST" +
                                    @",NFE.DICMS_ORIG" +
                                    @",NFE.FECP" +
                                    @",NFE.ICMS_STR_BASE" +
                                    @",NFE.ICMS_ST_BASE" +
                                    @",NFE.ICMS_STR" +
									@",NFE.ICMS_ST" +
                                    @",NFE.FECP_ST " +
                                    @",NFE.FECP_STA " +
									@",NFE.FECP_STAR" +
                                    @",NFE.VALOR_SUB_ITENS" +
                                    @",NFE.VALOR_SUB_ITENS_BRUTO" +
                                    @",NFE.FRETE" +
                                    @",NFE.SEGURO" +
                                    @",NFE.DESCONTO" +
                                    @",NFE.DESCONTO_COND_PGTO" +
									@",NFE.ICMS_ZF" +
									@",NFE.PIS_ZF" +
									@",NFE.COFINS_ZF " +									
                                    @",NFE.I_IMPORT" +
                                    @",NFE.IPI" +
                                    @",NFE.IPI_E" +
                                    @",NFE.PIS" +
									@",NFE.PIS_SOBRE_SERVICO" +
                                    @",NFE.COFINS" +
									@",NFE.COFINS_SOBRE_SERVICO" +
                                    @",NFE.ENCARGO" +
                                    @",NFE.VALOR_TOTAL" +
                                    @",NFE.VALOR_SUB_ITENS_BRUTO" +
                                    @",NFE.ISS_BASE" +
                                    @",NFE.ISS" +
                                    @",NFE.PIS_SOBRE_SERVICO" +
                                    @",NFE.COFINS_SOBRE_SERVICO" +
                                    @",NFE.ISS_R_BASE" +
                                    @",NFE.ISS_R" +
                                    @",NFE.PIS_S" +
                                    @",NFE.COFINS_S" +
                                    @",NFE.CSLL_S" +
                                    @",NFE.IRRF_BASE" +
                                    @",NFE.IRRF" +
                                    @",NFE.INSS_BASE" +
                                    @",NFE.INSS" +
                                    @",NFE.VOLUMES" +
									@",CASE WHEN ISNULL(NFE.TIPO_VOLUME  , '')     = '' THEN null ELSE RTRIM(DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, NFE.TIPO_VOLUME)) END AS 'TIPO_VOLUME' " +
                                    @",CASE WHEN ISNULL(NFE.MARCA_VOLUMES, '')     = '' THEN null ELSE RTRIM(DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, NFE.MARCA_VOLUMES))     END AS 'MARCA_VOLUMES'" +
                                    @",CASE WHEN ISNULL(NFE.NUMERACAO_VOLUMES, '') = '' THEN null ELSE RTRIM(DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, NFE.NUMERACAO_VOLUMES)) END AS 'NUMERACAO_VOLUMES'" +
                                    @",NFE.PESO_LIQUIDO" +
                                    @",NFE.PESO_BRUTO" +
                                    @",NFE.VEICULO_PLACA" +
                                    @",NFE.UF_PLACA_VEICULO" +
                                    @", Null As RNTC" +
                                    @",LOCAL_EMBARQUE_EXPORTACAO" +
                                    @",UF_EMBARQUE_EXPORTACAO" +
                                    @",NOTA_EMPENHO_COMPRA" +
                                    @",PEDIDO_COMPRA" +
                                    @",CONTRATO_COMPRA" +
	                                @",UPPER(DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT,NFE.OBS        )) AS OBS_FAT" +
	                                @",UPPER(DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT,NFE.TEXTO_LEGAL)) AS TEXTO_LEGAL" +
	                                @",UPPER(DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT,NFE.OBS_INTERESSE_FISCO)) AS OBS_INTERESSE_FISCO    " +
                                    @",NFE.INTERMERDIADOR " +
                                    @",NFE.INTERMERDIADOR_CNPJ " +
                                    @",NFE.INTERMERDIADOR_IDCADINTTRAN " +
                               @"From W_IMPRESSAO_NFE AS NFE (NoLock)" +
                              @" Where NF       = @NF" +
                                @" And SERIE_NF = @SERIE" +
                                @" And FILIAL   = @FILIAL ";


            // Same stripping as in Nota_Parametros. The concatenated parts are joined by leading
            // commas, and the multi-line TELEFONE CASE depends on its indentation spaces to keep
            // tokens apart.
            query = Regex.Replace(query, @"\n|\r|\t", string.Empty);



            try
            {

                using (SqlConnection cnn = new SqlConnection(oParametros.ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, cnn))
                    {
                        AdicionarParametro(cmd, "@NF", oParametros.NotaFiscal);
                        AdicionarParametro(cmd, "@SERIE", oParametros.SerieNota);
                        AdicionarParametro(cmd, "@FILIAL", oParametros.NomeFilial);
                        cnn.Open();
                        cmd.CommandTimeout = 0;
                        SqlDataReader dr = cmd.ExecuteReader();
                        if (dr.HasRows)
                        {
                            // The inner try separates errors raised while copying columns, such as
                            // non-numeric text or a bad boolean, from connection and SQL errors
                            // caught by the outer try. Its message also names the branch, number
                            // and series.
                            try
                            {
                                while (dr.Read())
                                {

                                    // Only ERP notes carry a payment indicator. For POS, INDPAG
                                    // stays null, and Nota_Pagto later passes this value into
                                    // every payment entry.
                                    if (oParametros.TipoApp == "ERP")
                                    {
                                        oNota.INDPAG = Funcoes.TratarString(dr["TIPO_PGTO_NFE"].ToString(), false);
                                    }
                                    else
                                    {
                                        oNota.INDPAG = null;
                                    }

                                    oNota.natOp = Funcoes.TratarString(dr["DESC_NATUREZA"].ToString(), false);
                                    // Prefixing "0" lets an empty NF parse as 0 instead of
                                    // throwing: "" becomes "0", and "123" becomes "0123", both
                                    // valid Int64 text.
                                    oNota.nNF = Convert.ToInt64("0" + dr["NF"].ToString());
                                    oNota.dhEmi = Funcoes.TratarString(dr["UTC_EMISSAO"].ToString(), false);
                                    oNota.dhSaiEnt = Funcoes.TratarString(dr["UTC_DATA_SAIDA"].ToString(), false);
                                    oNota.tpNF = Funcoes.TratarByte(dr["ORIGEM_NF"].ToString());
                                    oNota.idDest = Funcoes.TratarByte(dr["ID_DESTINO_OPERACAO"].ToString());
                                    oNota.tpImp = Funcoes.TratarByte(dr["FORMATO_IMP_DANFE_NFE"].ToString());
                                    oNota.tpEmis = Funcoes.TratarByte(dr["TIPO_EMISSAO_NFE"].ToString());
                                    // tpAmb comes from the caller's parameters, not from the
                                    // AMBIENTE_NFE column the query also returns.
                                    oNota.tpAmb = oParametros.TpAmbiente;
                                    oNota.finNFe = Funcoes.TratarByte(dr["FIN_EMISSAO_NFE"].ToString());
                                    oNota.indFinal = Funcoes.TratarString(dr["INDICA_OPERACAO_FINAL"].ToString(), false);
                                    oNota.indPres = Funcoes.TratarString(dr["INDICA_PRESENCA_COMPRADOR"].ToString(), false);
                                    // Contingency columns are copied only when the emission type
                                    // is not 1. The SQL already returns NULL for type 1, and after
                                    // the SQL default a 0 or NULL type also counts as 1.
                                    if (oNota.tpEmis != 1)
                                    {
                                        oNota.dhCont = Funcoes.TratarString(dr["DATA_CONTINGENCIA_UTC"].ToString(), false);
                                        oNota.xJust = Funcoes.TratarString(dr["JUSTIFICATIVA_CONTINGENCIA"].ToString(), false);
                                    }

                                    // Emitente
                                    if (Convert.ToBoolean(dr["PJ_PF_EMITENTE"].ToString()))
                                    {
                                        // CNPJ_EMITENTE holds either document. PJ_PF_EMITENTE,
                                        // parsed by Convert.ToBoolean, sends it to CNPJ when true
                                        // and to CPF when false, so only one of the two is
                                        // assigned.
                                        oNota.CNPJ = Funcoes.TratarString(dr["CNPJ_EMITENTE"].ToString(), false);
                                    }
                                    else
                                    {
                                        oNota.CPF = Funcoes.TratarString(dr["CNPJ_EMITENTE"].ToString(), false);
                                    }

                                    oNota.CRT = Funcoes.TratarByte(dr["CRT"].ToString());

                                    // TIPOIDCONS comes from SQL as 1 when PJ_PF is 0 and UF is not
                                    // "EX", 2 when PJ_PF is 1 and UF is not "EX", and 3 otherwise.
                                    // IDCONS is DOC_ESTRANGEIRO for "EX" rows and
                                    // CNPJ_DESTINATARIO for the rest.
                                    oNota.TIPOIDCONS = Funcoes.TratarString(dr["TIPOIDCONS"].ToString(), false);
                                    oNota.IDCONS = Funcoes.TratarString(dr["IDCONS"].ToString(), false);

                                    // Type 3 covers "EX" rows and also any PJ_PF value other than
                                    // 0 or 1. So a domestic row with PJ_PF 2 gets DOC_ESTRANGEIRO
                                    // here, replacing the CNPJ_DESTINATARIO the SQL chose.
                                    if (oNota.TIPOIDCONS == "3")
                                    {
                                        oNota.IDCONS = Funcoes.TratarString(dr["DOC_ESTRANGEIRO"].ToString(), false);
                                    }

                                    // Destinatario
                                    oNota.xNome = Funcoes.TratarString(dr["RAZAO_SOCIAL"].ToString(), false);
                                    oNota.indIEDest = Funcoes.TratarByte(dr["INDICADOR_IE_DESTINARARIO"].ToString()); //1-Contribuinte/2-Isento/9-Não Contribuinte - Icms 203/2012;
                                    oNota.IE = Funcoes.TratarString(dr["RG_IE"].ToString(), false);
                                    oNota.ISUF = Funcoes.TratarString(dr["INSCRICAO_SUFRAMA"].ToString(), false);
                                    oNota.email = Funcoes.TratarString(dr["EMAIL_NFE"].ToString(), false);

                                    // Desinatario - Endereco
                                    oNota.xLgr = Funcoes.TratarString(dr["ENDERECO"].ToString(), false);
                                    // An empty or NULL NUMERO comes back as "0", whereas an empty
                                    // COMPLEMENTO or BAIRRO comes back NULL.
                                    oNota.nro = Funcoes.TratarString(dr["NUMERO"].ToString(), false);
                                    oNota.xCpl = Funcoes.TratarString(dr["COMPLEMENTO"].ToString(), false);
                                    oNota.xBairro = Funcoes.TratarString(dr["BAIRRO"].ToString(), false);
                                    // For UF "EX", the SQL substitutes the fixed code 9999999 for
                                    // the municipality and the text "EXTERIOR" for the city. An
                                    // empty UF comes back NULL.
                                    oNota.cMun = Funcoes.TratarInt(dr["COD_MUNICIPIO_IBGE"].ToString());
                                    oNota.xMun = Funcoes.TratarString(dr["CIDADE"].ToString(), false);
                                    oNota.UF = Funcoes.TratarString(dr["UF"].ToString(), false);
                                    oNota.CEP = Funcoes.TratarString(dr["CEP"].ToString(), false);
                                    // cPAIS is the last four characters of COD_PAIS_BC from the
                                    // first LCF_LX_PAIS row whose DESC_PAIS equals the note's PAIS
                                    // text. With no match it is NULL.
                                    oNota.cPais = Funcoes.TratarInt(dr["cPAIS"].ToString());
                                    oNota.xPais = Funcoes.TratarString(dr["xPAIS"].ToString(), false);
                                    // TELEFONE joins the rightmost 2 characters of DDD1 and the
                                    // rightmost 8 of the processed TELEFONE1. For UF "EX", the
                                    // rightmost 5 characters of DDI come first. It is NULL when a
                                    // required part is NULL or when all parts are empty.
                                    oNota.fone = Funcoes.TratarString(dr["TELEFONE"].ToString(), false);

                                    // ENDEREÇO DA ENTREGA
                                    oNota.CNPJEntrega = Funcoes.TratarString(dr["CNPJENTREGA"].ToString(), false);
                                    // CNPJENTREGA is filled only when PJ_PF is 1 and CPFENTREGA
                                    // only when PJ_PF is 0, both only for non-"EX" rows, so at
                                    // most one of them has a value.
                                    oNota.CPFEntrega = Funcoes.TratarString(dr["CPFENTREGA"].ToString(), false);
                                    oNota.xLgrEntrega = Funcoes.TratarString(dr["ENTREGA_ENDERECO"].ToString(), false);
                                    // As with the main address, an empty delivery number becomes
                                    // "0", and an empty complement, district or UF becomes NULL.
                                    oNota.nroEntrega = Funcoes.TratarString(dr["ENTREGA_NUMERO"].ToString(), false);
                                    oNota.xCplEntrega = Funcoes.TratarString(dr["ENTREGA_COMPLEMENTO"].ToString(), false);
                                    oNota.xBairroEntrega = Funcoes.TratarString(dr["ENTREGA_BAIRRO"].ToString(), false);
                                    // An "EX" row gets the same fixed municipality code and
                                    // "EXTERIOR" for the delivery city as the main address.
                                    oNota.cMunEntrega = Funcoes.TratarInt(dr["COD_MUNICIPIO_IBGE_ENTREGA"].ToString());
                                    oNota.xMunEntrega = Funcoes.TratarString(dr["ENTREGA_CIDADE"].ToString(), false);
                                    oNota.xUFEntrega = Funcoes.TratarString(dr["ENTREGA_UF"].ToString(), false);

                                   // The INTERMERDIADOR block runs only for indPres values 1, 2,
                                   // 3, 4 and 9 after trimming. Any other value, such as 0 or 5,
                                   // leaves indIntermed untouched.
                                   if (oNota.indPres.Trim() == "1" ||
                                      oNota.indPres.Trim() == "2" ||
                                      oNota.indPres.Trim() == "4" ||
                                      oNota.indPres.Trim() == "3" ||
                                      oNota.indPres.Trim() == "9") 
                                    {
                                        // PegaValorParametro returns an empty string when the
                                        // branch or parameter is missing or the lookup fails. In
                                        // that case the date check below is skipped.
                                        var DataIniNI2020006 = PegaValorParametro(oParametros.NomeFilial, "DATA_INI_NT2020_006").ToString();

                                        if (!string.IsNullOrEmpty(DataIniNI2020006.Trim()))
                                        {
                                            // The pt-BR culture reads dates day first, both for
                                            // the fixed cutoff and for the parameter text.
                                            var culturaBR = new CultureInfo("pt-BR");

                                            // The block applies once today is later than either
                                            // the fixed cutoff or the parameter's date. Because ||
                                            // stops at the first true test, the parameter text is
                                            // not parsed after the cutoff. Before the cutoff,
                                            // parameter text that is not a valid pt-BR date throws
                                            // and lands in the inner catch.
                                            if (DateTime.Today.Date > Convert.ToDateTime("31-08-2021", culturaBR) ||
                                                DateTime.Today.Date > Convert.ToDateTime(DataIniNI2020006.Trim(), culturaBR))
                                            {
                                                // The default is "0". Only an INTERMERDIADOR value
                                                // of exactly "1" after trimming replaces it and
                                                // copies INTERMERDIADOR_CNPJ and
                                                // INTERMERDIADOR_IDCADINTTRAN, both trimmed.
                                                oNota.indIntermed = "0";

                                                if (!string.IsNullOrEmpty(dr["INTERMERDIADOR"].ToString()) && dr["INTERMERDIADOR"].ToString().Trim() == "1")
                                                {
                                                    oNota.indIntermed = dr["INTERMERDIADOR"].ToString().Trim();
                                                    oNota.InfIntermed.CNPJ = dr["INTERMERDIADOR_CNPJ"].ToString().Trim();
                                                    oNota.InfIntermed.idCadIntTran = dr["INTERMERDIADOR_IDCADINTTRAN"].ToString().Trim();                                                                                                        
                                                }
                                            }
                                        }
                                    }



                                    // When a delivery street is present but the SQL returned
                                    // neither a delivery CNPJ nor a CPF, the fixed value of
                                    // fourteen nines is written to CNPJEntrega.
                                    if (!string.IsNullOrEmpty(oNota.xLgrEntrega) && string.IsNullOrEmpty(oNota.CNPJEntrega) && string.IsNullOrEmpty(oNota.CPFEntrega))
                                    {
                                        oNota.CNPJEntrega = "99999999999999";
                                    }

                                    // Transporte
                                    oNota.modFrete = Funcoes.TratarByte(dr["ENTREGA_CIF"].ToString());
                                    // modFrete, set just above, comes from ENTREGA_CIF with 1 and
                                    // 0 swapped: 1 gives 0, 0 gives 1, and other values pass
                                    // through as text. Carrier fields are copied only when the
                                    // carrier name is not blank. TRANSPORTADORA_PF_PJ 0 puts the
                                    // document in CNPJ and 1 puts it in CPF, and a person without
                                    // an IE keeps IE NULL.
                                    if (!string.IsNullOrEmpty(dr["TRANSPORTADORA"].ToString().Trim()))
                                    {
                                        oNota.CNPJ_transporta = Funcoes.TratarString(dr["TRANSPORTADORA_CNPJ"].ToString(), false);
                                        oNota.CPF_transporta = Funcoes.TratarString(dr["TRANSPORTADORA_CPF"].ToString(), false);
                                        oNota.xNome_transporta = Funcoes.TratarString(dr["TRANSPORTADORA"].ToString(), false);
                                        oNota.IE_transporta = Funcoes.TratarString(dr["TRANSPORTADORA_IE"].ToString(), false);
                                        oNota.xEnder_transporta = Funcoes.TratarString(dr["TRANSPORTADORA_ENDERECO"].ToString(), false);
                                        oNota.xMun_transporta = Funcoes.TratarString(dr["TRANSPORTADORA_CIDADE"].ToString(), false);
                                        oNota.UF_transporta = Funcoes.TratarString(dr["TRANSPORTADORA_UF"].ToString(), false);
                                    }

                                    // OBS

                                    var OBS_FAT = Funcoes.TratarString(dr["OBS_FAT"].ToString(), true);
                                    var TEXTO_LEGAL = Funcoes.TratarString(dr["TEXTO_LEGAL"].ToString(), true);
                                    var OBS_INTERESSE_FISCO = Funcoes.TratarString(dr["OBS_INTERESSE_FISCO"].ToString(), true);

                                    // infCpl joins the legal text and the billing notes with one
                                    // space, then trims. So an empty TEXTO_LEGAL with OBS_FAT
                                    // "ABC" gives "ABC", not " ABC". With both empty, infCpl is
                                    // not assigned. All three note columns arrive upper-cased from
                                    // SQL.
                                    if (TEXTO_LEGAL.Length + OBS_FAT.Length > 0)
                                        oNota.infCpl = (TEXTO_LEGAL + " " + OBS_FAT).Trim();

                                    // infAdFisco is assigned only when OBS_INTERESSE_FISCO has
                                    // text.
                                    if (OBS_INTERESSE_FISCO.Length > 0)
                                        oNota.infAdFisco = OBS_INTERESSE_FISCO;

                                    // The ICMS base is always assigned. Most totals below are
                                    // assigned only when positive, which leaves the property at
                                    // its prior value for zero.
                                    oNota.vBC = Funcoes.TratarValor(dr["ICMS_BASE"].ToString());

									// NT 2015/004 - 19/04/2018
                                    if (Funcoes.TratarValor(dr["ICMS_BST"].ToString()) > 0)
                                    {
										// When ICMS_BST is positive, it is subtracted from the
										// ICMS total. For example, ICMS 180.00 and ICMS_BST 30.00
										// give vICMS 150.00. Otherwise ICMS is used as is.
										oNota.vICMS = Funcoes.TratarValor(dr["ICMS"].ToString()) - Funcoes.TratarValor(dr["ICMS_BST"].ToString());
									}
									else
									{
                                        oNota.vICMS = Funcoes.TratarValor(dr["ICMS"].ToString());
                                    }

                                    // ICMS DESONERADO
                                    if ((Funcoes.TratarValor(dr["ICMS_ZF"].ToString()) + Funcoes.TratarValor(dr["ICMS_DESONERADO"].ToString())) > 0)
                                        oNota.vICMSDeson = (Funcoes.TratarValor(dr["ICMS_ZF"].ToString()) + Funcoes.TratarValor(dr["ICMS_DESONERADO"].ToString()));

                                    // Partilha de ICMS 
                                    if (Funcoes.TratarValor(dr["FECP_DEST"].ToString()) > 0)
                                        oNota.vFCPUFDest = Funcoes.TratarValor(dr["FECP_DEST"].ToString());

                                    // vICMSDeson above is ICMS_ZF plus ICMS_DESONERADO, for
                                    // example 4.00 and 6.00 give 10.00. Like it, FECP_DEST,
                                    // DICMS_DEST, DICMS_ORIG and FECP are each assigned only when
                                    // positive.
                                    if (Funcoes.TratarValor(dr["DICMS_DEST"].ToString()) > 0)
                                        oNota.vICMSUFDest = Funcoes.TratarValor(dr["DICMS_DEST"].ToString());

                                    if (Funcoes.TratarValor(dr["DICMS_ORIG"].ToString()) > 0)
                                        oNota.vICMSUFRemet = Funcoes.TratarValor(dr["DICMS_ORIG"].ToString());

                                    if (Funcoes.TratarValor(dr["FECP"].ToString()) > 0)
                                        oNota.vFCP = Funcoes.TratarValor(dr["FECP"].ToString());

                                    // ICMS ST
                                    if ((Funcoes.TratarValor(dr["ICMS_ST_BASE"].ToString()) +
                                        Funcoes.TratarValor(dr["ICMS_STR_BASE"].ToString()) +
                                        Funcoes.TratarValor(dr["ICMS_ST"].ToString()) +
                                        Funcoes.TratarValor(dr["ICMS_STR"].ToString())) > 0)
                                    {
                                        // The ST base and value each combine the ST and STR
                                        // columns. For example, ICMS_ST_BASE 100.00 plus
                                        // ICMS_STR_BASE 20.00 gives vBCST 120.00. Both are skipped
                                        // when all four columns sum to zero or less.
                                        oNota.vBCST = (Funcoes.TratarValor(dr["ICMS_ST_BASE"].ToString()) +
                                                       Funcoes.TratarValor(dr["ICMS_STR_BASE"].ToString()));

                                        oNota.vST = (Funcoes.TratarValor(dr["ICMS_ST"].ToString()) +
                                                       Funcoes.TratarValor(dr["ICMS_STR"].ToString()));
                                    }

                                    // Valores do FCP ST
                                    if ((Funcoes.TratarValor(dr["FECP_ST"].ToString()) +
                                        Funcoes.TratarValor(dr["FECP_STA"].ToString()) +
                                        Funcoes.TratarValor(dr["FECP_STAR"].ToString())) > 0)
                                    {
                                        // vFCPST takes only FECP_ST. The other two columns go into
                                        // vFCPSTRet, so FECP_STA 1.00 and FECP_STAR 0.50 give
                                        // 1.50. Nota_Pagto later adds vFCPST and vST into its
                                        // split total.
                                        oNota.vFCPST = Funcoes.TratarValor(dr["FECP_ST"].ToString());
                                        oNota.vFCPSTRet = (Funcoes.TratarValor(dr["FECP_STA"].ToString()) +
                                                           Funcoes.TratarValor(dr["FECP_STAR"].ToString()));
                                    }



                                    // vProd is VALOR_SUB_ITENS minus VALOR_SUB_ITENS_BRUTO. A
                                    // negative difference is flipped by cc, so 100.00 minus 150.00
                                    // gives -50.00 and then 50.00. A positive difference is kept
                                    // as is.
                                    oNota.vProd = (Funcoes.TratarValor(dr["VALOR_SUB_ITENS"].ToString()) - Funcoes.TratarValor(dr["VALOR_SUB_ITENS_BRUTO"].ToString()));
                                    if (oNota.vProd < 0)
                                    {
                                        oNota.vProd = oNota.vProd * cc; // Adicionado para Nota de devolução
                                    }

                                    // FRETE and SEGURO are assigned only when positive.
                                    if (Funcoes.TratarValor(dr["FRETE"].ToString()) > 0)
                                        oNota.vFrete = Funcoes.TratarValor(dr["FRETE"].ToString());

                                    if (Funcoes.TratarValor(dr["SEGURO"].ToString()) > 0)
                                        oNota.vSeg = Funcoes.TratarValor(dr["SEGURO"].ToString());


                                    // The discount formula depends on TipoApp. ERP sums DESCONTO,
                                    // DESCONTO_COND_PGTO, PIS_ZF and COFINS_ZF, while POS also
                                    // adds ICMS_ZF. With DESCONTO 10.00, ICMS_ZF 5.00 and the rest
                                    // zero, ERP gives 10.00 and POS gives 15.00. ICMS_ZF also
                                    // feeds vICMSDeson for both.
                                    if (oParametros.TipoApp == "ERP")
                                    {
                                        if ((Funcoes.TratarValor(dr["DESCONTO"].ToString()) + Funcoes.TratarValor(dr["DESCONTO_COND_PGTO"].ToString())
                                                + Funcoes.TratarValor(dr["PIS_ZF"].ToString()) + Funcoes.TratarValor(dr["COFINS_ZF"].ToString())) > 0)
                                        {
                                            oNota.vDesc = Funcoes.TratarValor(dr["DESCONTO"].ToString()) + Funcoes.TratarValor(dr["DESCONTO_COND_PGTO"].ToString())
                                                + Funcoes.TratarValor(dr["PIS_ZF"].ToString()) + Funcoes.TratarValor(dr["COFINS_ZF"].ToString());

                                        }
                                    }

                                    if (oParametros.TipoApp == "POS")
                                    {
                                        if ((Funcoes.TratarValor(dr["DESCONTO"].ToString()) + Funcoes.TratarValor(dr["DESCONTO_COND_PGTO"].ToString())
                                                + Funcoes.TratarValor(dr["ICMS_ZF"].ToString()) + Funcoes.TratarValor(dr["PIS_ZF"].ToString()) + Funcoes.TratarValor(dr["COFINS_ZF"].ToString())) > 0)
                                        {
                                            oNota.vDesc = Funcoes.TratarValor(dr["DESCONTO"].ToString()) + Funcoes.TratarValor(dr["DESCONTO_COND_PGTO"].ToString())
                                                + Funcoes.TratarValor(dr["ICMS_ZF"].ToString()) + Funcoes.TratarValor(dr["PIS_ZF"].ToString()) + Funcoes.TratarValor(dr["COFINS_ZF"].ToString());

                                        }
                                    }

                                    // I_IMPORT, IPI and IPI_E are each assigned only when
                                    // positive.
                                    if (Funcoes.TratarValor(dr["I_IMPORT"].ToString()) > 0)
                                        oNota.vII = Funcoes.TratarValor(dr["I_IMPORT"].ToString());

                                    if (Funcoes.TratarValor(dr["IPI"].ToString()) > 0)
                                        oNota.vIPI = Funcoes.TratarValor(dr["IPI"].ToString());

                                    if (Funcoes.TratarValor(dr["IPI_E"].ToString()) > 0)
                                        oNota.vIPIDevol = Funcoes.TratarValor(dr["IPI_E"].ToString());

                                    // PIS and COFINS totals include their service portions. For
                                    // example, PIS 3.00 plus PIS_SOBRE_SERVICO 1.00 gives vPIS
                                    // 4.00. Each total is assigned only when the sum is positive.
                                    if ((Funcoes.TratarValor(dr["PIS"].ToString()) + Funcoes.TratarValor(dr["PIS_SOBRE_SERVICO"].ToString())) > 0)
                                    {
                                        oNota.vPIS = (Funcoes.TratarValor(dr["PIS"].ToString()) + Funcoes.TratarValor(dr["PIS_SOBRE_SERVICO"].ToString()));
                                    }
                                    if ((Funcoes.TratarValor(dr["COFINS"].ToString()) + Funcoes.TratarValor(dr["COFINS_SOBRE_SERVICO"].ToString())) > 0)
                                    {
                                        oNota.vCOFINS = (Funcoes.TratarValor(dr["COFINS"].ToString()) + Funcoes.TratarValor(dr["COFINS_SOBRE_SERVICO"].ToString()));
                                    }



                                    // ENCARGO goes to vOutro and VALOR_TOTAL to vNF, each only
                                    // when positive.
                                    if (Funcoes.TratarValor(dr["ENCARGO"].ToString()) > 0)
                                        oNota.vOutro = Funcoes.TratarValor(dr["ENCARGO"].ToString());

                                    if (Funcoes.TratarValor(dr["VALOR_TOTAL"].ToString()) > 0)
                                        oNota.vNF = Funcoes.TratarValor(dr["VALOR_TOTAL"].ToString());

                                    // The service fields are filled from ISS and then overwritten
                                    // by the next block when ISS_R is positive, so with both
                                    // present the ISS_R base and value win. vServ is
                                    // VALOR_SUB_ITENS_BRUTO in both cases.
                                    if (Funcoes.TratarValor(dr["ISS"].ToString()) > 0)
                                    {
                                        oNota.vServ = Funcoes.TratarValor(dr["VALOR_SUB_ITENS_BRUTO"].ToString());
                                        oNota.vBCServ = Funcoes.TratarValor(dr["ISS_BASE"].ToString());
                                        oNota.vISS = Funcoes.TratarValor(dr["ISS"].ToString());
                                        oNota.vPISServ = Funcoes.TratarValor(dr["PIS_SOBRE_SERVICO"].ToString());
                                        oNota.vCOFINSServ = Funcoes.TratarValor(dr["COFINS_SOBRE_SERVICO"].ToString());
                                    }

                                    if (Funcoes.TratarValor(dr["ISS_R"].ToString()) > 0)
                                    {
                                        oNota.vServ = Funcoes.TratarValor(dr["VALOR_SUB_ITENS_BRUTO"].ToString());
                                        oNota.vBCServ = Funcoes.TratarValor(dr["ISS_R_BASE"].ToString());
                                        oNota.vISS = Funcoes.TratarValor(dr["ISS_R"].ToString());
                                        oNota.vPISServ = Funcoes.TratarValor(dr["PIS_SOBRE_SERVICO"].ToString());
                                        oNota.vCOFINSServ = Funcoes.TratarValor(dr["COFINS_SOBRE_SERVICO"].ToString());
                                    }

                                    // The seven retention fields are assigned together once their
                                    // sum is positive, so zero values among them are written as
                                    // zeros rather than skipped.
                                    if ((Funcoes.TratarValor(dr["PIS_S"].ToString()) +
                                        Funcoes.TratarValor(dr["COFINS_S"].ToString()) +
                                        Funcoes.TratarValor(dr["CSLL_S"].ToString()) +
                                        Funcoes.TratarValor(dr["IRRF_BASE"].ToString()) +
                                        Funcoes.TratarValor(dr["IRRF"].ToString()) +
                                        Funcoes.TratarValor(dr["INSS_BASE"].ToString()) +
                                        Funcoes.TratarValor(dr["INSS"].ToString())) > 0)
                                    {
                                        oNota.vRetPIS = Funcoes.TratarValor(dr["PIS_S"].ToString());
                                        oNota.vRetCOFINS = Funcoes.TratarValor(dr["COFINS_S"].ToString());
                                        oNota.vRetCSLL = Funcoes.TratarValor(dr["CSLL_S"].ToString());
                                        oNota.vBCIRRF = Funcoes.TratarValor(dr["IRRF_BASE"].ToString());
                                        oNota.vIRRF = Funcoes.TratarValor(dr["IRRF"].ToString());
                                        oNota.vBCRetPrev = Funcoes.TratarValor(dr["INSS_BASE"].ToString());
                                        oNota.vRetPrev = Funcoes.TratarValor(dr["INSS"].ToString());
                                    }

                                    // The export block is kept only when both
                                    // UF_EMBARQUE_EXPORTACAO and LOCAL_EMBARQUE_EXPORTACAO are
                                    // non-empty. Otherwise oNota.exporta is set to null.
                                    // xLocDespacho is null whenever the block is kept.
                                    if (!string.IsNullOrEmpty(dr["UF_EMBARQUE_EXPORTACAO"].ToString()) &&
                                        !string.IsNullOrEmpty(dr["LOCAL_EMBARQUE_EXPORTACAO"].ToString()))
                                    {
                                        oNota.exporta.UFSaidaPais = dr["UF_EMBARQUE_EXPORTACAO"].ToString().Trim();
                                        oNota.exporta.xLocExporta = dr["LOCAL_EMBARQUE_EXPORTACAO"].ToString().Trim();
                                        oNota.exporta.xLocDespacho = null;
                                    }
                                    else
                                    {
                                        oNota.exporta = null;
                                    }

                                    // Purchase references are copied, trimmed, only when
                                    // NOTA_EMPENHO_COMPRA, PEDIDO_COMPRA and CONTRATO_COMPRA are
                                    // all non-empty. If any one is missing, none of them is set.
                                    if (!string.IsNullOrEmpty(dr["NOTA_EMPENHO_COMPRA"].ToString()) &&
                                       !string.IsNullOrEmpty(dr["PEDIDO_COMPRA"].ToString()) &&
                                       !string.IsNullOrEmpty(dr["CONTRATO_COMPRA"].ToString()))
                                    {
                                        oNota.xNEmp = dr["NOTA_EMPENHO_COMPRA"].ToString().Trim();
                                        oNota.xPed = dr["PEDIDO_COMPRA"].ToString().Trim();
                                        oNota.xCont = dr["CONTRATO_COMPRA"].ToString().Trim();
                                    }

                                    // vTotTrib is fixed at 0, and GeraDanfe and DevolveXml are
                                    // always true for notes built here.
                                    oNota.vTotTrib = 0;

                                    // - Parametros de Controle
                                    oNota.GeraDanfe = true;
                                    oNota.DevolveXml = true;

                                    // Weights have "-" removed before parsing, so a stored -12.50
                                    // counts as 12.50. A volume entry is added only when net plus
                                    // gross is positive. Otherwise volList is set to null.
                                    if ((Funcoes.TratarValor(dr["PESO_LIQUIDO"].ToString().Replace("-", "").Trim()) +
                                                Funcoes.TratarValor(dr["PESO_BRUTO"].ToString().Replace("-", "").Trim())) > 0)
                                    {
                                        var v = new Nota_Volume();

                                        v.Add(Funcoes.TratarByte(dr["VOLUMES"].ToString()),
                                        dr["TIPO_VOLUME"].ToString(),
                                        dr["MARCA_VOLUMES"].ToString(),
                                        dr["NUMERACAO_VOLUMES"].ToString(),
                                        Funcoes.TratarValor(dr["PESO_LIQUIDO"].ToString().Replace("-", "").Trim()),
                                        Funcoes.TratarValor(dr["PESO_BRUTO"].ToString().Replace("-", "").Trim())
                                        );

                                        oNota.volList.Add(v);
                                    }
                                    else
                                    {
                                        oNota.volList = null;
                                    }

                                    if (!string.IsNullOrEmpty(dr["VEICULO_PLACA"].ToString()))
                                    {
                                        // RNTC is selected as NULL in the query, so Add receives
                                        // it as an empty string. Without a plate, veicTransp is
                                        // set to null.
                                        oNota.veicTransp.Add(dr["VEICULO_PLACA"].ToString(), dr["UF_PLACA_VEICULO"].ToString(), dr["RNTC"].ToString());
                                    }
                                    else
                                    {
                                        oNota.veicTransp = null;
                                    }


                                    // The layout version comes from the caller's parameters, not
                                    // from the VERSAO_LAYOUT_NFE column that Nota_Parametros
                                    // reads.
                                    oNota.versao = oParametros.VersaoNFe.ToString();

                                    // verProc is built from "Beltaro", the app type, and this
                                    // assembly's name and version, so it changes with every build.
                                    oNota.verProc = "Beltaro" + oParametros.TipoApp.Trim() + " " + Assembly.GetExecutingAssembly().GetName().Name + "  " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
                                }



                            }
                            catch (Exception ex)
                            {
                                bErro = true;
                                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name +
                                    " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]" +
                                    ", Problemas ao Popular Nota: "
                                    + oParametros.NomeFilial
                                    + " Nota: " + oParametros.NotaFiscal
                                    + "  Série: " + oParametros.SerieNota + " "
                                    + " Erro: " + ex.Message.ToString()
                                    ;

                                return false;
                            }
                        }
                        else
                        {
                            bErro = true;
                            Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name +
                                " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]" +
                                ",  Nota Fiscal não Encontrada"
                                + " Filial: " + oParametros.NomeFilial
                                + " Nota: " + oParametros.NotaFiscal
                                + "  Série: " + oParametros.SerieNota + " "
                                ;

                            return false;
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name +
                    " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]" +
                    ",  Erro não esperado: " + ex.Message
                    ;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads at most ten active FILIAIS_ACESSO_XML rows for the branch's CLIFOR code into
        /// oNota.autXMLList. The code comes from DadosFilial, so that method must run first. PJ_PF
        /// 1 fills CNPJ and PJ_PF 0 fills CPF. Any other value leaves both as empty strings. With
        /// no rows the list is set to null, and the method still returns true.
        /// </summary>
        public bool Nota_Autorizados()
        {
            query = @"Select TOP 10 
                                  CASE WHEN FAX.PJ_PF = 1 THEN RTRIM(CGC_CPF) ELSE NULL END AS 'CNPJ'
                                 ,CASE WHEN FAX.PJ_PF = 0 THEN RTRIM(CGC_CPF) ELSE NULL END AS 'CPF'
			                         FROM FILIAIS_ACESSO_XML AS FAX (NoLock)
                            WHERE FAX.CLIFOR = @CLIFOR 
                              AND FAX.INATIVO = 0";

            query = Regex.Replace(query, @"\n|\r|\t", string.Empty);

            try
            {
                using (SqlConnection cnn = new SqlConnection(oParametros.ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, cnn))
                    {
                        // CliFor_FilialNota is trimmed before use, because the FILIAIS column may
                        // carry padding that would break the equality match.
                        AdicionarParametro(cmd, "@CLIFOR", oNotaParametros.CliFor_FilialNota.Trim());
                        cnn.Open();
                        cmd.CommandTimeout = 0;
                        SqlDataReader dr = cmd.ExecuteReader();
                        if (dr.HasRows)
                        {
                            while (dr.Read())
                            {
                                Nota_Autorizado A = new Nota_Autorizado
                                {
                                    CNPJ = dr["CNPJ"].ToString(),
                                    CPF = dr["CPF"].ToString()
                                };

                                // Rows are appended to the list already on oNota, and nothing
                                // clears it first.
                                oNota.autXMLList.Add(A);

                            }
                        }
                        else
                        {
                            oNota.autXMLList = null;

                        }

                    }

                }

            }
            catch (Exception ex)
            {
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name +
                    " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]" +
                    ",  Erro não esperado: " + ex.Message
                    ;

                return false;
            }

            return true;
        }


        #region "Nota_Referencia"
        /// <summary>
        /// Collects every reference for the note into oNFRef. The two referenced-note queries
        /// always run. Then the ECF query runs for exit ("S") documents, or the returns ECF query
        /// for any other type. r is overwritten by each call and never read, and the method returns
        /// true in every case, so database errors show only through bErro and Retorno.
        /// </summary>
        public bool Nota_Referencia()
        {
            // Reset so that only rows found during this call decide whether oNFRef is attached.
            bNotaReferencia = false;

            var r = W_NOTAS_REFERENCIADAS();

            r = W_NOTAS_REFERENCIADAS_DEV();

            // W_REFERENCIA_ECF_NFE_DEV does nothing unless Tipo_Doc is "E", so a type other than
            // "S" or "E" runs neither ECF query.
            if (oNotaParametros.Tipo_Doc == "S")
            {
                r = W_REFERENCIA_ECF_NFE();
            }
            else
            {
                r = W_REFERENCIA_ECF_NFE_DEV();
            }

            if (bNotaReferencia)
                oNota.NFrefList.Add(oNFRef);

            return true;

        }

        #region NOTAS REFERENCIADAS

        /// <summary>
        /// Reads the notes this one references, from W_NOTAS_REFERENCIADAS for ERP or
        /// FN_NOTAS_REFERENCIADAS for POS, filtered by Tipo_Doc. Each row has either a full key in
        /// refNFe, or, when CHAVE_NFE is NULL, parts cut from CHAVEACESSO: cUF 1-2, AAMM 3-6, CNPJ
        /// 7-20, mod 21-22, serie 23-25, nNF 26-34.
        /// </summary>
        public bool W_NOTAS_REFERENCIADAS()
        {

            // TIPO NF_REFERENCIADA (saidas)
            var strFilial = "";
            // The branch filter is the counterpart's name for entry documents, unless the key type
            // is "L" and the referenced-number flag is not 1. For example, Tipo_Doc "E" with
            // Tipo_Doc_Chave "N" uses Nome_CliFor. "E" with "L" and NF_Numero_Referenciada 0 uses
            // the own branch, as do all exit documents.
            if ( (oNotaParametros.Tipo_Doc.Trim() == "E") && ((oNotaParametros.Tipo_Doc_Chave.Trim() != "L") || (oNotaParametros.NF_Numero_Referenciada == 1)))
            {
                strFilial = oNotaParametros.Nome_CliFor;
            }
            else
            {
                strFilial = oParametros.NomeFilial;
            }

            if (oParametros.TipoApp == "ERP")
            {
                query = @"SELECT CHAVE_NFE AS 'refNFe'
                                 ,CASE WHEN W_NOTAS_REFERENCIADAS.CHAVE_NFE IS NULL THEN SUBSTRING(W_NOTAS_REFERENCIADAS.CHAVEACESSO, 1, 2) ELSE null END AS 'cUF'
                                 ,CASE WHEN W_NOTAS_REFERENCIADAS.CHAVE_NFE IS NULL THEN SUBSTRING(W_NOTAS_REFERENCIADAS.CHAVEACESSO, 3, 4) ELSE null END AS 'AAMM'
                                 ,CASE WHEN W_NOTAS_REFERENCIADAS.CHAVE_NFE IS NULL THEN SUBSTRING(W_NOTAS_REFERENCIADAS.CHAVEACESSO, 7,14) ELSE null END AS 'CNPJ'
                                 ,CASE WHEN W_NOTAS_REFERENCIADAS.CHAVE_NFE IS NULL THEN SUBSTRING(W_NOTAS_REFERENCIADAS.CHAVEACESSO,21, 2) ELSE null END AS 'mod'
                                 ,CASE WHEN W_NOTAS_REFERENCIADAS.CHAVE_NFE IS NULL THEN SUBSTRING(W_NOTAS_REFERENCIADAS.CHAVEACESSO,23, 3) ELSE null END AS 'serie'
                                 ,CASE WHEN W_NOTAS_REFERENCIADAS.CHAVE_NFE IS NULL THEN SUBSTRING(W_NOTAS_REFERENCIADAS.CHAVEACESSO,26, 9) ELSE null END AS 'nNF'
                            FROM W_NOTAS_REFERENCIADAS   (NOLOCK)                  
                           WHERE W_NOTAS_REFERENCIADAS.NF                   = @NF
                             AND W_NOTAS_REFERENCIADAS.SERIE                = @SERIE
                             AND W_NOTAS_REFERENCIADAS.FILIAL               = @FILIAL
                             AND W_NOTAS_REFERENCIADAS.ORIGEM_ENTRADA_SAIDA = @TIPO_DOC";
            }

            // The POS statement reads a table function keyed by @COD_FILIAL and then filters it
            // again on number, series, branch and type. The ERP statement does not refer to
            // @COD_FILIAL, although the parameter is added for both.
            if (oParametros.TipoApp == "POS")
            {
                query = @"SELECT W_NOTAS_REFERENCIADAS.CHAVE_NFE AS 'refNFe'
                                         ,CASE WHEN W_NOTAS_REFERENCIADAS.CHAVE_NFE IS NULL THEN SUBSTRING(W_NOTAS_REFERENCIADAS.CHAVEACESSO,  1,  2) ELSE null END AS 'cUF'
                                         ,CASE WHEN W_NOTAS_REFERENCIADAS.CHAVE_NFE IS NULL THEN SUBSTRING(W_NOTAS_REFERENCIADAS.CHAVEACESSO,  3,  4) ELSE null END AS 'AAMM'
                                         ,CASE WHEN W_NOTAS_REFERENCIADAS.CHAVE_NFE IS NULL THEN SUBSTRING(W_NOTAS_REFERENCIADAS.CHAVEACESSO,  7, 14) ELSE null END AS 'CNPJ'
                                         ,CASE WHEN W_NOTAS_REFERENCIADAS.CHAVE_NFE IS NULL THEN SUBSTRING(W_NOTAS_REFERENCIADAS.CHAVEACESSO, 21,  2) ELSE null END AS 'mod'
                                         ,CASE WHEN W_NOTAS_REFERENCIADAS.CHAVE_NFE IS NULL THEN SUBSTRING(W_NOTAS_REFERENCIADAS.CHAVEACESSO, 23,  3) ELSE null END AS 'serie'
                                         ,CASE WHEN W_NOTAS_REFERENCIADAS.CHAVE_NFE IS NULL THEN SUBSTRING(W_NOTAS_REFERENCIADAS.CHAVEACESSO, 26,  9) ELSE null END AS 'nNF'
                                    FROM DBO.[FN_NOTAS_REFERENCIADAS](@NF, @SERIE, @COD_FILIAL) AS W_NOTAS_REFERENCIADAS
                                   WHERE W_NOTAS_REFERENCIADAS.NF     = @NF
                                     AND W_NOTAS_REFERENCIADAS.SERIE  = @SERIE
                                     AND W_NOTAS_REFERENCIADAS.FILIAL = @FILIAL 
                                     AND W_NOTAS_REFERENCIADAS.ORIGEM_ENTRADA_SAIDA = @TIPO_DOC";
            }

            query = Regex.Replace(query, @"\n|\r|\t", string.Empty);

            try
            {

                using (SqlConnection cnn = new SqlConnection(oParametros.ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, cnn))
                    {
                        AdicionarParametro(cmd, "@NF", oParametros.NotaFiscal);
                        AdicionarParametro(cmd, "@SERIE", oParametros.SerieNota);
                        AdicionarParametro(cmd, "@FILIAL", strFilial);
                        AdicionarParametro(cmd, "@TIPO_DOC", oNotaParametros.Tipo_Doc.Trim());
                        AdicionarParametro(cmd, "@COD_FILIAL", oNotaParametros.Codigo_Filial);
                        cnn.Open();
                        cmd.CommandTimeout = 0;
                        SqlDataReader dr = cmd.ExecuteReader();
                        if (dr.HasRows)
                        {
                            while (dr.Read())
                            {
                                // refNFe is added for every row, including rows with a NULL
                                // CHAVE_NFE, where the reader gives an empty string.
                                oNFRef.Add(
                                        dr["refNFe"].ToString().Trim()
                                    );

                                // A positive nNF marks a row described by key parts. It becomes a
                                // Nota_Referencia_NF entry, and refNFList is created on first use.
                                // Prefixing "0" makes a NULL or empty nNF parse as 0.
                                if (Convert.ToInt64("0" + dr["nNF"].ToString())  > 0)
                                {
                                    Nota_Referencia_NF rf = new Nota_Referencia_NF();
                                    rf.Add(
                                        dr["cUF"].ToString(),
                                        dr["AAMM"].ToString(),
                                        dr["CNPJ"].ToString(),
                                        dr["mod"].ToString(),
                                        Funcoes.TratarInt( dr["serie"].ToString()),
                                        Convert.ToInt64("0" + dr["nNF"].ToString())
                                        ); 
                                    if (oNFRef.refNFList == null) oNFRef.refNFList = new List<Nota_Referencia_NF>();
                                    oNFRef.refNFList.Add(rf);
                                }
                                else if (oNFRef.refNFList != null && oNFRef.refNFList.Count == 0)
                                {
                                    // A row without a positive nNF sets an empty refNFList to
                                    // null, so none is sent; a later row with nNF starts it again.
                                    oNFRef.refNFList = null;
                                }

                                // Any row, whether it carries a full key or key parts, marks that
                                // a reference exists.
                                bNotaReferencia = true;
                            }

                        }

                    }

                }

            }
            catch (Exception ex)
            {
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name +
                    " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]" +
                    ",  Erro não esperado: " + ex.Message
                    ;

                return false;
            }


            return true;


        }
        /// <summary>
        /// Uses the same row layout as W_NOTAS_REFERENCIADAS, but reads W_NOTAS_REFERENCIADAS_DEV,
        /// always filters by the counterpart's name (Nome_CliFor) and has no entry/exit type
        /// filter. refNFe is not trimmed here, unlike in the exit query.
        /// </summary>
        public bool W_NOTAS_REFERENCIADAS_DEV()
        {
            //TIPO NF_REFERENCIADA_DEV

            query = @"SELECT W_NOTAS_REFERENCIADAS_DEV.CHAVE_NFE AS 'refNFe'
                             ,CASE WHEN W_NOTAS_REFERENCIADAS_DEV.CHAVE_NFE IS Null THEN      SUBSTRING(W_NOTAS_REFERENCIADAS_DEV.CHAVEACESSO,  1,  2 ) ELSE Null END AS 'cUF'
                             ,CASE WHEN W_NOTAS_REFERENCIADAS_DEV.CHAVE_NFE IS Null THEN      SUBSTRING(W_NOTAS_REFERENCIADAS_DEV.CHAVEACESSO,  3,  4 ) ELSE Null END AS 'AAMM'
                             ,CASE WHEN W_NOTAS_REFERENCIADAS_DEV.CHAVE_NFE IS Null THEN      SUBSTRING(W_NOTAS_REFERENCIADAS_DEV.CHAVEACESSO,  7, 14 ) ELSE Null END AS 'CNPJ'
                             ,CASE WHEN W_NOTAS_REFERENCIADAS_DEV.CHAVE_NFE IS Null THEN      SUBSTRING(W_NOTAS_REFERENCIADAS_DEV.CHAVEACESSO, 21,  2 ) ELSE Null END AS 'mod'
                             ,CASE WHEN W_NOTAS_REFERENCIADAS_DEV.CHAVE_NFE IS Null THEN      SUBSTRING(W_NOTAS_REFERENCIADAS_DEV.CHAVEACESSO, 23,  3 ) ELSE Null END AS 'serie'
                             ,CASE WHEN W_NOTAS_REFERENCIADAS_DEV.CHAVE_NFE IS Null THEN      SUBSTRING(W_NOTAS_REFERENCIADAS_DEV.CHAVEACESSO, 26,  9 ) ELSE Null END AS 'nNF'
                        FROM W_NOTAS_REFERENCIADAS_DEV (NoLock)
                       WHERE W_NOTAS_REFERENCIADAS_DEV.NF     = @NF
                         AND W_NOTAS_REFERENCIADAS_DEV.SERIE  = @SERIE
                         AND W_NOTAS_REFERENCIADAS_DEV.FILIAL = @FILIAL";

            query = Regex.Replace(query, @"\n|\r|\t", string.Empty);


            try
            {
                using (SqlConnection cnn = new SqlConnection(oParametros.ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, cnn))
                    {
                        AdicionarParametro(cmd, "@NF", oParametros.NotaFiscal);
                        AdicionarParametro(cmd, "@SERIE", oParametros.SerieNota);
                        AdicionarParametro(cmd, "@FILIAL", oNotaParametros.Nome_CliFor);
                        cnn.Open();
                        cmd.CommandTimeout = 0;
                        SqlDataReader dr = cmd.ExecuteReader();
                        if (dr.HasRows)
                        {
                            while (dr.Read())
                            {
                                oNFRef.Add(
                                        dr["refNFe"].ToString()
                                    );

                                if (Convert.ToInt64("0" + dr["nNF"].ToString()) > 0)
                                {
                                    Nota_Referencia_NF rf = new Nota_Referencia_NF();
                                    rf.Add(
                                        dr["cUF"].ToString(),
                                        dr["AAMM"].ToString(),
                                        dr["CNPJ"].ToString(),
                                        dr["mod"].ToString(),
                                        Funcoes.TratarInt(dr["serie"].ToString()),
                                        Convert.ToInt64("0" + dr["nNF"].ToString())
                                        );
                                    if (oNFRef.refNFList == null) oNFRef.refNFList = new List<Nota_Referencia_NF>();
                                    oNFRef.refNFList.Add(rf);
                                }
                                else if (oNFRef.refNFList != null && oNFRef.refNFList.Count == 0)
                                {
                                    // As with the exit query, only an empty refNFList is set to
                                    // null.
                                    oNFRef.refNFList = null;
                                }

                                bNotaReferencia = true;


                            }

                        }

                    }
                }

            }
            catch (Exception ex)
            {
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name +
                    " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]" +
                    ",  Erro não esperado: " + ex.Message
                    ;

                return false;
            }


            return true;


        }
        #endregion

        #region REFERENCIA ECF NFe

        /// <summary>
        /// Adds coupon references (mod, nECF, nCOO) for exit documents from W_REFERENCIA_ECF_NFE.
        /// Returns true at once for other types. With no rows it sets refECFList to null and
        /// returns false without setting bErro, and Nota_Referencia carries on.
        /// </summary>
        public bool W_REFERENCIA_ECF_NFE()
        {
            // Saidas Apenas
            if (oNotaParametros.Tipo_Doc != "S")
                return true;

            query = @"SELECT MODELO_FISCAL  AS 'mod'
                             ,NUMERO_ECF     AS 'nECF' 
                             ,NUMERO_COO     AS 'nCOO'
                         FROM W_REFERENCIA_ECF_NFE (NoLock)
                        WHERE W_REFERENCIA_ECF_NFE.NF                   = @NF
                          AND W_REFERENCIA_ECF_NFE.SERIE                = @SERIE
                          AND W_REFERENCIA_ECF_NFE.ORIGEM_ENTRADA_SAIDA = @TIPO_DOC
                          AND W_REFERENCIA_ECF_NFE.FILIAL               = @FILIAL";


            query = Regex.Replace(query, @"\n|\r|\t", string.Empty);


            try
            {
                using (SqlConnection cnn = new SqlConnection(oParametros.ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, cnn))
                    {
                        AdicionarParametro(cmd, "@NF", oParametros.NotaFiscal);
                        AdicionarParametro(cmd, "@SERIE", oParametros.SerieNota);
                        // Tipo_Doc is passed untrimmed here, while W_NOTAS_REFERENCIADAS trims it.
                        AdicionarParametro(cmd, "@TIPO_DOC", oNotaParametros.Tipo_Doc);
                        AdicionarParametro(cmd, "@FILIAL", oParametros.NomeFilial);
                        cnn.Open();
                        cmd.CommandTimeout = 0;
                        SqlDataReader dr = cmd.ExecuteReader();
                        if (dr.HasRows)
                        {
                            while (dr.Read())
                            {
                                Nota_Referencia_Cupom rfCupom = new Nota_Referencia_Cupom();

                                rfCupom.Add(
                                        dr["mod"].ToString()
                                        , Funcoes.TratarInt(dr["nECF"].ToString())
                                        , Funcoes.TratarInt(dr["nCOO"].ToString())
                                        );

                                // Entries from all rows go into the shared oNFRef, next to any
                                // referenced notes found earlier.
                                oNFRef.refECFList.Add(rfCupom);

                                bNotaReferencia = true;
                            }

                        }
                        else
                        {
                            oNFRef.refECFList = null;

                            return false;
                        }

                    }

                }
            }
            catch (Exception ex)
            {

                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name +
                    " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]" +
                    ",  Erro não esperado: " + ex.Message
                    ;

                return false;
            }

            return true;
        }


        #endregion

        #region REFERENCIA ECF NFe - SOMENTE ECF - Validação sem existencia do cupom no banco

        /// <summary>
        /// For entry documents, adds coupon references from FN_REFERENCIA_ECF_NFE_DEV, keyed by
        /// number, series and branch code, keeping only rows whose CHAVE_NFE_ORIGEM is NULL. No row
        /// gives the same null list and false result as the exit version.
        /// </summary>
        public bool W_REFERENCIA_ECF_NFE_DEV()
        {
            // Não identificado como devolução
            if (oNotaParametros.Tipo_Doc != "E" )
                return true;

            query = @"SELECT MODELO_FISCAL            AS 'mod'
                             ,NUMERO_ECF_ORIGEM    AS 'nECF' 
                             ,NUMERO_COO_ORIGEM    AS 'nCOO'
                        FROM [dbo].[FN_REFERENCIA_ECF_NFE_DEV] (@NF, @SERIE, @COD_FILIAL) AS W_REFERENCIA_ECF_NFE_DEV
                       WHERE W_REFERENCIA_ECF_NFE_DEV.CHAVE_NFE_ORIGEM IS NULL";


            query = Regex.Replace(query, @"\n|\r|\t", string.Empty);


            try
            {
                using (SqlConnection cnn = new SqlConnection(oParametros.ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, cnn))
                    {
                        AdicionarParametro(cmd, "@NF", oParametros.NotaFiscal);
                        AdicionarParametro(cmd, "@SERIE", oParametros.SerieNota);
                        // Only the branch code is sent. Unlike the other reference queries, this
                        // one takes no branch name.
                        AdicionarParametro(cmd, "@COD_FILIAL", oNotaParametros.Codigo_Filial);
                        cnn.Open();
                        cmd.CommandTimeout = 0;
                        SqlDataReader dr = cmd.ExecuteReader();
                        if (dr.HasRows)
                        {
                            while (dr.Read())
                            {
                                Nota_Referencia_Cupom rfCupom = new Nota_Referencia_Cupom();

                                rfCupom.Add(
                                        dr["mod"].ToString()
                                        , Funcoes.TratarInt(dr["nECF"].ToString())
                                        , Funcoes.TratarInt(dr["nCOO"].ToString())
                                        );

                                oNFRef.refECFList.Add(rfCupom);

                                bNotaReferencia = true;
                            }

                        }
                        else
                        {
                            oNFRef.refECFList = null;
                            return false;
                        }

                    }

                }

            }
            catch (Exception ex)
            {

                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name +
                    " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]" +
                    ",  Erro não esperado: " + ex.Message
                    ;

                return false;
            }

            return true;
        }

        #endregion

        #region faturas - DEVOLUÇÃO NÃO POSSUI FATURA

        /// <summary>
        /// Builds the billing summary and then its installments. Nota_Fatura sets oNota.DadosFat or
        /// leaves it null. Nota_Fatura_Dup runs only when a summary exists, because it writes into
        /// DadosFat.vLiq. Either step returning false stops the chain.
        /// </summary>
        public bool Faturas()
        {
            var blnResultadoFatura = true;

            // Entry and exit documents both go through the same two queries. Only the branch name
            // passed to the simulation function changes.
            blnResultadoFatura = Nota_Fatura();

            if (!blnResultadoFatura)
                return false;

            // DadosFat is non-null only when Nota_Fatura's last Add accepted the summary row.
            if (!(oNota.DadosFat == null))
            {
                blnResultadoFatura = Nota_Fatura_Dup();

                if (!blnResultadoFatura)
                    return false;
            }



            return blnResultadoFatura;
        }

        /// <summary>
        /// Summarises the installments simulated by FX_CTB_SIMULA_PARCELAS into one row: the
        /// highest installment number as nFat, and the sums of original, discount and net values,
        /// with a NULL discount counted as 0.
        /// </summary>
        public bool Nota_Fatura()
        {
            var exists = false;

            // Entry documents ("E") are simulated under the counterpart's name, and any other type
            // under the own branch.
            var nota_fatura = oNotaParametros.Tipo_Doc == "E" ? oNotaParametros.Nome_CliFor : oParametros.NomeFilial;

            query = @"SELECT     RTRIM(MAX(FAT.NFAT))     AS 'nFat'
                                     ,SUM(FAT.VORIG)           AS 'vOrig'
                                     ,SUM(ISNUll(FAT.VDESC,0)) AS 'vDesc'
                                     ,SUM(FAT.VLIQ)            AS 'vLiq'
                                FROM DBO.FX_CTB_SIMULA_PARCELAS(@FILIAL, @NF, @SERIE, @TIPO_DOC, @COD_TRANSACAO) AS FAT";

            query = Regex.Replace(query, @"\n|\r|\t", string.Empty);

            Nota_Fatura NotaFatv = new Nota_Fatura();


            try
            {
                using (SqlConnection cnn = new SqlConnection(oParametros.ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, cnn))
                    {
                        AdicionarParametro(cmd, "@FILIAL", nota_fatura);
                        AdicionarParametro(cmd, "@NF", oParametros.NotaFiscal);
                        AdicionarParametro(cmd, "@SERIE", oParametros.SerieNota);
                        AdicionarParametro(cmd, "@TIPO_DOC", oNotaParametros.Tipo_Doc);
                        AdicionarParametro(cmd, "@COD_TRANSACAO", oNotaParametros.Cod_Transacao.Trim());
                        cnn.Open();
                        cmd.CommandTimeout = 0;
                        SqlDataReader dr = cmd.ExecuteReader();
                        // An aggregate without GROUP BY returns one row even when the function
                        // yields nothing, with NULL sums. So whether a summary exists is decided
                        // by the result of NotaFatv.Add, not by HasRows.
                        if (dr.HasRows)
                        {
                            while (dr.Read())
                            {
                                exists = NotaFatv.Add(
                                    dr["nFat"].ToString(),
                                    Funcoes.TratarValor(dr["vOrig"].ToString()),
                                    Funcoes.TratarValor(dr["vDesc"].ToString()),
                                    Funcoes.TratarValor(dr["vLiq"].ToString())
                                    );
                            }

                        }

                    }
                }

            }
            catch (Exception ex)
            {
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name +
                    " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]" +
                    ",  Erro não esperado: " + ex.Message
                    ;

                return false;
            }


            // exists holds the last Add result. When it is false, DadosFat is cleared so Faturas
            // skips the installments.
            if (exists)
            {
                oNota.DadosFat = NotaFatv;
            }
            else
            {
                oNota.DadosFat = null;
            }

            return true;
        }

        /// <summary>
        /// Lists the simulated installments one by one into oNota.DupList. Each has its number, its
        /// due date as yyyy-mm-dd (the first 10 characters of style 21) and its net value rounded
        /// to two decimals. It uses the same branch choice and filters as Nota_Fatura, so both read
        /// the same installments.
        /// </summary>
        public bool Nota_Fatura_Dup()
        {
            var NF_Fisica_Juridica = oNotaParametros.Tipo_Doc == "E" ? oNotaParametros.Nome_CliFor : oParametros.NomeFilial;
            // Saidas e Entradas

            query = @"SELECT RTRIM(NDUP)									AS	 'nDup'   
                              ,CONVERT(CHAR(10), DUP.DVENC, 21)             AS   'dVenc'
							  ,CONVERT(NUMERIC(15, 2), DUP.VLIQ)            AS   'vDup'
                         FROM DBO.FX_CTB_SIMULA_PARCELAS(@FILIAL, @NF, @SERIE, @TIPO_DOC, @COD_TRANSACAO) AS DUP";

            query = Regex.Replace(query, @"\n|\r|\t", string.Empty);


            var blnRetorno = true;

            try
            {
                using (SqlConnection cnn = new SqlConnection(oParametros.ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, cnn))
                    {
                        AdicionarParametro(cmd, "@FILIAL", NF_Fisica_Juridica);
                        AdicionarParametro(cmd, "@NF", oParametros.NotaFiscal);
                        AdicionarParametro(cmd, "@SERIE", oParametros.SerieNota);
                        AdicionarParametro(cmd, "@TIPO_DOC", oNotaParametros.Tipo_Doc);
                        AdicionarParametro(cmd, "@COD_TRANSACAO", oNotaParametros.Cod_Transacao.Trim());
                        cnn.Open();
                        cmd.CommandTimeout = 0;
                        SqlDataReader dr = cmd.ExecuteReader();
                        if (dr.HasRows)
                        {
                            // When installments exist, the summary's net value is rebuilt as the
                            // sum of the accepted installments, replacing the SUM(VLIQ) from
                            // Nota_Fatura. For example, 50.00 and 49.99 give 99.99. With no rows,
                            // the earlier value stays.
                            oNota.DadosFat.vLiq = 0;

                        }

                        while (dr.Read())
                        {
                            Nota_Fatura_Dup NotaFatDup = new Nota_Fatura_Dup();

                            // Only installments whose Add returns true are listed and counted.
                            // blnRetorno holds the last row's result and becomes the method's
                            // return value, so a rejected final installment returns false even
                            // though the earlier ones were kept.
                            blnRetorno = NotaFatDup.Add(
                                    dr["nDup"].ToString(),
                                    dr["dVenc"].ToString(),
                                    Funcoes.TratarValor(dr["vDup"].ToString())
                                );
                            if (blnRetorno)
                            {
                                oNota.DupList.Add(NotaFatDup);

                                oNota.DadosFat.vLiq = oNota.DadosFat.vLiq + Funcoes.TratarValor(dr["vDup"].ToString());
                            }



                        }

                    }
                }

            }
            catch (Exception ex)
            {
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name +
                    " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]" +
                    ",  Erro não esperado: " + ex.Message
                    ;

                return false;
            }



            return blnRetorno;
        }

        #endregion Fim Faturas

        #region Pagamentos


        /// <summary>
        /// Reads each payment line into oNota.PagNFCeList, attaching card data to card payments,
        /// and sets vTroco. It needs Qtde_Parcela from QtParcelasPagto, and vST and vFCPST from
        /// Nota, because they feed FX_CALCULA_RATEIO_PARCELAS. That function's per-parcel value is
        /// added into each payment's vPag.
        /// </summary>
        public bool Nota_Pagto()
        {
            // Total_Nota is vFCPST plus vST, written into the SQL text rather than passed as a
            // parameter. A decimal comma from the current culture is therefore turned into a
            // point: 1,50 plus 10,00 gives "11,50" and then "11.50". Prefixing "0" lets empty text
            // parse as zero.
            var Total_Nota = (Convert.ToDecimal("0" + oNota.vFCPST.ToString()) + Convert.ToDecimal("0" + oNota.vST.ToString())).ToString().Replace(",", ".");

            // Any TipoApp other than "ERP" or "POS" keeps the previous method's statement in
            // query.
            switch (oParametros.TipoApp)
            {
                // Placeholder {0} is the instalment count, and {1} and {2} are both the total. So
                // two instalments with a total of 11.50 produce FX_CALCULA_RATEIO_PARCELAS(2, Case
                // When (11.50 > 0) Then 11.50 else 0 end).
                case "ERP":

                    // For ERP, vPag is the stored VALOR when the environment-type column is "R" or
                    // "B". Otherwise it is 0 for TIPO_NOTA "O", and VALOR plus TROCO plus the
                    // split value for other notes. Card columns need only a set TIPO_INTEGRA in
                    // "R"/"B" environments, and TIPO_INTEGRA 1 elsewhere. xPag carries
                    // DESC_MEIO_PGTO only for type "99".
                    query = string.Format(@"SELECT  CONVERT(varchar(3),RTRIM(W_INFORMACAO_PAGAMENTO.INFO_PGTO))     AS  'tPag'
                                  ,CASE WHEN CONVERT(varchar(3),ltrim(RTRIM(W_INFORMACAO_PAGAMENTO.INFO_PGTO))) = '99' AND RTRIM(c.DESC_MEIO_PGTO) IS NOT NULL 
                                        THEN RTRIM(c.DESC_MEIO_PGTO) ELSE NULL END 'xPag'   
                                  ,CASE WHEN W_INFORMACAO_PAGAMENTO.TIPO_AMBIENTE_BELTARO IN ('R', 'B') 
                                        THEN CONVERT(NUMERIC(15,2),RTRIM(W_INFORMACAO_PAGAMENTO.VALOR))
                                        ELSE CASE WHEN W_INFORMACAO_PAGAMENTO.TIPO_NOTA = 'O' 
                                                  THEN 0 
                                                  ELSE (    CONVERT(NUMERIC(15,2),RTRIM(W_INFORMACAO_PAGAMENTO.VALOR)) 
                                                         +  CONVERT(NUMERIC(15,2),RTRIM(ISNULL(W_INFORMACAO_PAGAMENTO.TROCO, 0)))
                                                         +  CONVERT(NUMERIC(15,2),RTRIM(b.valor))
                                                        )
                                             END 
                                 END      AS   'vPag'
                                ,CONVERT(varchar(3),RTRIM(W_INFORMACAO_PAGAMENTO.TIPO_INTEGRA))           AS        'tpIntegra'
                                ,CASE WHEN W_INFORMACAO_PAGAMENTO.TIPO_AMBIENTE_BELTARO IN ('R', 'B') 
                                      THEN CASE WHEN W_INFORMACAO_PAGAMENTO.TIPO_INTEGRA IS NOT NULL 
                                                THEN CONVERT(varchar(14),RTRIM(W_INFORMACAO_PAGAMENTO.CNPJ_CREDENCIADORA))
                                                ELSE NULL
                                           END  
                                      ELSE CASE WHEN    W_INFORMACAO_PAGAMENTO.TIPO_INTEGRA IS NOT NULL 
                                                    AND W_INFORMACAO_PAGAMENTO.TIPO_INTEGRA = 1 
                                                THEN CONVERT(varchar(14),RTRIM(W_INFORMACAO_PAGAMENTO.CNPJ_CREDENCIADORA))
                                                ELSE NULL
                                           END
                                 END AS 'CNPJ'
                                ,CASE WHEN W_INFORMACAO_PAGAMENTO.TIPO_AMBIENTE_BELTARO  IN ('R', 'B') 
                                      THEN CASE WHEN W_INFORMACAO_PAGAMENTO.TIPO_INTEGRA IS NOT NULL 
                                                THEN CONVERT(varchar(2),RTRIM(W_INFORMACAO_PAGAMENTO.BANDEIRA))
                                               ELSE NULL
                                           END  
                                      ELSE CASE WHEN     W_INFORMACAO_PAGAMENTO.TIPO_INTEGRA IS NOT NULL 
                                                     AND W_INFORMACAO_PAGAMENTO.TIPO_INTEGRA = 1 
                                                THEN CONVERT(varchar(2),RTRIM(W_INFORMACAO_PAGAMENTO.BANDEIRA))
                                                ELSE NULL
                                           END
                                END AS 'tBand'
                               ,CASE WHEN W_INFORMACAO_PAGAMENTO.TIPO_AMBIENTE_BELTARO IN ('R', 'B') 
                                     THEN CASE WHEN W_INFORMACAO_PAGAMENTO.TIPO_INTEGRA IS NOT NULL 
                                               THEN RTRIM(W_INFORMACAO_PAGAMENTO.AUTORIZACAO)
                                               ELSE NULL
                                          END 
                                     ELSE CASE WHEN     W_INFORMACAO_PAGAMENTO.TIPO_INTEGRA IS NOT NULL 
                                                    AND W_INFORMACAO_PAGAMENTO.TIPO_INTEGRA = 1 
                                               THEN RTRIM(W_INFORMACAO_PAGAMENTO.AUTORIZACAO) 
                                               ELSE NULL
                                          END
                                    END AS 'cAut' 
                           ,W_INFORMACAO_PAGAMENTO.TROCO AS 'vTroco'
                           From W_INFORMACAO_PAGAMENTO (NOLOCK)
                Left Join [DBO].[FX_CALCULA_RATEIO_PARCELAS]({0},Case When ({1} > 0) Then {2} else 0 end) b
                       On W_INFORMACAO_PAGAMENTO.PARCELA  = b.parcela
		        Inner Join W_IMPRESSAO_NFE c 
                       On   W_INFORMACAO_PAGAMENTO.NF = c.NF and 
                            W_INFORMACAO_PAGAMENTO.SERIE_NF  = c.SERIE_NF and 
                            W_INFORMACAO_PAGAMENTO.FILIAL = c.FILIAL                
                    Where W_INFORMACAO_PAGAMENTO.NF       = @NF 
                      And W_INFORMACAO_PAGAMENTO.SERIE_NF = @SERIE
                      And W_INFORMACAO_PAGAMENTO.FILIAL   = @FILIAL"
                                                , oNotaParametros.Qtde_Parcela
                                                , Total_Nota
                                                , Total_Nota);

                    break;

                case "POS":
                    // POS computes vPag as VALOR plus TROCO plus the split value, or 0 for
                    // TIPO_NOTA "O". It fills card columns only for TIPO_INTEGRA 1 with type "03"
                    // or "04". It keeps only lines with a positive value or type "90". vTroco is
                    // the summed change of all lines, NULL unless positive, repeated on each row.
                    // Placeholders {3} to {5} repeat {0} to {2}.
                    query = string.Format(@"    Select CONVERT(VARCHAR(3), RTRIM(W_INFORMACAO_PAGAMENTO.INFO_PGTO)) AS 'tPag'
                                      ,NULL as 'xPag'
                                      ,Case WHEN W_INFORMACAO_PAGAMENTO.TIPO_NOTA = 'O' 
			                           Then 0  
				                       Else (CONVERT(NUMERIC(15,2),RTRIM(W_INFORMACAO_PAGAMENTO.VALOR)) 
                                           + CONVERT(NUMERIC(15,2),RTRIM(ISNULL(W_INFORMACAO_PAGAMENTO.TROCO, 0)))
                                           + CONVERT(NUMERIC(15,2),RTRIM(b.valor))
                                            )  
                                       End                                                        AS   'vPag'
                                       ,RTRIM(W_INFORMACAO_PAGAMENTO.TIPO_INTEGRA) AS 'tpIntegra'
                                       ,CASE WHEN     W_INFORMACAO_PAGAMENTO.TIPO_INTEGRA IS NOT NULL
                                                  AND W_INFORMACAO_PAGAMENTO.TIPO_INTEGRA = 1
                                                  AND W_INFORMACAO_PAGAMENTO.INFO_PGTO in ('03','04') 
                                             THEN RTRIM(W_INFORMACAO_PAGAMENTO.CNPJ_CREDENCIADORA)
                                             ELSE Null
                                        END  AS 'CNPJ'
                                       ,CASE    WHEN      W_INFORMACAO_PAGAMENTO.TIPO_INTEGRA IS NOT NULL
                                                      AND W_INFORMACAO_PAGAMENTO.TIPO_INTEGRA = 1
                                                      AND W_INFORMACAO_PAGAMENTO.INFO_PGTO in ('03','04') 
                                                THEN RTRIM(W_INFORMACAO_PAGAMENTO.BANDEIRA) 
                                                ELSE null
                                        END AS 'tBand'
                                       ,CASE WHEN     W_INFORMACAO_PAGAMENTO.TIPO_INTEGRA IS NOT NULL
                                                  AND W_INFORMACAO_PAGAMENTO.TIPO_INTEGRA = 1
                                                  AND W_INFORMACAO_PAGAMENTO.INFO_PGTO in ('03','04') 
                                             THEN RTRIM(W_INFORMACAO_PAGAMENTO.AUTORIZACAO)
                                             ELSE null
                                         END AS 'cAut'
                                      ,(SELECT case when CONVERT(NUMERIC(15,2),RTRIM(SUM(W_INFORMACAO_PAGAMENTO.TROCO))) > 0 
                                                          then  CONVERT(NUMERIC(15,2),RTRIM(SUM(W_INFORMACAO_PAGAMENTO.TROCO)))
							                              else null end		 
                                           FROM W_INFORMACAO_PAGAMENTO (NOLOCK)
                                     inner join [DBO].[FX_CALCULA_RATEIO_PARCELAS]({0}, case when {1} > 0 then {2} else 0 end) b
                                             on W_INFORMACAO_PAGAMENTO.PARCELA = b.parcela
                                          WHERE W_INFORMACAO_PAGAMENTO.NF       = @NF 
                                            AND W_INFORMACAO_PAGAMENTO.SERIE_NF = @SERIE 
                                            AND W_INFORMACAO_PAGAMENTO.FILIAL   = @FILIAL
                                     ) As 'vTroco'
            			        From W_INFORMACAO_PAGAMENTO  (NOLOCK)
                          Inner Join [DBO].[FX_CALCULA_RATEIO_PARCELAS] ({3},Case When {4} > 0 Then {5} Else 0 End) As b
                                 on W_INFORMACAO_PAGAMENTO.PARCELA = b.parcela
                              Where W_INFORMACAO_PAGAMENTO.NF       = @NF
                                And W_INFORMACAO_PAGAMENTO.SERIE_NF = @SERIE
                                And W_INFORMACAO_PAGAMENTO.FILIAL   = @FILIAL
                                And (    W_INFORMACAO_PAGAMENTO.valor     > 0.00
                                      Or W_INFORMACAO_PAGAMENTO.INFO_PGTO = '90'
                                    )"
                                        , oNotaParametros.Qtde_Parcela                                         
                                        , Total_Nota
                                        , Total_Nota
                                        , oNotaParametros.Qtde_Parcela
                                        , Total_Nota
                                        , Total_Nota);

                    break;

            }

            // Same stripping as elsewhere. The string.Format values are already in the text at
            // this point, so they are not affected.
            query = Regex.Replace(query, @"\n|\r|\t", string.Empty);
            
            
            try
            {

                using (SqlConnection cnn = new SqlConnection(oParametros.ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, cnn))
                    {
                        AdicionarParametro(cmd, "@NF", oParametros.NotaFiscal);
                        AdicionarParametro(cmd, "@SERIE", oParametros.SerieNota);
                        AdicionarParametro(cmd, "@FILIAL", oParametros.NomeFilial);
                        cnn.Open();
                        cmd.CommandTimeout = 0;
                        SqlDataReader dr = cmd.ExecuteReader();
                        if (dr.HasRows)
                        {

                            while (dr.Read())
                            {
                                Nota_Pagto PagtoNF = new Nota_Pagto();
                                PagtoNF.Add(
                                    oNota.INDPAG
                                    , dr["tPag"].ToString()
                                    , Funcoes.TratarValor(dr["vPag"].ToString())
                                    , dr["xPag"].ToString()
                                    );

                                // vTroco is overwritten by every row with positive change, so the
                                // last such row wins. For POS, every row carries the same total.
                                if (Funcoes.TratarValor(dr["vTroco"].ToString()) > 0)
                                {
                                    oNota.vTroco = Funcoes.TratarValor(dr["vTroco"].ToString());
                                }

                                // Only types "03" and "04" get a card entry from tpIntegra, CNPJ,
                                // tBand and cAut. For every other type the list stays empty and is
                                // then set to null before the payment is added.
                                switch (dr["tPag"].ToString().Trim())
                                {
                                    case "03":
                                    case "04":

                                        Nota_Pagto_Cartao Card = new Nota_Pagto_Cartao();
                                        Card.Add(
                                            dr["tpIntegra"].ToString(),
                                            dr["CNPJ"].ToString(),
                                            dr["tBand"].ToString(),
                                            dr["cAut"].ToString()
                                            );

                                        PagtoNF.CardNFCeList.Add(Card);

                                        break;

                                }

                                if (PagtoNF.CardNFCeList.Count == 0 )
                                    PagtoNF.CardNFCeList = null;

                                oNota.PagNFCeList.Add(PagtoNF);

                            }

                        }

                    }


                }

            }
            catch (Exception ex)
            {
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name +
                    " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]" +
                    ",  Erro não esperado: " + ex.Message
                    ;

                return false;
            }

            return true;
        }

        #endregion Pagtos

        /// <summary>
        /// Looks up the branch's CLIFOR code into CliFor_FilialNota, which Nota_Autorizados uses.
        /// With several rows the last one read wins. No row is a failure with its own message.
        /// </summary>
        public bool DadosFilial()
        {
            query = "Select CLIFOR \r\n" +
                    " From FILIAIS (NoLock) \r\n" +
                    " Where FILIAL = @FILIAL";

            query = Regex.Replace(query, @"\n|\r|\t", string.Empty);

            try
            {

                using (SqlConnection cnn = new SqlConnection(oParametros.ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, cnn))
                    {
                        AdicionarParametro(cmd, "@FILIAL", oParametros.NomeFilial);
                        cnn.Open();
                        cmd.CommandTimeout = 0;
                        SqlDataReader dr = cmd.ExecuteReader();
                        if (dr.HasRows)
                        {
                            while (dr.Read())
                            {
                                oNotaParametros.CliFor_FilialNota = dr["CLIFOR"].ToString();

                            }
                        }
                        else
                        {
                            bErro = true;
                            Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name +
                                " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]" +
                                ",  Problemas ao Pesquisa Filial "
                                + oParametros.NomeFilial
                                ;

                            return false;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name +
                    " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")], Erro não esperado: " + ex.Message
                    ;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the fiscal model number into oNota.mod and COD_SERIE_SINTEGRA into SerieOficial
        /// for the caller's series, joining SERIES_NF with CTB_ESPECIE_SERIE on ESPECIE_SERIE. No
        /// row is a failure.
        /// </summary>
        public bool ModeloSerie()
        {
            query = "Select RTRIM(ES.NUMERO_MODELO_FISCAL) AS 'Mod'\r\n" +
                    "     , SN.COD_SERIE_SINTEGRA      AS 'SERIENOTA_OFICIAL'\r\n" +
                    " From SERIES_NF AS SN (NoLock)\r\n" +
                    " Inner Join CTB_ESPECIE_SERIE AS ES (NoLock)\r\n" +
                    " On SN.ESPECIE_SERIE = ES.ESPECIE_SERIE\r\n" +
                    " Where SERIE_NF = @SERIE";

            query = Regex.Replace(query, @"\n|\r|\t", string.Empty);

            try
            {

                using (SqlConnection cnn = new SqlConnection(oParametros.ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, cnn))
                    {
                        AdicionarParametro(cmd, "@SERIE", oParametros.SerieNota);
                        cnn.Open();
                        cmd.CommandTimeout = 0;
                        SqlDataReader dr = cmd.ExecuteReader();
                        if (dr.HasRows)
                        {
                            while (dr.Read())
                            {
                                // The column is aliased "Mod" but read as "mod". SqlDataReader's
                                // name lookup falls back to a case-insensitive match, so the read
                                // still finds it.
                                oNota.mod = Funcoes.TratarInt(dr["mod"].ToString());
                                oNotaParametros.SerieOficial = Funcoes.TratarString(dr["SERIENOTA_OFICIAL"].ToString(), false);

                            }
                        }
                        else
                        {
                            bErro = true;
                            Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name +
                                " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]" +
                                ",  Modelo e Série Não encontrado / Série:"
                                + oParametros.SerieNota + " "
                                ;

                            return false;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name +
                    " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")], Erro não esperado: " + ex.Message
                    ;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Stores the instalment count in Qtde_Parcela, which Nota_Pagto passes to
        /// FX_CALCULA_RATEIO_PARCELAS. ERP takes the highest PARCELA among the note's payment rows
        /// and turns a highest value of 0, or all-NULL parcels, into 1. POS takes MAX(PARCELA) from
        /// FN_INFORMACAO_PAGAMENTO, keyed by branch code.
        /// </summary>
        public bool QtParcelasPagto()
        {

            if (oParametros.TipoApp == "ERP")
            {
                query = @"Select Case When Max(IsNull(PARCELA,0)) = 0 Then 1 Else Max(PARCELA) End AS Qtde_Parcela
                             From W_INFORMACAO_PAGAMENTO (NoLock)
                            Where W_INFORMACAO_PAGAMENTO.NF       = @NF
                              And W_INFORMACAO_PAGAMENTO.SERIE_NF = @SERIE
                              And W_INFORMACAO_PAGAMENTO.FILIAL   = @FILIAL";
            }
            if (oParametros.TipoApp == "POS")
            {
                query = @"Select MAX(PARCELA) Qtde_Parcela
                             From [DBO].[FN_INFORMACAO_PAGAMENTO] (@NF, @SERIE, @COD_FILIAL) W_INFORMACAO_PAGAMENTO";
            }

            query = Regex.Replace(query, @"\n|\r|\t", string.Empty);

            try
            {

                using (SqlConnection cnn = new SqlConnection(oParametros.ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, cnn))
                    {
                        AdicionarParametro(cmd, "@NF", oParametros.NotaFiscal);
                        AdicionarParametro(cmd, "@SERIE", oParametros.SerieNota);
                        AdicionarParametro(cmd, "@FILIAL", oParametros.NomeFilial);
                        AdicionarParametro(cmd, "@COD_FILIAL", oNotaParametros.Codigo_Filial);
                        cnn.Open();
                        cmd.CommandTimeout = 0;
                        SqlDataReader dr = cmd.ExecuteReader();
                        // Both statements are aggregates without GROUP BY, so they return a single
                        // row. Its value is NULL when no payment row matches, and TratarByte then
                        // decides what Qtde_Parcela becomes.
                        if (dr.HasRows)
                        {
                            while (dr.Read())
                            {
                                oNotaParametros.Qtde_Parcela = Funcoes.TratarByte(dr["Qtde_Parcela"].ToString());
                            }

                        }
                        else
                        {
                            bErro = true;
                            Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name +
                                " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")]" +
                                ",  Total de Parcelas de Pagamento não encontrado:"
                                + " Filial: " + oParametros.NomeFilial
                                + " Nota: " + oParametros.NotaFiscal
                                + "  Série: " + oParametros.SerieNota + " "
                                ;

                            return false;
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name +
                    " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")], Erro não esperado: " + ex.Message
                    ;

                return false;
            }

            return true;
        }

        /// <summary>
        /// ERP only: reads the DATA_VALIDADE_CFOP_EXPE setting into Data_Validade_CFOP_EXPE. Other
        /// application types return true and leave it unset. A non-empty value is parsed with the
        /// current thread's culture, and text that does not parse throws into the catch.
        /// </summary>
        public bool PegarDataValidadeCFOPEXP()
        {
            if (oParametros.TipoApp != "ERP")
                return true;

            query = @"SELECT VALOR_ATUAL
                         FROM PARAMETROS (NoLock)
                        WHERE PARAMETRO = 'DATA_VALIDADE_CFOP_EXPE'";

            query = Regex.Replace(query, @"\n|\r|\t", string.Empty);

            try
            {

                using (SqlConnection cnn = new SqlConnection(oParametros.ConnectionString))
                {
                    cnn.Open();
                    SqlCommand cmd = new SqlCommand(query, cnn);
                    cmd.CommandTimeout = 0;
                    // No row or a NULL VALOR_ATUAL gives an empty string, and the date falls back
                    // to today.
                    string dtValorAtualDataValidade = Convert.ToString(cmd.ExecuteScalar());

                    if (string.IsNullOrEmpty(dtValorAtualDataValidade))
                    {
                        oNotaParametros.Data_Validade_CFOP_EXPE = DateTime.Today;
                    }
                    else
                    {
                        oNotaParametros.Data_Validade_CFOP_EXPE = Convert.ToDateTime(dtValorAtualDataValidade);

                    }


                }

            }
            catch (Exception ex)
            {
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name +
                    " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")], Erro não esperado: " + ex.Message
                    ;

                return false;
            }

            return true;
        }

        /// <summary>
        /// ERP only: stores the VALIDA_CFOP_EXPE setting as text in Valida_CFOP_EXPE. A missing row
        /// or a NULL value becomes an empty string through Convert.ToString.
        /// </summary>
        public bool PegarCFOPEXP()
        {
            if (oParametros.TipoApp != "ERP")
                return true;


            query = @"SELECT VALOR_ATUAL 
                         FROM PARAMETROS (NoLock)
                        WHERE PARAMETRO = 'VALIDA_CFOP_EXPE'";

            query = Regex.Replace(query, @"\n|\r|\t", string.Empty);

            try
            {

                using (SqlConnection cnn = new SqlConnection(oParametros.ConnectionString))
                {
                    cnn.Open();
                    SqlCommand cmd = new SqlCommand(query, cnn);
                    cmd.CommandTimeout = 0;
                    oNotaParametros.Valida_CFOP_EXPE = Convert.ToString(cmd.ExecuteScalar());


                }

            }
            catch (Exception ex)
            {
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name +
                    " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")], Erro não esperado: " + ex.Message
                    ;

                return false;
            }


            return true;
        }

        /// <summary>
        /// Returns a parameter's effective value for a store branch: the PARAMETROS_LOJA value for
        /// that branch code, else the global VALOR_ATUAL, else VALOR_DEFAULT. The branch is matched
        /// by name in LOJAS_VAREJO, and TOP 1 without ORDER BY takes whichever row the server
        /// returns first. Any error, unknown branch or unknown parameter yields an empty string, so
        /// callers cannot tell these cases apart.
        /// </summary>
        public string PegaValorParametro(string strNomeFilial, string strParametro)
        {
            string resultado = "";

            try
            {
                string queryParametros = @"SELECT top 1 A.CODIGO_FILIAL, B.PARAMETRO, A.FILIAL,  " +
                                 "VALOR_ATUAL = ISNULL(C.VALOR_ATUAL, ISNULL(B.VALOR_ATUAL, B.VALOR_DEFAULT)) " +
                                 "FROM LOJAS_VAREJO A INNER JOIN PARAMETROS B " +
                                 "ON B.PARAMETRO = @PARAMETRO LEFT JOIN PARAMETROS_LOJA C " +
                                "ON A.CODIGO_FILIAL = C.CODIGO_FILIAL AND B.PARAMETRO = C.PARAMETRO " +
                                "WHERE A.FILIAL = @FILIAL ";

                using (SqlConnection cnn = new SqlConnection(oParametros.ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(queryParametros, cnn))
                    {
                        AdicionarParametro(cmd, "@PARAMETRO", strParametro);
                        AdicionarParametro(cmd, "@FILIAL", strNomeFilial.Trim());
                        cnn.Open();
                        cmd.CommandTimeout = 0;

                        SqlDataReader dr = cmd.ExecuteReader();

                        if (dr.HasRows)
                        {
                            try
                            {
                                while (dr.Read())
                                {
                                    resultado = dr["VALOR_ATUAL"].ToString();

                                }

                            }
                            catch (Exception)
                            {

                                // Errors while reading rows are swallowed in the same way as
                                // connection errors in the outer catch.
                                resultado = "";
                            }

                        }
                    }

                }

            }
            catch (Exception)
            {
                resultado = "";
            }

            return resultado;
        }

        /// <summary>
        /// Every value is sent as text through AddWithValue, which types it as NVarChar.
        /// Convert.ToString turns null into an empty string, so no parameter is ever sent as NULL.
        /// </summary>
        private static void AdicionarParametro(SqlCommand cmd, string nome, object valor)
        {
            cmd.Parameters.AddWithValue(nome, Convert.ToString(valor) ?? string.Empty);
        }
    }
}
#endregion
#endregion
