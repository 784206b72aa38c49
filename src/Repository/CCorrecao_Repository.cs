/*
 * Reads the correction-letter data for one NFe access key from SQL Server and fills a
 * CartaCorrecao event model. The caller sets oParametros with ConnectionString, ChaveNFe and
 * TpAmbiente, then calls CartaCorrecao and checks its boolean result. On success oCartaCorrecao
 * holds the key, event time, correction text and fixed event fields. When no row is found or any
 * exception occurs, the method returns false, sets bErro and explains why in Retorno.
 */
using Beltaro.NFe.MIDe.Model;
using Beltaro.NFe.MIDe.Model.Request;
using System;
using System.Data.SqlClient;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Beltaro.NFe.MIDe.Repository
{
    public class CCorrecao_Repository
    {
        /// <summary>
        /// Created once per repository and filled in place, so a failed call leaves whatever an
        /// earlier successful call wrote.
        /// </summary>
        public CartaCorrecao oCartaCorrecao { get; set; }
        public CCorrecao_Repository()
        {
            oCartaCorrecao = new CartaCorrecao();
        }
        /// <summary>
        /// Only ever set to true in this class; a new instance starts false, so on a reused
        /// instance it stays set after a failure.
        /// </summary>
        public bool bErro { get; set; }
        public string Retorno { get; set; }
        /// <summary>
        /// Holds the SQL text; it is rewritten on every call.
        /// </summary>
        private string query;
        public Parametros oParametros { get; set; }

        /// <summary>
        /// The query matches detail rows by CHAVE_NFE. It takes note number, series, party and
        /// fiscal branch from the detail view first and falls back to the two origin joins, one by
        /// supplier name and one by consumer code. It formats DATA_ENVIO with seconds fixed at 00
        /// plus the UTC offset. The method returns true only after reading at least one row.
        /// </summary>
        public bool CartaCorrecao()
        {
                                
                 // Each group by event and send date yields one row. Rows are read in send-date
                 // order and each one overwrites the previous, so the latest letter wins.
                 query = @"Select FORMAT(DATA_ENVIO,'yyyy-MM-ddTHH:mm:00zzz') AS 'DtOcorrencia' 
                             ,DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(0, RTrim(DBO.FX_LF_IRREGULARIDADE(CTB_CARTA_CORRECAO.EMPRESA, CTB_CARTA_CORRECAO.LANCAMENTO,IsNull(W_CTB_CARTA_CORRECAO.NOTA_FISCAL, W_CTB_CARTA_CORRECAO_ORIGEM.NOTA_FISCAL),IsNull(W_CTB_CARTA_CORRECAO.SERIE_NF, W_CTB_CARTA_CORRECAO_ORIGEM.SERIE_NF) , IsNull(IsNull(W_CTB_CARTA_CORRECAO.NOME_CLIFOR, W_CTB_CARTA_CORRECAO_ORIGEM.NOME_CLIFOR), CTB_CARTA_CORRECAO.CODIGO_CONSUMIDOR_ORIGEM),IsNull(W_CTB_CARTA_CORRECAO.MATRIZ_FISCAL, IsNull(W_CTB_CARTA_CORRECAO_ORIGEM.MATRIZ_FISCAL, W_CTB_CARTA_CORRECAO_CONSUMIDOR.MATRIZ_FISCAL))))) AS 'Motivo'
                        From CTB_CARTA_CORRECAO  (Nolock)
                  Inner Join W_CTB_CARTA_CORRECAO_DETALHE As W_CTB_CARTA_CORRECAO   (Nolock)
                          On CTB_CARTA_CORRECAO.LANCAMENTO = W_CTB_CARTA_CORRECAO.LANCAMENTO  
                         And CTB_CARTA_CORRECAO.EMPRESA    = W_CTB_CARTA_CORRECAO.EMPRESA
                   Left Join W_CTB_CARTA_CORRECAO As W_CTB_CARTA_CORRECAO_ORIGEM     (Nolock)
                          On CTB_CARTA_CORRECAO.NOTA_FISCAL_ORIGEM             = W_CTB_CARTA_CORRECAO_ORIGEM.NOTA_FISCAL 
                         And CTB_CARTA_CORRECAO.SERIE_NF_ORIGEM                = W_CTB_CARTA_CORRECAO_ORIGEM.SERIE_NF
                         And IsNull(CTB_CARTA_CORRECAO.NOME_CLIFOR_ORIGEM, '') = IsNull(W_CTB_CARTA_CORRECAO_ORIGEM.NOME_CLIFOR, '') 
                         And CTB_CARTA_CORRECAO.MATRIZ_FISCAL_ORIGEM           = W_CTB_CARTA_CORRECAO_ORIGEM.MATRIZ_FISCAL 
                         And (    CTB_CARTA_CORRECAO.LANCAMENTO_MOV           Is Null 
                               Or CTB_CARTA_CORRECAO.CODIGO_CONSUMIDOR_ORIGEM Is Null
                             ) 
                  Left Join W_CTB_CARTA_CORRECAO As W_CTB_CARTA_CORRECAO_CONSUMIDOR (Nolock)
                         On CTB_CARTA_CORRECAO.NOTA_FISCAL_ORIGEM       = W_CTB_CARTA_CORRECAO_CONSUMIDOR.NOTA_FISCAL 
                        And CTB_CARTA_CORRECAO.SERIE_NF_ORIGEM          = W_CTB_CARTA_CORRECAO_CONSUMIDOR.SERIE_NF 
                        And CTB_CARTA_CORRECAO.CODIGO_CONSUMIDOR_ORIGEM = W_CTB_CARTA_CORRECAO_CONSUMIDOR.CODIGO_CONSUMIDOR 
                        And CTB_CARTA_CORRECAO.MATRIZ_FISCAL_ORIGEM     = W_CTB_CARTA_CORRECAO_CONSUMIDOR.MATRIZ_FISCAL 
                        And (    CTB_CARTA_CORRECAO.LANCAMENTO_MOV           Is Null 
                              Or CTB_CARTA_CORRECAO.CODIGO_CONSUMIDOR_ORIGEM Is Not Null
                            )
                      Where  W_CTB_CARTA_CORRECAO.CHAVE_NFE = @ChaveNFe 
                   Group by  ID_EVENTO_CCE
                            ,DATA_ENVIO
                            ,DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(0, RTrim(DBO.FX_LF_IRREGULARIDADE(CTB_CARTA_CORRECAO.EMPRESA, CTB_CARTA_CORRECAO.LANCAMENTO,IsNull(W_CTB_CARTA_CORRECAO.NOTA_FISCAL, W_CTB_CARTA_CORRECAO_ORIGEM.NOTA_FISCAL),IsNull(W_CTB_CARTA_CORRECAO.SERIE_NF, W_CTB_CARTA_CORRECAO_ORIGEM.SERIE_NF),IsNull(IsNull(W_CTB_CARTA_CORRECAO.NOME_CLIFOR, W_CTB_CARTA_CORRECAO_ORIGEM.NOME_CLIFOR), CTB_CARTA_CORRECAO.CODIGO_CONSUMIDOR_ORIGEM),IsNull(W_CTB_CARTA_CORRECAO.MATRIZ_FISCAL, IsNull(W_CTB_CARTA_CORRECAO_ORIGEM.MATRIZ_FISCAL, W_CTB_CARTA_CORRECAO_CONSUMIDOR.MATRIZ_FISCAL)))))
                   Order by  DATA_ENVIO, ID_EVENTO_CCE";

            // Removes line breaks and tabs so the statement runs as one line. Tokens stay apart
            // only because each continued line starts with spaces, so edits must keep a space at
            // every line boundary, and a -- comment would swallow everything after it.
            query = Regex.Replace(query, @"\n|\r|\t", String.Empty);

            try
            {
                using (SqlConnection oConn = new SqlConnection(oParametros.ConnectionString))
                {
                    using (SqlCommand oCmd = new SqlCommand(query, oConn))
                    {
                        // A null key would leave the parameter without a value, so it is sent as
                        // an empty string instead, which matches no row and leads to the not-found
                        // path.
                        oCmd.Parameters.AddWithValue("@ChaveNFe", oParametros.ChaveNFe ?? string.Empty);
                        oConn.Open();
                        // Zero means the command waits without a time limit.
                        oCmd.CommandTimeout = 0;
                        SqlDataReader oReader = oCmd.ExecuteReader();

                        // No rows for the key: bErro and Retorno describe it and false is
                        // returned.
                        if (oReader.HasRows)
                        {
                            while (oReader.Read())
                            {
                                // chNFe is the requested key itself, not a value read from the
                                // row.
                                oCartaCorrecao.chNFe = oParametros.ChaveNFe;
                                oCartaCorrecao.dhEvento = oReader["DtOcorrencia"].ToString().Trim();
                                oCartaCorrecao.xCorrecao = oReader["Motivo"].ToString().Trim();
                                // Fixed condition-of-use text carried by every correction-letter
                                // event.
                                oCartaCorrecao.xCondUso = "A Carta de Correcao e disciplinada pelo paragrafo 1o-A do art. 7o do Convenio S/N, de 15 de dezembro de 1970 e pode ser utilizada para regularizacao de erro ocorrido na emissao de documento fiscal, desde que o erro nao esteja relacionado com: I - as variaveis que determinam o valor do imposto tais como: base de calculo, aliquota, diferenca de preco, quantidade, valor da operacao ou da prestacao; II - a correcao de dados cadastrais que implique mudanca do remetente ou do destinatario; III - a data de emissao ou de saida.";
                                // 110110 is the NFe event type for a correction letter; the
                                // version is fixed at 1.00.
                                oCartaCorrecao.tpEvento = "110110";
                                oCartaCorrecao.versao = "1.00";
                                oCartaCorrecao.tpAmb = oParametros.TpAmbiente;
                            }
                        }
                        else
                        {
                            bErro = true;
                            // The message names the method and the assembly version so a failure
                            // can be traced to the running build.
                            Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")], Carta de Correção não Localizada, ChaveNfe " + oParametros.ChaveNFe + " ";
                            // Closes explicitly before the early return; the using blocks would
                            // also dispose the connection.
                            if (oConn != null)
                            {
                                oConn.Close();
                            }
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including opening the connection or running the query, is reported
                // through bErro and Retorno instead of propagating.
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")], Erro não esperado: " + ex.Message;
                return false;
            }

            return true;
        }
    }
}
