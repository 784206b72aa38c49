/*
 * Reads the items of one fiscal note from SQL Server views and turns each row into a Nota_Item
 * appended to oNota.ItemNFCeList. Each item gets product, ICMS/CSOSN, IPI, import tax, ISSQN, PIS,
 * COFINS, destination-state sharing and returned-IPI fields, chosen by the CST codes and amounts
 * in the row. Nota_Itens drives the work and, per row, calls PegarNVE, PegarNCMExportacao and, for
 * returns, PegarPercentualIPIDevolucao, each on a connection of its own. Nota_DI, Nota_ADI,
 * Nota_Arma and DetExport add optional groups to an item the caller already holds, and Nota_ADI
 * walks the DIList that Nota_DI filled. Every method rewrites the shared query field and reports
 * failure through bErro and Retorno instead of throwing.
 */
using Beltaro.NFe.MIDe.Model;
using Beltaro.NFe.MIDe.Model.Request;
using System;
using System.Data.SqlClient;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Beltaro.NFe.MIDe.Repository
{
    /// <summary>
    /// The caller must assign oParametros, oNotaParametros and oNota before calling any method;
    /// none of them checks these for null. Several methods read oParametros.TipoApp before entering
    /// their try block, so a missing object there escapes as a raw exception instead of being
    /// turned into bErro and Retorno.
    /// </summary>
    public class Nota_Item_Repository
    {
        /// <summary>
        /// Holds the SQL text of whichever method ran last and is overwritten at the start of each
        /// one. PegarNVE and the other helpers replace it while Nota_Itens is still reading rows,
        /// which works only because the outer SqlCommand already holds its own copy of the text. An
        /// instance should therefore never run two of these methods at the same time.
        /// </summary>
        private string query;

        /// <summary>
        /// Supplies the connection string, note number, series and branch name used as query
        /// parameters. TipoApp ("ERP" or "POS") also decides which query variant the helpers build
        /// and how the item discount is derived.
        /// </summary>
        public Parametros oParametros { get; set; }

        /// <summary>
        /// Note-level settings read while building items: emitter UF, Tipo_Doc, Tipo_Operacao, the
        /// two client/supplier names, the final-consumer flag and the export CFOP list with its
        /// start date.
        /// </summary>
        public Nota_Parametros oNotaParametros { get; set; }

        /// <summary>
        /// Target of Nota_Itens: its header fields (CRT, UF, idDest, indIEDest, finNFe, delivery
        /// address) steer per-item choices, and it receives every built item in ItemNFCeList plus
        /// the running vTotTrib total.
        /// </summary>
        public Nota oNota { get; set; }

        /// <summary>
        /// Set to true by any method that catches an exception. Helpers that return a value instead
        /// of a bool, such as PegarNVE, leave only this flag behind, which is why Nota_Itens tests
        /// it right after each helper call. No method in this class sets it back to false.
        /// </summary>
        public bool bErro { get; set; }

        /// <summary>
        /// Holds the last error text, made of the failing method's name, the executing assembly
        /// version and the exception message. It is written only on failure and never cleared.
        /// </summary>
        public string Retorno { get; set; }

        #region Consulta Nota

        /// <summary>
        /// Builds every item of the note in the order of ITEM_NFE and returns true when the reader
        /// finished, including when the note has no rows at all, in which case nothing is added. On
        /// the first failure it sets bErro and Retorno and returns false. Items appended before the
        /// failing row stay in oNota.ItemNFCeList, and the failing item itself is never added.
        /// </summary>
        public bool Nota_Itens()
        {
            // One row per item and size from the print view, filtered by note number, series and
            // branch. Four text columns pass through the database function
            // FX_REPLACE_CARACTER_ESPECIAL_NFE and come back under their own column names, so the
            // reader code below indexes them like any other column.
            query = @"SELECT CLASSIF_FISCAL 
                                 ,CODIGO_CEST
                                 ,CODIGO_CLASSE_TRIBUTACAO
                                 ,CODIGO_ENQUADRAMENTO
                                 ,CODIGO_FCI
                                 ,CODIGO_FISCAL_OPERACAO
                                 ,DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, NFE_ITENS.CODIGO_ITEM) AS 'CODIGO_ITEM'
                                 ,COD_SERVICO
                                 ,COFINS
                                 ,COFINS_ALIQUOTA
                                 ,COFINS_BASE
                                 ,CST_COFINS
                                 ,CST_IPI
                                 ,CST_ISS
                                 ,CST_PIS
                                 ,DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, NFE_ITENS.DESCRICAO_ITEM) AS 'DESCRICAO_ITEM'
                                 ,DICMS_BASE
                                 ,DICMS_DEST_VALOR
                                 ,DICMS_ORIG_VALOR
                                 ,EAN
                                 ,ENCARGO
                                 ,FECP_ALIQUOTA
                                 ,FECP_BASE
                                 ,FECP_DEST_ALIQUOTA
                                 ,FECP_DEST_BASE
                                 ,FECP_DEST_VALOR
                                 ,FECP_ST_ALIQUOTA
                                 ,FECP_ST_BASE
                                 ,FECP_ST_VALOR
                                 ,FECP_STA
                                 ,FECP_STAR
                                 ,FECP_STAR_ALIQUOTA
                                 ,FECP_STAR_BASE
                                 ,FECP_STA_ALIQUOTA
                                 ,FECP_STA_BASE
                                 ,FECP_STR_BASE
                                 ,FECP_STR_ALIQUOTA
                                 ,FECP_STR_VALOR
                                 ,FECP_VALOR
                                 ,FRETE
                                 ,ICMS
                                 ,ICMS_ALIQUOTA
                                 ,ICMS_BASE
                                 ,ICMS_BST
                                 ,ICMS_BST_ALIQUOTA
                                 ,ICMS_DESONERADO 
                                 ,ICMS_DEST_ALIQUOTA
                                 ,ICMS_EFET_ALIQUOTA
                                 ,ICMS_EFET_BASE
                                 ,ICMS_EFET_VALOR
                                 ,ICMS_SN_ALIQUOTA
                                 ,ICMS_SN
                                 ,ICMS_ST
                                 ,ICMS_ST_ALIQUOTA
                                 ,ICMS_ST_BASE
                                 ,ICMS_STA
                                 ,ICMS_STAR
                                 ,ICMS_STAR_ALIQUOTA
                                 ,ICMS_STAR_BASE
                                 ,ICMS_STA_ALIQUOTA
                                 ,ICMS_STA_BASE
                                 ,ICMS_STR
                                 ,ICMS_STR_ALIQUOTA
                                 ,ICMS_STR_BASE
                                 ,ICMS_SUBSTITUTO
                                 ,ICMS_ZF
                                 ,I_IMPORT
                                 ,I_IMPORT_BASE
                                 ,INDICADOR_INCENTIVO_ISS
                                 ,INDTOT
                                 ,DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, IsNull(NFE_ITENS.INFORMACAO_ADICIONAL_PROD,'')) AS 'INFORMACAO_ADICIONAL_PROD'
                                 ,IPI
                                 ,IPI_ALIQUOTA
                                 ,IPI_BASE
                                 ,IPI_E
                                 ,ISS
                                 ,ISS_ALIQUOTA
                                 ,ISS_BASE
                                 ,ISS_R
                                 ,ISS_R_ALIQUOTA
                                 ,ISS_R_BASE
                                 ,ITEM_IMPRESSAO
                                 ,ITEM_NFE
                                 ,ITEM_PEDIDO_COMPRA
                                 ,NUMERO_PROCESSO_ISS
                                 ,PART_ICMS_DEST_ALIQUOTA
                                 ,PEDIDO_COMPRA
                                 ,PIS
                                 ,PIS_ALIQUOTA
                                 ,PIS_BASE
                                 ,PMVAST
                                 ,PRECO_UNITARIO
                                 ,PREDBC
                                 ,PREDBCEFET
                                 ,PREDBCST
                                 ,QTDE_ITEM
                                 ,SEGURO
                                 ,ST_MOT_DESONERACAO
                                 ,SUB_ITEM_SPED
                                 ,SUB_ITEM_TAMANHO
                                 ,TRIBUT_ICMS
                                 ,TRIBUT_ORIGEM
                                 ,DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, NFE_ITENS.UNIDADE) AS 'UNIDADE'
                                 ,VALOR_DESCONTOS
                                 ,VALOR_IMPOSTO_ITEM
                                 ,VALOR_ITEM
                             From W_IMPRESSAO_NFE_ITENS AS NFE_ITENS (NoLock)
                            Where NF       = @NotaFiscal
                              And SERIE_NF = @SerieNota
                              And FILIAL   = @NomeFilial
                         Order By NFE_ITENS.ITEM_NFE";

            // Joins the query into a single line. Tokens stay apart only because every line still
            // begins with spaces after newlines and tabs are removed. For the same reason a "--"
            // SQL comment added to any line would swallow the rest of the statement once it is
            // joined.
            query = Regex.Replace(query, @"\n|\r|\t", string.Empty);

            try
            {
                // Each method opens its own connection. The helpers called inside the read loop
                // open further connections while this reader is still open, so they must not be
                // changed to reuse cne.
                using (SqlConnection cne = new SqlConnection(oParametros.ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, cne))
                    {
                        cne.Open();
                        // A CommandTimeout of zero makes ADO.NET wait with no limit, so a slow
                        // view blocks the caller instead of failing with a timeout.
                        cmd.CommandTimeout = 0;

                        // All three values go through AdicionarParametro, so each is sent as text
                        // and a null becomes an empty string that matches no row.
                        AdicionarParametro(cmd, "@NotaFiscal", oParametros.NotaFiscal);
                        AdicionarParametro(cmd, "@SerieNota", oParametros.SerieNota);
                        AdicionarParametro(cmd, "@NomeFilial", oParametros.NomeFilial);

                        SqlDataReader dr = cmd.ExecuteReader();
                        // With no rows the method skips straight to returning true, and oNota
                        // keeps whatever item list it already had.
                        if (dr.HasRows)
                        {
                            // This inner try catches failures while mapping rows. The outer try
                            // catches failures in opening the connection or executing the query.
                            // Both write the same kind of message and return false.
                            try
                            {
                                // While
                                while (dr.Read())
                                {
                                    // A fresh item is built for each row and appended only after
                                    // every group below has been filled.
                                    Nota_Item oItem = new Nota_Item();

                                    // ITEM_IMPRESSAO and SUB_ITEM_TAMANHO are kept on the item
                                    // because PegarNVE, Nota_DI, Nota_ADI and DetExport later use
                                    // them as the item key.
                                    oItem.ITEM_IMPRESSAO    = dr["ITEM_IMPRESSAO"].ToString().Trim();
                                    oItem.SUB_ITEM_TAMANHO  = dr["SUB_ITEM_TAMANHO"].ToString().Trim();
                                    // A NULL column reads as an empty string, because
                                    // DBNull.ToString() returns String.Empty. So when ITEM_NFE is
                                    // NULL or blank, the item number falls back to ITEM_IMPRESSAO.
                                    oItem.nItem             = string.IsNullOrEmpty(dr["ITEM_NFE"].ToString().Trim()) ? Funcoes.TratarInt(dr["ITEM_IMPRESSAO"].ToString().Trim()) : Funcoes.TratarInt(dr["ITEM_NFE"].ToString());
                                    oItem.cProd = dr["CODIGO_ITEM"].ToString().Trim();
                                    // An empty EAN is replaced by the literal "SEM GTIN". cEANTrib
                                    // copies this value further down, so both tags carry the same
                                    // text.
                                    oItem.cEAN = string.IsNullOrEmpty(dr["EAN"].ToString().Trim()) ? "SEM GTIN" : dr["EAN"].ToString().Trim();
                                    oItem.xProd = dr["DESCRICAO_ITEM"].ToString().Trim();

                                    // NCM is filled only when CLASSIF_FISCAL has text. With an
                                    // empty classification the item keeps no NCM, and
                                    // PegarNCMExportacao is then queried with that empty value.
                                    if (!string.IsNullOrEmpty(dr["CLASSIF_FISCAL"].ToString().Trim()))
                                    {
                                        // For service items, meaning ISS plus ISS_R above zero,
                                        // only the first two digits are kept. For example,
                                        // "6109.10.00" loses its dots to become "61091000" and
                                        // yields "61".
                                        if ((Funcoes.TratarValor(dr["ISS"].ToString()) + Funcoes.TratarValor(dr["ISS_R"].ToString())) > 0)
                                        {
                                            oItem.NCM = dr["CLASSIF_FISCAL"].ToString().Trim().Replace(".", "").Substring(0, 2).ToString();
                                        }
                                        else
                                        {
                                            // For goods, the first eight digits are used once the
                                            // dots are removed. The classification must therefore
                                            // hold at least eight digits; a shorter one makes
                                            // Substring throw, and the catch below ends the whole
                                            // read with bErro.
                                            if (("3,7".Contains(dr["CLASSIF_FISCAL"].ToString().Trim().Substring(0, 1)) || !String.IsNullOrEmpty(dr["CST_IPI"].ToString().Trim())) || (oNota.CRT == 3))
                                            {
                                                oItem.NCM = dr["CLASSIF_FISCAL"].ToString().Trim().Replace(".", "").Substring(0, 8).ToString();
                                            }
                                            else
                                            {
                                                // This branch is reached only when CST_IPI is empty,
                                                // so its first test always holds. In practice every
                                                // goods item with a classification ends up with the
                                                // eight-digit NCM, for example "61091000".
                                                if (String.IsNullOrEmpty(dr["CST_IPI"].ToString().Trim()) || Funcoes.TratarValor(dr["IPI"].ToString().Trim()) == 0)
                                                {
                                                    oItem.NCM = dr["CLASSIF_FISCAL"].ToString().Trim().Replace(".", "").Substring(0, 8).ToString();
                                                }
                                            }
                                        }
                                    }

                                    // PegarNVE returns null on error and records it only in bErro,
                                    // so the flag is checked at once. The item built so far is
                                    // then dropped without being added.
                                    oItem.NVE = PegarNVE(oItem.ITEM_IMPRESSAO, oItem.SUB_ITEM_TAMANHO);
                                    if (bErro) return false;

                                    oItem.CEST = Funcoes.TratarInt(dr["CODIGO_CEST"].ToString());

                                    // For an emitter in PR with ICMS CST "90", cBenef always gets
                                    // a value: SUB_ITEM_SPED when present, otherwise the literal
                                    // "SEM CBENEF". In every other case cBenef is set only when
                                    // SUB_ITEM_SPED has text.
                                    if (dr["TRIBUT_ICMS"].ToString().Trim() == "90" && oNotaParametros.UF_Emitente == "PR")
                                    {
                                        if (!String.IsNullOrEmpty(dr["SUB_ITEM_SPED"].ToString().Trim()))
                                        {
                                            oItem.cBenef = dr["SUB_ITEM_SPED"].ToString().Trim();
                                        }
                                        else
                                        {
                                            oItem.cBenef = "SEM CBENEF";
                                        }
                                    }
                                    else
                                    {
                                        if (!String.IsNullOrEmpty(dr["SUB_ITEM_SPED"].ToString().Trim()))
                                            oItem.cBenef = dr["SUB_ITEM_SPED"].ToString().Trim();
                                    }

                                    // For service items, digits nine to eleven of the dot-free
                                    // classification become EXTIPI. For example, "6109.10.00.123"
                                    // becomes "61091000123" and yields "123".
                                    if ((Funcoes.TratarValor(dr["ISS"].ToString()) + Funcoes.TratarValor(dr["ISS_R"].ToString())) > 0)
                                    {
                                        // A classification with fewer than eleven digits makes
                                        // Substring throw ArgumentOutOfRangeException. The empty
                                        // catch swallows it, so EXTIPI simply stays unset instead
                                        // of failing the item.
                                        try
                                        {
                                            if (!String.IsNullOrEmpty(dr["CLASSIF_FISCAL"].ToString().Trim().Replace(".", "").Substring(8, 3).ToString()))
                                            {
                                                oItem.EXTIPI = dr["CLASSIF_FISCAL"].ToString().Trim().Replace(".", "").Substring(8, 3).ToString();
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            // Não achou dentro da String
                                        }
                                    }

                                    // The commercial unit, quantity, unit price and value come
                                    // straight from the row. The tax-unit fields below are then
                                    // derived from them.
                                    oItem.CFOP = dr["CODIGO_FISCAL_OPERACAO"].ToString().Trim();
                                    oItem.uCom = dr["UNIDADE"].ToString().Trim();
                                    oItem.qCom = Funcoes.TratarValor(dr["QTDE_ITEM"].ToString());
                                    oItem.vUnCom = Funcoes.TratarValor(dr["PRECO_UNITARIO"].ToString()); ;
                                    oItem.vProd = Funcoes.TratarValor(dr["VALOR_ITEM"].ToString()); ;
                                    oItem.cEANTrib = oItem.cEAN;

                                    // For ERP this returns "UNIT|factor" read from the NCM
                                    // conversion tables, or null when the NCM has none. For any
                                    // other TipoApp it returns an empty string. On error it
                                    // returns empty text and sets bErro, which the next line
                                    // checks.
                                    string vValidaUnidadeTributaria = PegarNCMExportacao(oItem.NCM);
                                    if (bErro) return false;

                                    // Tax-unit conversion is applied only when every condition
                                    // holds. There must be a conversion string, the current time
                                    // must have reached Data_Validade_CFOP_EXPE, and the string
                                    // must be longer than one character. On top of that, either
                                    // idDest is 3 with Tipo_Doc "S", or the item CFOP is listed in
                                    // Valida_CFOP_EXPE. Because && binds tighter than ||, a listed
                                    // CFOP qualifies whatever idDest and Tipo_Doc are.
                                    bool bCriarDadosExportacao = false;
                                    if (!String.IsNullOrEmpty(vValidaUnidadeTributaria))
                                    {
                                        if (DateTime.Now >= oNotaParametros.Data_Validade_CFOP_EXPE)
                                        {
                                            if (oNota.idDest == 3 && oNotaParametros.Tipo_Doc == "S" || oNotaParametros.Valida_CFOP_EXPE.Contains(oItem.CFOP))
                                            {
                                                if (vValidaUnidadeTributaria.Length > 1)
                                                {
                                                    bCriarDadosExportacao = true;
                                                }
                                            }

                                        }
                                    }

                                    // The conversion string is split on '|': the left part is the
                                    // tax unit, the right part the factor. If it returns "KG|2.5"
                                    // and the factor parses as 2.5, then 4 units at 20.00 become
                                    // qTrib 10 at vUnTrib 8.00.
                                    if (bCriarDadosExportacao)
                                    {
                                        // The dot in the factor is turned into a comma before
                                        // TratarValor parses it, matching how the other numeric
                                        // strings in this class are prepared for that helper.
                                        decimal vFatorConversao = Funcoes.TratarValor(vValidaUnidadeTributaria.Split('|')[1].Replace(".", ","));

                                        // A factor that parses as zero is replaced by 1, so the
                                        // division for vUnTrib never divides by zero and the tax
                                        // values equal the commercial ones.
                                        if (vFatorConversao == 0) vFatorConversao = 1;

                                        oItem.uTrib = vValidaUnidadeTributaria.Split('|')[0];
                                        oItem.qTrib = oItem.qCom * vFatorConversao;
                                        oItem.vUnTrib = oItem.vUnCom / vFatorConversao;
                                    }
                                    else
                                    {
                                        // Without conversion, the tax unit, quantity and unit
                                        // price simply repeat the commercial ones.
                                        oItem.uTrib = oItem.uCom;
                                        oItem.qTrib = oItem.qCom;
                                        oItem.vUnTrib = oItem.vUnCom;
                                    }

                                    // Valor Frete
                                    if (Funcoes.TratarValor(dr["FRETE"].ToString()) > 0)
                                        oItem.vFrete = Funcoes.TratarValor(dr["FRETE"].ToString());

                                    // Valor Seguro
                                    if (Funcoes.TratarValor(dr["SEGURO"].ToString()) > 0)
                                        oItem.vSeg = Funcoes.TratarValor(dr["SEGURO"].ToString());

                                    // Valor Desconto
                                    if (oParametros.TipoApp == "POS")
                                    {
                                        // For POS, the discount is VALOR_DESCONTOS exactly as
                                        // stored. A TipoApp other than POS or ERP leaves vDesc
                                        // unset.
                                        if (Funcoes.TratarValor(dr["VALOR_DESCONTOS"].ToString()) > 0)
                                            oItem.vDesc = Funcoes.TratarValor(dr["VALOR_DESCONTOS"].ToString());
                                    }
                                    // For ERP, ICMS_ZF is taken off the stored discount. A
                                    // discount of 50.00 with ICMS_ZF 12.00 gives vDesc 38.00. When
                                    // the stored discount is zero, vDesc stays unset whatever
                                    // ICMS_ZF holds.
                                    if (oParametros.TipoApp == "ERP")
                                    {
                                        if (Funcoes.TratarValor(dr["VALOR_DESCONTOS"].ToString()) > 0)
                                            oItem.vDesc = Funcoes.TratarValor(dr["VALOR_DESCONTOS"].ToString()) - Funcoes.TratarValor(dr["ICMS_ZF"].ToString());
                                    }

                                    // Valor Outros
                                    if (Funcoes.TratarValor(dr["ENCARGO"].ToString()) > 0)
                                        oItem.vOutro = Funcoes.TratarValor(dr["ENCARGO"].ToString().Trim());

                                    // Indica se valor da NF-e compõe valor total da total da NF-e 
                                    if ((Funcoes.TratarValor(dr["ISS"].ToString()) + Funcoes.TratarValor(dr["ISS_R"].ToString())) > 0)
                                    {
                                        // Service items are forced to indTot 0. Only goods take
                                        // the INDTOT value from the row.
                                        oItem.indTot = 0;
                                    }
                                    else
                                    {
                                        oItem.indTot = Funcoes.TratarInt(dr["INDTOT"].ToString().Trim());
                                    }

                                    // Pedido de Compra
                                    oItem.xPed = Funcoes.TratarString(dr["PEDIDO_COMPRA"].ToString(), false);

                                    // Item do Pedido de Compra
                                    oItem.nItemPed = Funcoes.TratarString(dr["ITEM_PEDIDO_COMPRA"].ToString(), false);

                                    // FCI
                                    oItem.nFCI = Funcoes.TratarString(dr["CODIGO_FCI"].ToString(), false);

                                    // Informações Adicionais do Produto
                                    oItem.vTotTrib = Funcoes.TratarValor(dr["VALOR_IMPOSTO_ITEM"].ToString());

                                    // The additional product text is read once here and used by
                                    // the UF rules below.
                                    string vInfoAdicionais = Funcoes.TratarString(dr["INFORMACAO_ADICIONAL_PROD"].ToString(), true);

                                    // Informações Adicionais RJ
                                    if (oNotaParametros.UF_Emitente == "RJ")
                                    {
                                        // For an RJ emitter, the fixed sentence is appended to the
                                        // additional text only when every own and ST FECP base,
                                        // rate and value is zero, ST and STR being summed
                                        // pairwise. Trim removes the leading space when the
                                        // additional text was empty.
                                        if (Funcoes.TratarValor(dr["FECP_BASE"].ToString()) == 0 && Funcoes.TratarValor(dr["FECP_ALIQUOTA"].ToString()) == 0 && Funcoes.TratarValor(dr["FECP_VALOR"].ToString()) == 0 && Funcoes.TratarValor(dr["FECP_BASE"].ToString()) == 0 && ((Funcoes.TratarValor(dr["FECP_ST_BASE"].ToString()) + Funcoes.TratarValor(dr["FECP_STR_BASE"].ToString()) == 0)) &&
                                        ((Funcoes.TratarValor(dr["FECP_ST_ALIQUOTA"].ToString()) + Funcoes.TratarValor(dr["FECP_STR_ALIQUOTA"].ToString()) == 0)) && ((Funcoes.TratarValor(dr["FECP_ST_VALOR"].ToString()) + Funcoes.TratarValor(dr["FECP_STR_VALOR"].ToString()) == 0)))
                                        {
                                            // Não há cobrança do Adicional de Aliquotas para o produto comercializado
                                            oItem.infAdProd = (vInfoAdicionais + " Não há Cobrança do Adicional de Alíquotas para o produto e/ ou Serviço comercializado").Trim();
                                        }
                                    }
                                    else
                                    {
                                        // For every other emitter UF, infAdProd is set only when
                                        // there is additional text, so an empty value leaves the
                                        // tag unset.
                                        if (vInfoAdicionais.Length > 0)
                                            oItem.infAdProd = vInfoAdicionais;
                                    }

                                    #region Tributos

                                    // ICMS groups are built only for goods. Service items, with
                                    // ISS plus ISS_R above zero, get none of the ICMS or CSOSN
                                    // fields.
                                    if ((Funcoes.TratarValor(dr["ISS"].ToString()) + Funcoes.TratarValor(dr["ISS_R"].ToString())) == 0)
                                    {
                                        oItem.orig = Funcoes.TratarByte(dr["TRIBUT_ORIGEM"].ToString());

                                        // CST_CSOSN holds either a two-digit CST or a three-digit
                                        // CSOSN code. The first switch reacts to CST codes; the
                                        // second, run only when CRT is 1, reacts to CSOSN codes. A
                                        // value therefore matches at most one of them.
                                        oItem.CST_CSOSN = dr["TRIBUT_ICMS"].ToString().Trim();
                                        // motDesICMS is forced to zero when there is no exempted
                                        // amount. The cases below overwrite it with
                                        // ST_MOT_DESONERACAO only when ICMS_ZF plus
                                        // ICMS_DESONERADO is above zero.
                                        if ((Funcoes.TratarValor(dr["ICMS_ZF"].ToString()) + Funcoes.TratarValor(dr["ICMS_DESONERADO"].ToString())) == 0)
                                        {
                                            oItem.motDesICMS = 0;
                                        }

                                        #region Trata TAG's CSOSN

                                        // This switch has no default case, so a code not listed
                                        // here leaves all ICMS value fields at whatever the new
                                        // item started with.
                                        switch (oItem.CST_CSOSN)
                                        {
                                            // CST "00" fills the own-ICMS base, rate and value.
                                            // The FCP trio is copied only when FECP_ALIQUOTA is
                                            // above zero, so a zero rate leaves those tags unset.
                                            case "00":    // ICMS00
                                                {
                                                    oItem.modBC = 3;     // Modalidade BC ICMS -> POS - Valor da operação

                                                    oItem.vBC = Funcoes.TratarValor(dr["ICMS_BASE"].ToString());
                                                    oItem.pICMS = Funcoes.TratarValor(dr["ICMS_ALIQUOTA"].ToString());
                                                    oItem.vICMS = Funcoes.TratarValor(dr["ICMS"].ToString());

                                                    if (Funcoes.TratarValor(dr["FECP_ALIQUOTA"].ToString()) > 0)
                                                    {
                                                        oItem.vBCFCP = Funcoes.TratarValor(dr["FECP_BASE"].ToString());
                                                        oItem.pFCP = Funcoes.TratarValor(dr["FECP_ALIQUOTA"].ToString());
                                                        oItem.vFCP = Funcoes.TratarValor(dr["FECP_VALOR"].ToString());
                                                    }
                                                }
                                                break;

                                            // CST "10" fills the own ICMS and FCP the same way as
                                            // "00", then adds the ST group below.
                                            case "10":    // ICMS10
                                                {
                                                    oItem.modBC = 3;  // Modalidade BC ICMS -> POS - Valor da operação

                                                    oItem.vBC = Funcoes.TratarValor(dr["ICMS_BASE"].ToString());
                                                    oItem.pICMS = Funcoes.TratarValor(dr["ICMS_ALIQUOTA"].ToString());
                                                    oItem.vICMS = Funcoes.TratarValor(dr["ICMS"].ToString());

                                                    if (Funcoes.TratarValor(dr["FECP_ALIQUOTA"].ToString()) > 0)
                                                    {
                                                        oItem.vBCFCP = Funcoes.TratarValor(dr["FECP_BASE"].ToString());
                                                        oItem.pFCP = Funcoes.TratarValor(dr["FECP_ALIQUOTA"].ToString());
                                                        oItem.vFCP = Funcoes.TratarValor(dr["FECP_VALOR"].ToString());
                                                    }

                                                    // The ST group needs ICMS_ST plus ICMS_STR above
                                                    // zero and a non-NULL PMVAST. Its base, rate and
                                                    // value are each the ST column plus its STR column;
                                                    // for example, ICMS_ST 10.00 and ICMS_STR 5.00 give
                                                    // vICMSST 15.00.
                                                    if ((Funcoes.TratarValor(dr["ICMS_ST"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR"].ToString())) > 0 && !string.IsNullOrEmpty(dr["PMVAST"].ToString()))
                                                    {
                                                        oItem.modBCST = 4; // Modalidade BC ICMS ST -> POS - Valor da operação

                                                        oItem.pRedBCST = Funcoes.TratarValor(dr["PREDBCST"].ToString());

                                                        oItem.pMVAST = Funcoes.TratarValor(dr["PMVAST"].ToString());
                                                        oItem.vBCST = Funcoes.TratarValor(dr["ICMS_ST_BASE"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR_BASE"].ToString());

                                                        oItem.pICMSST = Funcoes.TratarValor(dr["ICMS_ST_ALIQUOTA"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR_ALIQUOTA"].ToString());
                                                        oItem.vICMSST = Funcoes.TratarValor(dr["ICMS_ST"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR"].ToString());

                                                    }

                                                    // The FCP ST trio is filled whenever the ST and STR
                                                    // FECP rates add up above zero, even when the ICMS
                                                    // ST group above was skipped, and each value again
                                                    // sums its ST and STR column.
                                                    if ((Funcoes.TratarValor(dr["FECP_ST_ALIQUOTA"].ToString()) + Funcoes.TratarValor(dr["FECP_STR_ALIQUOTA"].ToString())) > 0)
                                                    {
                                                        oItem.vBCFCPST = Funcoes.TratarValor(dr["FECP_ST_BASE"].ToString()) + Funcoes.TratarValor(dr["FECP_STR_BASE"].ToString());

                                                        oItem.pFCPST = Funcoes.TratarValor(dr["FECP_ST_ALIQUOTA"].ToString()) + Funcoes.TratarValor(dr["FECP_STR_ALIQUOTA"].ToString());

                                                        oItem.vFCPST = Funcoes.TratarValor(dr["FECP_ST_VALOR"].ToString()) + Funcoes.TratarValor(dr["FECP_STR_VALOR"].ToString());
                                                    }

                                                    break;
                                                }
                                            // CST "20" adds the base-reduction percentage to the
                                            // own ICMS fields and fills the exempted-ICMS pair.
                                            case "20":     // ICMS20
                                                {
                                                    oItem.modBC = 3;   // Modalidade BC ICMS -> POS - Valor da operação

                                                    oItem.pRedBC = Funcoes.TratarValor(dr["PREDBC"].ToString());
                                                    oItem.vBC = Funcoes.TratarValor(dr["ICMS_BASE"].ToString());
                                                    oItem.pICMS = Funcoes.TratarValor(dr["ICMS_ALIQUOTA"].ToString());
                                                    oItem.vICMS = Funcoes.TratarValor(dr["ICMS"].ToString());

                                                    if (Funcoes.TratarValor(dr["FECP_ALIQUOTA"].ToString()) > 0)
                                                    {
                                                        oItem.vBCFCP = Funcoes.TratarValor(dr["FECP_BASE"].ToString());
                                                        oItem.pFCP = Funcoes.TratarValor(dr["FECP_ALIQUOTA"].ToString());
                                                        oItem.vFCP = Funcoes.TratarValor(dr["FECP_VALOR"].ToString());
                                                    }

                                                    // The exempted value is ICMS_ZF plus
                                                    // ICMS_DESONERADO, so 3.00 and 2.00 give vICMSDeson
                                                    // 5.00. The reason code comes from
                                                    // ST_MOT_DESONERACAO.
                                                    if ((Funcoes.TratarValor(dr["ICMS_ZF"].ToString()) + Funcoes.TratarValor(dr["ICMS_DESONERADO"].ToString())) > 0)
                                                    {
                                                        oItem.vICMSDeson = Funcoes.TratarValor(dr["ICMS_ZF"].ToString()) + Funcoes.TratarValor(dr["ICMS_DESONERADO"].ToString());
                                                        oItem.motDesICMS = Funcoes.TratarByte(dr["ST_MOT_DESONERACAO"].ToString());   // 0 ou 9
                                                    }

                                                    break;
                                                }
                                            // CST "30" has no own ICMS, only ST. Its ST group sums
                                            // ST and STR columns like case "10", while its FCP ST
                                            // trio reads only the FECP_ST columns.
                                            case "30":      // ICMS30
                                                {
                                                    if ((Funcoes.TratarValor(dr["ICMS_ST"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR"].ToString())) > 0 && !String.IsNullOrEmpty(dr["PMVAST"].ToString()))
                                                    {
                                                        oItem.modBCST = 4; // Modalidade BC ICMS ST -> POS - Valor da operação

                                                        oItem.pRedBCST = Funcoes.TratarValor(dr["PREDBCST"].ToString());

                                                        oItem.pMVAST = Funcoes.TratarValor(dr["PMVAST"].ToString());
                                                        oItem.vBCST = Funcoes.TratarValor(dr["ICMS_ST_BASE"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR_BASE"].ToString());

                                                        oItem.pICMSST = Funcoes.TratarValor(dr["ICMS_ST_ALIQUOTA"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR_ALIQUOTA"].ToString());
                                                        oItem.vICMSST = Funcoes.TratarValor(dr["ICMS_ST"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR"].ToString());
                                                    }

                                                    if (Funcoes.TratarValor(dr["FECP_ST_ALIQUOTA"].ToString()) > 0)
                                                    {
                                                        oItem.vBCFCPST = Funcoes.TratarValor(dr["FECP_ST_BASE"].ToString());

                                                        oItem.pFCPST = Funcoes.TratarValor(dr["FECP_ST_ALIQUOTA"].ToString());

                                                        oItem.vFCPST = Funcoes.TratarValor(dr["FECP_ST_VALOR"].ToString());
                                                    }

                                                    if ((Funcoes.TratarValor(dr["ICMS_ZF"].ToString()) + Funcoes.TratarValor(dr["ICMS_DESONERADO"].ToString())) > 0)
                                                    {
                                                        oItem.vICMSDeson = Funcoes.TratarValor(dr["ICMS_ZF"].ToString()) + Funcoes.TratarValor(dr["ICMS_DESONERADO"].ToString());
                                                        oItem.motDesICMS = Funcoes.TratarByte(dr["ST_MOT_DESONERACAO"].ToString());   // 0 ou 9
                                                    }

                                                    break;
                                                }
                                            // CSTs "40", "41" and "50" carry no base or rate; only
                                            // the exempted amount and its reason are filled, and
                                            // only when that amount is above zero.
                                            case "40":     // ICMS40  ICMS41
                                            case "41":
                                            case "50":     // ICMS50
                                                {
                                                    if ((Funcoes.TratarValor(dr["ICMS_ZF"].ToString()) + Funcoes.TratarValor(dr["ICMS_DESONERADO"].ToString())) > 0)
                                                    {
                                                        oItem.vICMSDeson = Funcoes.TratarValor(dr["ICMS_ZF"].ToString()) + Funcoes.TratarValor(dr["ICMS_DESONERADO"].ToString());
                                                        oItem.motDesICMS = Funcoes.TratarByte(dr["ST_MOT_DESONERACAO"].ToString());   // 0 ou 9
                                                    }

                                                    break;
                                                }
                                            // CST "51" is filled only when ICMS_BST is above zero.
                                            // With no amount in that column, the item carries the
                                            // code alone.
                                            case "51":     // ICMS51
                                                {
                                                    if (Funcoes.TratarValor(dr["ICMS_BST"].ToString()) > 0)
                                                    {
                                                        // Por enquanto codigo estatico...
                                                        oItem.modBC = 3;

                                                        oItem.pRedBC = Funcoes.TratarValor(dr["PREDBC"].ToString());
                                                        oItem.vBC = Funcoes.TratarValor(dr["ICMS_BASE"].ToString());
                                                        oItem.pICMS = Funcoes.TratarValor(dr["ICMS_ALIQUOTA"].ToString());

                                                        //Valor ICMS da operação
                                                        oItem.vICMSOp = Funcoes.TratarValor(dr["ICMS"].ToString());

                                                        //(Opcional) Percentual do diferimento

                                                        if (Funcoes.TratarValor(dr["ICMS"].ToString()) == 0)
                                                        {
                                                            // A zero ICMS yields a zero deferral percentage,
                                                            // which keeps the division below from dividing by
                                                            // zero.
                                                            oItem.pDif = 0;
                                                        }
                                                        else
                                                        {
                                                            // The deferral percentage is the ICMS_BST amount
                                                            // over the operation ICMS. For example, ICMS_BST
                                                            // 30.00 on ICMS 100.00 gives pDif 30, vICMSDif 30.00
                                                            // and vICMS 70.00.
                                                            oItem.pDif = (Funcoes.TratarValor(dr["ICMS_BST"].ToString()) / Funcoes.TratarValor(dr["ICMS"].ToString())) * 100;
                                                        }

                                                        oItem.vICMSDif = Funcoes.TratarValor(dr["ICMS_BST"].ToString());
                                                        // vICMS is the operation ICMS minus the deferred
                                                        // amount, while vICMSOp above keeps the full
                                                        // operation value.
                                                        oItem.vICMS = Funcoes.TratarValor(dr["ICMS"].ToString()) - Funcoes.TratarValor(dr["ICMS_BST"].ToString());

                                                        if (Funcoes.TratarValor(dr["FECP_ALIQUOTA"].ToString()) > 0)
                                                        {
                                                            oItem.vBCFCP = Funcoes.TratarValor(dr["FECP_BASE"].ToString());
                                                            oItem.pFCP = Funcoes.TratarValor(dr["FECP_ALIQUOTA"].ToString());
                                                            oItem.vFCP = Funcoes.TratarValor(dr["FECP_VALOR"].ToString());
                                                        }
                                                    }
                                                    break;


                                                }
                                            // CST "60" fills the retained-ST group when ICMS_ST is
                                            // above zero with a non-NULL PMVAST, or in every case
                                            // when Indica_Operacao_Final is false.
                                            case "60":     // ICMS60                        
                                                {
                                                    if ((Funcoes.TratarValor(dr["ICMS_ST"].ToString()) > 0 && !String.IsNullOrEmpty(dr["PMVAST"].ToString())) || oNotaParametros.Indica_Operacao_Final == false)
                                                    {
                                                        // The retained base adds the ST, STR, STA and STAR
                                                        // bases. Note that ICMS_STR is not tested in the
                                                        // condition above, so an item with only STR amounts
                                                        // qualifies only through the final-consumer flag.
                                                        oItem.vBCSTRet = Funcoes.TratarValor(dr["ICMS_ST_BASE"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR_BASE"].ToString()) + Funcoes.TratarValor(dr["ICMS_STA_BASE"].ToString()) + Funcoes.TratarValor(dr["ICMS_STAR_BASE"].ToString());

                                                        // pST adds the ICMS and FECP rates of STA and STAR.
                                                        // For example, STA rates of 12 and 2 with zero STAR
                                                        // rates give 14.
                                                        oItem.pST = Funcoes.TratarValor(dr["ICMS_STA_ALIQUOTA"].ToString()) + Funcoes.TratarValor(dr["FECP_STA_ALIQUOTA"].ToString()) + Funcoes.TratarValor(dr["ICMS_STAR_ALIQUOTA"].ToString()) + Funcoes.TratarValor(dr["FECP_STAR_ALIQUOTA"].ToString());

                                                        oItem.vICMSSTRet = Funcoes.TratarValor(dr["ICMS_ST"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR"].ToString()) + Funcoes.TratarValor(dr["ICMS_STA"].ToString()) + Funcoes.TratarValor(dr["ICMS_STAR"].ToString());

                                                        oItem.vICMSSubstituto = Funcoes.TratarValor(dr["ICMS_SUBSTITUTO"].ToString());
                                                    }

                                                    // The retained FCP group is filled when FECP_STA
                                                    // plus FECP_STAR is above zero, independently of the
                                                    // retained ICMS group above.
                                                    if ((Funcoes.TratarValor(dr["FECP_STA"].ToString()) + Funcoes.TratarValor(dr["FECP_STAR"].ToString())) > 0)
                                                    {
                                                        oItem.vBCFCPSTRet = Funcoes.TratarValor(dr["FECP_STA_BASE"].ToString()) + Funcoes.TratarValor(dr["FECP_STAR_BASE"].ToString());

                                                        oItem.pFCPSTRet = Funcoes.TratarValor(dr["FECP_STA_ALIQUOTA"].ToString()) + Funcoes.TratarValor(dr["FECP_STAR_ALIQUOTA"].ToString());

                                                        oItem.vFCPSTRet = Funcoes.TratarValor(dr["FECP_STA"].ToString()) + Funcoes.TratarValor(dr["FECP_STAR"].ToString());

                                                    }

                                                    // The effective-ICMS quartet is filled only when
                                                    // ICMS_EFET_VALOR is above zero.
                                                    if (Funcoes.TratarValor(dr["ICMS_EFET_VALOR"].ToString()) > 0)
                                                    {
                                                        oItem.pRedBCEfet = Funcoes.TratarValor(dr["PREDBCEFET"].ToString());
                                                        oItem.vBCEfet = Funcoes.TratarValor(dr["ICMS_EFET_BASE"].ToString());

                                                        oItem.pICMSEfet = Funcoes.TratarValor(dr["ICMS_EFET_ALIQUOTA"].ToString());
                                                        oItem.vICMSEfet = Funcoes.TratarValor(dr["ICMS_EFET_VALOR"].ToString());
                                                    }

                                                    break;
                                                }
                                            // CST "70": the own ICMS is filled only when ICMS is
                                            // above zero, while the FCP trio depends only on
                                            // FECP_ALIQUOTA.
                                            case "70":     // ICMS70
                                                {
                                                    if (Funcoes.TratarValor(dr["ICMS"].ToString()) > 0)
                                                    {
                                                        oItem.modBC = 3;  // Modalidade BC ICMS -> POS - Valor da operação
                                                        oItem.pRedBC = Funcoes.TratarValor(dr["PREDBC"].ToString());
                                                        oItem.vBC = Funcoes.TratarValor(dr["ICMS_BASE"].ToString());
                                                        oItem.pICMS = Funcoes.TratarValor(dr["ICMS_ALIQUOTA"].ToString());
                                                        oItem.vICMS = Funcoes.TratarValor(dr["ICMS"].ToString());
                                                    }

                                                    if (Funcoes.TratarValor(dr["FECP_ALIQUOTA"].ToString()) > 0)
                                                    {
                                                        oItem.vBCFCP = Funcoes.TratarValor(dr["FECP_BASE"].ToString());
                                                        oItem.pFCP = Funcoes.TratarValor(dr["FECP_ALIQUOTA"].ToString());
                                                        oItem.vFCP = Funcoes.TratarValor(dr["FECP_VALOR"].ToString());
                                                    }

                                                    if ((Funcoes.TratarValor(dr["ICMS_ST"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR"].ToString())) > 0 && !String.IsNullOrEmpty(dr["PMVAST"].ToString()))
                                                    {
                                                        oItem.modBCST = 4; // Modalidade BC ICMS ST -> POS - Valor da operação

                                                        oItem.pRedBCST = Funcoes.TratarValor(dr["PREDBCST"].ToString());

                                                        oItem.pMVAST = Funcoes.TratarValor(dr["PMVAST"].ToString());
                                                        oItem.vBCST = Funcoes.TratarValor(dr["ICMS_ST_BASE"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR_BASE"].ToString());

                                                        oItem.pICMSST = Funcoes.TratarValor(dr["ICMS_ST_ALIQUOTA"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR_ALIQUOTA"].ToString());
                                                        oItem.vICMSST = Funcoes.TratarValor(dr["ICMS_ST"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR"].ToString());

                                                        if (Funcoes.TratarValor(dr["FECP_ST_ALIQUOTA"].ToString()) > 0)
                                                        {
                                                            oItem.vBCFCPST = Funcoes.TratarValor(dr["FECP_ST_BASE"].ToString());

                                                            oItem.pFCPST = Funcoes.TratarValor(dr["FECP_ST_ALIQUOTA"].ToString());

                                                            oItem.vFCPST = Funcoes.TratarValor(dr["FECP_ST_VALOR"].ToString());
                                                        }

                                                        // Here the exempted pair sits inside the ST block,
                                                        // so it is filled only when the ST condition above
                                                        // holds, unlike CSTs "20" and "90", where it stands
                                                        // on its own.
                                                        if ((Funcoes.TratarValor(dr["ICMS_ZF"].ToString()) + Funcoes.TratarValor(dr["ICMS_DESONERADO"].ToString())) > 0)
                                                        {
                                                            oItem.vICMSDeson = Funcoes.TratarValor(dr["ICMS_ZF"].ToString()) + Funcoes.TratarValor(dr["ICMS_DESONERADO"].ToString());
                                                            oItem.motDesICMS = Funcoes.TratarByte(dr["ST_MOT_DESONERACAO"].ToString());   // 0 ou 9
                                                        }
                                                    }

                                                    break;
                                                }
                                            // CST "90" mirrors "70" for own ICMS, FCP and ST, but
                                            // checks the exempted pair outside the ST block, so it
                                            // can be set without any ST.
                                            case "90":     // ICMS90
                                                {
                                                    if (Funcoes.TratarValor(dr["ICMS"].ToString()) > 0)
                                                    {
                                                        oItem.modBC = 3; // Modalidade BC ICMS -> POS - Valor da operação

                                                        oItem.vBC = Funcoes.TratarValor(dr["ICMS_BASE"].ToString());
                                                        oItem.pRedBC = Funcoes.TratarValor(dr["PREDBC"].ToString()); ;
                                                        oItem.pICMS = Funcoes.TratarValor(dr["ICMS_ALIQUOTA"].ToString());
                                                        oItem.vICMS = Funcoes.TratarValor(dr["ICMS"].ToString());
                                                    }

                                                    if (Funcoes.TratarValor(dr["FECP_ALIQUOTA"].ToString()) > 0)
                                                    {
                                                        oItem.vBCFCP = Funcoes.TratarValor(dr["FECP_BASE"].ToString());
                                                        oItem.pFCP = Funcoes.TratarValor(dr["FECP_ALIQUOTA"].ToString());
                                                        oItem.vFCP = Funcoes.TratarValor(dr["FECP_VALOR"].ToString());
                                                    }

                                                    if ((Funcoes.TratarValor(dr["ICMS_ST"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR"].ToString())) > 0 && !String.IsNullOrEmpty(dr["PMVAST"].ToString()))
                                                    {
                                                        oItem.modBCST = 4;  // Modalidade BC ICMS ST -> POS - Valor da operação

                                                        oItem.pRedBCST = Funcoes.TratarValor(dr["PREDBCST"].ToString());

                                                        oItem.pMVAST = Funcoes.TratarValor(dr["PMVAST"].ToString());
                                                        oItem.vBCST = Funcoes.TratarValor(dr["ICMS_ST_BASE"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR_BASE"].ToString());

                                                        oItem.pICMSST = Funcoes.TratarValor(dr["ICMS_ST_ALIQUOTA"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR_ALIQUOTA"].ToString());
                                                        oItem.vICMSST = Funcoes.TratarValor(dr["ICMS_ST"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR"].ToString());

                                                        if (Funcoes.TratarValor(dr["FECP_ST_ALIQUOTA"].ToString()) > 0)
                                                        {
                                                            oItem.vBCFCPST = Funcoes.TratarValor(dr["FECP_ST_BASE"].ToString());

                                                            oItem.pFCPST = Funcoes.TratarValor(dr["FECP_ST_ALIQUOTA"].ToString());

                                                            oItem.vFCPST = Funcoes.TratarValor(dr["FECP_ST_VALOR"].ToString());
                                                        }
                                                    }

                                                    if ((Funcoes.TratarValor(dr["ICMS_ZF"].ToString()) + Funcoes.TratarValor(dr["ICMS_DESONERADO"].ToString())) > 0)
                                                    {
                                                        oItem.vICMSDeson = Funcoes.TratarValor(dr["ICMS_ZF"].ToString()) + Funcoes.TratarValor(dr["ICMS_DESONERADO"].ToString());
                                                        oItem.motDesICMS = Funcoes.TratarByte(dr["ST_MOT_DESONERACAO"].ToString());   // 0 ou 9 
                                                    }

                                                    break;
                                                }
                                        }

                                        // TAG'S CSOSN
                                        if (oNota.CRT == 1)
                                        {
                                            // CSOSN handling runs after the CST switch and only
                                            // when CRT is 1. A CSOSN code found with another CRT
                                            // gets no tax group at all.
                                            switch (oItem.CST_CSOSN)
                                            {
                                                // CSOSN "101" carries only the Simples Nacional
                                                // credit rate and value.
                                                case "101":          // Tributada pelo Simples Nacional com permissão de crédito 
                                                    {
                                                        oItem.pCredSN = Funcoes.TratarValor(dr["ICMS_SN_ALIQUOTA"].ToString());
                                                        oItem.vCredICMSSN = Funcoes.TratarValor(dr["ICMS_SN"].ToString());

                                                        break;
                                                    }

                                                // CSOSNs "102", "103", "300" and "400" need nothing
                                                // beyond the code already stored in CST_CSOSN.
                                                case "102":          // Código já preenchido no CSOSN
                                                    break;
                                                case "103":          // Código já preenchido no CSOSN 
                                                    break;
                                                case "300":          // Código já preenchido no CSOSN
                                                    break;
                                                case "400":          // Código já preenchido no CSOSN
                                                    break;
                                                // CSOSN "201" combines the ST group, the FCP ST trio
                                                // and the exempted pair with the credit fields.
                                                case "201":         // Tributada pelo Simples Nacional com permissão de crédito e com cobrança do ICMS por substituição tributária    
                                                    {
                                                        if ((Funcoes.TratarValor(dr["ICMS_ST"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR"].ToString())) > 0 && !String.IsNullOrEmpty(dr["PMVAST"].ToString()))
                                                        {
                                                            oItem.modBCST = 4; // Modalidade BC ICMS ST -> POS - Valor da operação

                                                            oItem.pMVAST = Funcoes.TratarValor(dr["PMVAST"].ToString());
                                                            oItem.vBCST = Funcoes.TratarValor(dr["ICMS_ST_BASE"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR_BASE"].ToString());

                                                            oItem.pICMSST = Funcoes.TratarValor(dr["ICMS_ST_ALIQUOTA"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR_ALIQUOTA"].ToString());
                                                            oItem.vICMSST = Funcoes.TratarValor(dr["ICMS_ST"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR"].ToString());

                                                            oItem.pRedBCST = Funcoes.TratarValor(dr["PREDBCST"].ToString());
                                                        }

                                                        if (Funcoes.TratarValor(dr["FECP_ST_ALIQUOTA"].ToString()) > 0)
                                                        {
                                                            oItem.vBCFCPST = Funcoes.TratarValor(dr["FECP_ST_BASE"].ToString());

                                                            oItem.pFCPST = Funcoes.TratarValor(dr["FECP_ST_ALIQUOTA"].ToString());

                                                            oItem.vFCPST = Funcoes.TratarValor(dr["FECP_ST_VALOR"].ToString());
                                                        }

                                                        if ((Funcoes.TratarValor(dr["ICMS_ZF"].ToString()) + Funcoes.TratarValor(dr["ICMS_DESONERADO"].ToString())) > 0)
                                                        {
                                                            oItem.vICMSDeson = Funcoes.TratarValor(dr["ICMS_ZF"].ToString()) + Funcoes.TratarValor(dr["ICMS_DESONERADO"].ToString());
                                                            oItem.motDesICMS = Funcoes.TratarByte(dr["ST_MOT_DESONERACAO"].ToString());   // 0 ou 9
                                                        }
                                                        // The credit rate and value are always copied here,
                                                        // even when zero, whereas "900" copies them only
                                                        // when ICMS_SN is above zero.
                                                        oItem.pCredSN = Funcoes.TratarValor(dr["ICMS_SN_ALIQUOTA"].ToString());
                                                        oItem.vCredICMSSN = Funcoes.TratarValor(dr["ICMS_SN"].ToString());

                                                        break;
                                                    }

                                                // CSOSNs "202" and "203" build the same ST, FCP ST
                                                // and exempted fields as "201" but carry no credit.
                                                case "202":          // Tributada pelo Simples Nacional com permissão de crédito e com cobrança do ICMS por substituição tributária
                                                case "203":          // Isenção para faixa de receita bruta           
                                                    {
                                                        if ((Funcoes.TratarValor(dr["ICMS_ST"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR"].ToString())) > 0 && !String.IsNullOrEmpty(dr["PMVAST"].ToString()))
                                                        {
                                                            oItem.modBCST = 4; // Modalidade BC ICMS ST

                                                            oItem.pMVAST = Funcoes.TratarValor(dr["PMVAST"].ToString());
                                                            oItem.vBCST = Funcoes.TratarValor(dr["ICMS_ST_BASE"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR_BASE"].ToString());

                                                            oItem.pICMSST = Funcoes.TratarValor(dr["ICMS_ST_ALIQUOTA"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR_ALIQUOTA"].ToString());
                                                            oItem.vICMSST = Funcoes.TratarValor(dr["ICMS_ST"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR"].ToString());

                                                            oItem.pRedBCST = Funcoes.TratarValor(dr["PREDBCST"].ToString());
                                                        }

                                                        if (Funcoes.TratarValor(dr["FECP_ST_ALIQUOTA"].ToString()) > 0)
                                                        {
                                                            oItem.vBCFCPST = Funcoes.TratarValor(dr["FECP_ST_BASE"].ToString());

                                                            oItem.pFCPST = Funcoes.TratarValor(dr["FECP_ST_ALIQUOTA"].ToString());

                                                            oItem.vFCPST = Funcoes.TratarValor(dr["FECP_ST_VALOR"].ToString());
                                                        }

                                                        if ((Funcoes.TratarValor(dr["ICMS_ZF"].ToString()) + Funcoes.TratarValor(dr["ICMS_DESONERADO"].ToString())) > 0)
                                                        {
                                                            oItem.vICMSDeson = Funcoes.TratarValor(dr["ICMS_ZF"].ToString()) + Funcoes.TratarValor(dr["ICMS_DESONERADO"].ToString());
                                                            oItem.motDesICMS = Funcoes.TratarByte(dr["ST_MOT_DESONERACAO"].ToString());   // 0 ou 9
                                                        }

                                                        break;
                                                    }

                                                // CSOSN "500" mirrors CST "60": retained ST under
                                                // the same condition, retained FCP, and effective
                                                // ICMS when ICMS_EFET_VALOR is above zero.
                                                case "500":           // Operacao com ST - Repasse                
                                                    {
                                                        if ((Funcoes.TratarValor(dr["ICMS_ST"].ToString()) > 0 && !String.IsNullOrEmpty(dr["PMVAST"].ToString())) || oNotaParametros.Indica_Operacao_Final == false)
                                                        {
                                                            oItem.vBCSTRet = Funcoes.TratarValor(dr["ICMS_ST_BASE"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR_BASE"].ToString()) + Funcoes.TratarValor(dr["ICMS_STA_BASE"].ToString()) + Funcoes.TratarValor(dr["ICMS_STAR_BASE"].ToString());

                                                            oItem.pST = Funcoes.TratarValor(dr["ICMS_STA_ALIQUOTA"].ToString()) + Funcoes.TratarValor(dr["FECP_STA_ALIQUOTA"].ToString()) + Funcoes.TratarValor(dr["ICMS_STAR_ALIQUOTA"].ToString()) + Funcoes.TratarValor(dr["FECP_STAR_ALIQUOTA"].ToString());

                                                            oItem.vICMSSubstituto = Funcoes.TratarValor(dr["ICMS_SUBSTITUTO"].ToString());

                                                            oItem.vICMSSTRet = Funcoes.TratarValor(dr["ICMS_ST"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR"].ToString()) + Funcoes.TratarValor(dr["ICMS_STA"].ToString()) + Funcoes.TratarValor(dr["ICMS_STAR"].ToString());
                                                        }

                                                        if ((Funcoes.TratarValor(dr["FECP_STA"].ToString()) + Funcoes.TratarValor(dr["FECP_STAR"].ToString())) > 0)
                                                        {
                                                            oItem.vBCFCPSTRet = Funcoes.TratarValor(dr["FECP_STA_BASE"].ToString()) + Funcoes.TratarValor(dr["FECP_STAR_BASE"].ToString());

                                                            oItem.pFCPSTRet = Funcoes.TratarValor(dr["FECP_STA_ALIQUOTA"].ToString()) + Funcoes.TratarValor(dr["FECP_STAR_ALIQUOTA"].ToString());

                                                            oItem.vFCPSTRet = Funcoes.TratarValor(dr["FECP_STA"].ToString()) + Funcoes.TratarValor(dr["FECP_STAR"].ToString());

                                                        }

                                                        if (Funcoes.TratarValor(dr["ICMS_EFET_VALOR"].ToString()) > 0)
                                                        {
                                                            oItem.pRedBCEfet = Funcoes.TratarValor(dr["PREDBCEFET"].ToString());
                                                            oItem.vBCEfet = Funcoes.TratarValor(dr["ICMS_EFET_BASE"].ToString());

                                                            oItem.pICMSEfet = Funcoes.TratarValor(dr["ICMS_EFET_ALIQUOTA"].ToString());
                                                            oItem.vICMSEfet = Funcoes.TratarValor(dr["ICMS_EFET_VALOR"].ToString());
                                                        }

                                                        break;
                                                    }

                                                // CSOSN "900" can carry own ICMS, ST, FCP ST and
                                                // credit together, each filled only when its own
                                                // amount or rate is above zero.
                                                case "900":          // Simples Nacional - Outros            
                                                    {
                                                        if (Funcoes.TratarValor(dr["ICMS"].ToString()) > 0)
                                                        {
                                                            oItem.modBC = 3; // Modalidade BC ICMS -> POS - Valor da operação

                                                            oItem.vBC = Funcoes.TratarValor(dr["ICMS_BASE"].ToString());
                                                            oItem.pRedBC = Funcoes.TratarValor(dr["PREDBC"].ToString());
                                                            oItem.pICMS = Funcoes.TratarValor(dr["ICMS_ALIQUOTA"].ToString());
                                                            oItem.vICMS = Funcoes.TratarValor(dr["ICMS"].ToString());
                                                        }

                                                        if ((Funcoes.TratarValor(dr["ICMS_ST"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR"].ToString())) > 0 && !String.IsNullOrEmpty(dr["PMVAST"].ToString()))
                                                        {
                                                            oItem.modBCST = 4; // Modalidade BC ICMS ST -> POS - Valor da operação

                                                            oItem.pMVAST = Funcoes.TratarValor(dr["PMVAST"].ToString());
                                                            oItem.vBCST = Funcoes.TratarValor(dr["ICMS_ST_BASE"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR_BASE"].ToString());

                                                            oItem.pICMSST = Funcoes.TratarValor(dr["ICMS_ST_ALIQUOTA"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR_ALIQUOTA"].ToString());
                                                            oItem.vICMSST = Funcoes.TratarValor(dr["ICMS_ST"].ToString()) + Funcoes.TratarValor(dr["ICMS_STR"].ToString());

                                                            oItem.pRedBCST = Funcoes.TratarValor(dr["PREDBCST"].ToString());
                                                        }

                                                        if (Funcoes.TratarValor(dr["FECP_ST_ALIQUOTA"].ToString()) > 0)
                                                        {
                                                            oItem.vBCFCPST = Funcoes.TratarValor(dr["FECP_ST_BASE"].ToString());

                                                            oItem.pFCPST = Funcoes.TratarValor(dr["FECP_ST_ALIQUOTA"].ToString());

                                                            oItem.vFCPST = Funcoes.TratarValor(dr["FECP_ST_VALOR"].ToString());
                                                        }

                                                        if (Funcoes.TratarValor(dr["ICMS_SN"].ToString()) > 0)
                                                        {
                                                            oItem.pCredSN = Funcoes.TratarValor(dr["ICMS_SN_ALIQUOTA"].ToString());
                                                            oItem.vCredICMSSN = Funcoes.TratarValor(dr["ICMS_SN"].ToString());
                                                        }

                                                        break;
                                                    }
                                            }
                                        }

                                        #endregion
                                    }

                                    #endregion

                                    #region "Tributação IPI"
                                    // Tributação do IPI

                                    if ((Funcoes.TratarValor(dr["ISS"].ToString()) + Funcoes.TratarValor(dr["ISS_R"].ToString())) == 0)
                                    {
                                        // Any string contains the empty string, so the Length test
                                        // is what keeps a blank CST_IPI out of this block. IPI is
                                        // read only for goods, and cEnq plus the cleared seal
                                        // fields are set for every accepted code.
                                        if ("00,01,02,03,04,05,49,50,51,52,53,54,55,99".Contains(dr["CST_IPI"].ToString().Trim()) && dr["CST_IPI"].ToString().Trim().Length > 0)
                                        {
                                            oItem.CNPJProd = null;
                                            oItem.cSelo = 0;
                                            oItem.qSelo = 0;
                                            oItem.cEnq = dr["CODIGO_ENQUADRAMENTO"].ToString().Trim();

                                            #region Trata TAG's CST
                                            // The CST is matched after Trim. The list tested above
                                            // and these cases hold the same codes, so every
                                            // accepted code lands in one case.
                                            switch (dr["CST_IPI"].ToString().Trim())
                                            {
                                                case "00":
                                                    {
                                                        // Without a tax-class code, the IPI is percentage
                                                        // based: pIPI and vBC_IPI come from IPI_ALIQUOTA and
                                                        // IPI_BASE, and the unit fields are zero. With a
                                                        // class code, the same two columns are read as unit
                                                        // quantity and unit value, and the percentage fields
                                                        // are zeroed.
                                                        if (String.IsNullOrEmpty(dr["CODIGO_CLASSE_TRIBUTACAO"].ToString()))
                                                        {
                                                            oItem.CST_IPI = dr["CST_IPI"].ToString().Trim();

                                                            oItem.pIPI = Funcoes.TratarValor(dr["IPI_ALIQUOTA"].ToString());
                                                            oItem.vBC_IPI = Funcoes.TratarValor(dr["IPI_BASE"].ToString());

                                                            oItem.qUnid_IPI = 0;
                                                            oItem.vUnid_IPI = 0;
                                                            oItem.vIPI = Funcoes.TratarValor(dr["IPI"].ToString());
                                                        }
                                                        else
                                                        {
                                                            // NT 2015/002
                                                            oItem.CST_IPI = dr["CST_IPI"].ToString().Trim();

                                                            // pIPI e vBC_IPI devem ser informados somente quando RPrcilha de álculo é percentual
                                                            oItem.pIPI = 0;
                                                            oItem.vBC_IPI = 0;
                                                            oItem.qUnid_IPI = Funcoes.TratarValor(dr["IPI_ALIQUOTA"].ToString());
                                                            oItem.vUnid_IPI = Funcoes.TratarValor(dr["IPI_BASE"].ToString());
                                                            oItem.vIPI = Funcoes.TratarValor(dr["IPI"].ToString());
                                                        }
                                                        break;
                                                    }
                                                // These CSTs store only the code; no IPI amounts are
                                                // copied.
                                                case "01":
                                                case "02":
                                                case "03":
                                                case "04":
                                                case "05":
                                                case "51":
                                                case "52":
                                                case "53":
                                                case "54":
                                                case "55":
                                                    {
                                                        oItem.CST_IPI = dr["CST_IPI"].ToString().Trim();
                                                        break;
                                                    }
                                                // CSTs "49", "50" and "99" follow the same
                                                // percentage-or-unit split as "00", keyed on
                                                // CODIGO_CLASSE_TRIBUTACAO.
                                                case "49":
                                                case "50":
                                                case "99":
                                                    {
                                                        if (String.IsNullOrEmpty(dr["CODIGO_CLASSE_TRIBUTACAO"].ToString()))
                                                        {

                                                            oItem.CST_IPI = dr["CST_IPI"].ToString().Trim();
                                                            oItem.pIPI = Funcoes.TratarValor(dr["IPI_ALIQUOTA"].ToString());
                                                            oItem.vBC_IPI = Funcoes.TratarValor(dr["IPI_BASE"].ToString());

                                                            oItem.qUnid_IPI = 0;
                                                            oItem.vUnid_IPI = 0;
                                                            oItem.vIPI = Funcoes.TratarValor(dr["IPI"].ToString());

                                                        }
                                                        else
                                                        {

                                                            oItem.CST_IPI = dr["CST_IPI"].ToString().Trim();

                                                            // NT 2015/002
                                                            // pIPI e vBC_IPI devem ser informados somente quando RPrcilha de álculo é percentual
                                                            oItem.pIPI = 0;
                                                            oItem.vBC_IPI = 0;

                                                            oItem.qUnid_IPI = Funcoes.TratarValor(dr["IPI_ALIQUOTA"].ToString());
                                                            oItem.vUnid_IPI = Funcoes.TratarValor(dr["IPI_BASE"].ToString());
                                                            oItem.vIPI = Funcoes.TratarValor(dr["IPI"].ToString());
                                                        }
                                                        break;
                                                    }
                                            }
                                            #endregion
                                        }
                                    }
                                    #endregion

                                    #region "GRUPO II"

                                    // Valor Imposto Importação
                                    if ((Funcoes.TratarValor(dr["ISS"].ToString()) + Funcoes.TratarValor(dr["ISS_R"].ToString())) == 0 && Funcoes.TratarValor(dr["I_IMPORT"].ToString()) >= 0 && oItem.CFOP.Substring(0, 1) == "3")
                                    {
                                        // The import-tax group is created only for goods whose
                                        // CFOP starts with "3" and whose I_IMPORT is zero or more.
                                        // It takes I_IMPORT_BASE and I_IMPORT, with zero passed in
                                        // the other two positions. Every other item gets Grupo_II
                                        // set to null.
                                        oItem.AddII(Funcoes.TratarValor(dr["I_IMPORT_BASE"].ToString()), 0, Funcoes.TratarValor(dr["I_IMPORT"].ToString()), 0);
                                    }
                                    else
                                    {
                                        oItem.Grupo_II = null;
                                    }

                                    #endregion

                                    #region "Issqn"
                                    // ISSQN is filled only for service items. Both branches below
                                    // write the same fields, so when ISS and ISS_R are both above
                                    // zero, the ISS_R branch runs second and its values are the
                                    // ones kept.
                                    if ((Funcoes.TratarValor(dr["ISS"].ToString()) + Funcoes.TratarValor(dr["ISS_R"].ToString())) > 0)
                                    {
                                        // Own ISS is copied from the ISS_BASE, ISS_ALIQUOTA and
                                        // ISS columns.
                                        if (Funcoes.TratarValor(dr["ISS"].ToString()) > 0)
                                        {
                                            oItem.vBC_ISSQN = Funcoes.TratarValor(dr["ISS_BASE"].ToString());
                                            oItem.vAliq_ISSQN = Funcoes.TratarValor(dr["ISS_ALIQUOTA"].ToString());
                                            oItem.vISSQN = Funcoes.TratarValor(dr["ISS"].ToString());
                                            oItem.cMunFG = null;

                                            // Without a delivery street, the generating
                                            // municipality is the note's cMun. With one, it is
                                            // cMunEntrega only when the delivery city name differs
                                            // from the note city name.
                                            if (string.IsNullOrEmpty(oNota.xLgrEntrega))
                                            {
                                                oItem.cMunFG = oNota.cMun;          // Nota.MUN_DEST                            
                                            }
                                            else
                                            {
                                                oItem.cMunFG = oNota.xMunEntrega != oNota.xMun ? oNota.cMunEntrega : oNota.cMun;
                                            }

                                            oItem.CListServ = dr["COD_SERVICO"].ToString();
                                            oItem.indISS_ISSQN = dr["CST_ISS"].ToString();
                                            // When the delivery UF is "EX", the fixed code 9999999
                                            // is used; otherwise the delivery municipality code.
                                            oItem.cMun_ISSQN = oNota.xUFEntrega == "EX" ? 9999999 : oNota.cMunEntrega;  // Nota.MUN_ENTREGA
                                            oItem.nProcesso_ISSQN = null;

                                            // The process number is copied only for CST_ISS "6" or
                                            // "7"; for every other code it stays null.
                                            if (dr["CST_ISS"].ToString() == "6")
                                            {
                                                oItem.nProcesso_ISSQN = dr["NUMERO_PROCESSO_ISS"].ToString();
                                            }
                                            if (dr["CST_ISS"].ToString() == "7")
                                            {
                                                oItem.nProcesso_ISSQN = dr["NUMERO_PROCESSO_ISS"].ToString();
                                            }

                                            // A zero incentive indicator is replaced by 2; any
                                            // non-zero value is kept as read.
                                            oItem.indIncentivo_ISSQN = Funcoes.TratarByte(dr["INDICADOR_INCENTIVO_ISS"].ToString()) != 0 ? Funcoes.TratarByte(dr["INDICADOR_INCENTIVO_ISS"].ToString()) : 2;   // Não |Sim

                                        }
                                        // Retained ISS uses the ISS_R columns and runs after the
                                        // own-ISS branch, overwriting its values when both are
                                        // present.
                                        if (Funcoes.TratarValor(dr["ISS_R"].ToString()) > 0)
                                        {
                                            oItem.vBC_ISSQN = Funcoes.TratarValor(dr["ISS_R_BASE"].ToString());
                                            oItem.vAliq_ISSQN = Funcoes.TratarValor(dr["ISS_R_ALIQUOTA"].ToString());
                                            oItem.vISSQN = Funcoes.TratarValor(dr["ISS_R"].ToString());
                                            oItem.cMunFG = null;

                                            if (string.IsNullOrEmpty(oNota.xLgrEntrega))
                                            {
                                                oItem.cMunFG = oNota.cMun;          // Nota.MUN_DEST                            
                                            }
                                            else
                                            {
                                                oItem.cMunFG = oNota.xMunEntrega != oNota.xMun ? oNota.cMunEntrega : oNota.cMun;
                                            }

                                            oItem.CListServ = dr["COD_SERVICO"].ToString();
                                            oItem.indISS_ISSQN = dr["CST_ISS"].ToString();
                                            oItem.cMun_ISSQN = oNota.xUFEntrega == "EX" ? 9999999 : oNota.cMunEntrega;  // Nota.MUN_ENTREGA
                                            oItem.nProcesso_ISSQN = null;

                                            if (dr["CST_ISS"].ToString() == "6")
                                            {
                                                oItem.nProcesso_ISSQN = dr["NUMERO_PROCESSO_ISS"].ToString().Trim();
                                            }
                                            if (dr["CST_ISS"].ToString().Trim() == "7")
                                            {
                                                oItem.nProcesso_ISSQN = dr["NUMERO_PROCESSO_ISS"].ToString().Trim();
                                            }

                                            oItem.indIncentivo_ISSQN = Funcoes.TratarByte(dr["INDICADOR_INCENTIVO_ISS"].ToString()) != 0 ? Funcoes.TratarByte(dr["INDICADOR_INCENTIVO_ISS"].ToString()) : 2;   // Não |Sim
                                        }
                                    }

                                    #endregion

                                    #region "Tributação PIS"

                                    // As with IPI, the Length test keeps a blank CST_PIS from
                                    // matching through the empty-string case of Contains. Every
                                    // code in the list stores CST_PIS before the switch, including
                                    // the ones that fill nothing else.
                                    if ("01,02,03,04,05,06,07,08,09,99,49,50,51,52,53,54,55,56,60,61,62,63,64,65,66,67,70,71,72,73,74,75,98".Contains(dr["CST_PIS"].ToString().Trim()) && dr["CST_PIS"].ToString().Trim().Length > 0)
                                    {
                                        oItem.CST_PIS = dr["CST_PIS"].ToString().Trim();

                                        switch (dr["CST_PIS"].ToString().Trim())
                                        {
                                            case "01":
                                            case "02":
                                                {
                                                    oItem.vBC_PIS = Funcoes.TratarValor(dr["PIS_BASE"].ToString());
                                                    oItem.pPIS = Funcoes.TratarValor(dr["PIS_ALIQUOTA"].ToString());
                                                    oItem.vPIS = Funcoes.TratarValor(dr["PIS"].ToString());
                                                    break;
                                                }
                                            // CST "03" is quantity based: the base and percentage
                                            // are zeroed, the base quantity is the commercial
                                            // quantity qCom, and PIS_ALIQUOTA is read as an amount
                                            // per unit.
                                            case "03":
                                                {
                                                    oItem.vBC_PIS = 0;
                                                    oItem.pPIS = 0;

                                                    oItem.qBCProd_PIS = oItem.qCom;
                                                    oItem.vAliqProd_PIS = Funcoes.TratarValor(dr["PIS_ALIQUOTA"].ToString());

                                                    oItem.vPIS = Funcoes.TratarValor(dr["PIS"].ToString());

                                                    break;

                                                }
                                            // CSTs "04" to "09" keep only the code, with no base,
                                            // rate or value.
                                            case "04":
                                            case "05":
                                            case "06":
                                            case "07":
                                            case "08":
                                            case "09":
                                                break;
                                            // The remaining codes copy base, rate and value
                                            // straight from the PIS columns, the same as "01" and
                                            // "02".
                                            case "49":
                                            case "50":
                                            case "51":
                                            case "52":
                                            case "53":
                                            case "54":
                                            case "55":
                                            case "56":
                                            case "60":
                                            case "61":
                                            case "62":
                                            case "63":
                                            case "64":
                                            case "65":
                                            case "66":
                                            case "67":
                                            case "70":
                                            case "71":
                                            case "72":
                                            case "73":
                                            case "74":
                                            case "75":
                                            case "98":
                                            case "99":
                                                {
                                                    oItem.vBC_PIS = Funcoes.TratarValor(dr["PIS_BASE"].ToString());
                                                    oItem.pPIS = Funcoes.TratarValor(dr["PIS_ALIQUOTA"].ToString());
                                                    oItem.vPIS = Funcoes.TratarValor(dr["PIS"].ToString());
                                                    break;
                                                }
                                        }
                                    }
                                    #endregion

                                    #region "Tributação COFINS"

                                    // COFINS follows exactly the PIS rules: same accepted codes,
                                    // the same blank-code guard and the same grouping of cases.
                                    if ("01,02,03,04,05,06,07,08,09,49,50,51,52,53,54,55,56,60,61,62,63,64,65,66,67,70,71,72,73,74,75,98,99".Contains(dr["CST_COFINS"].ToString().Trim()) && dr["CST_COFINS"].ToString().Trim().Length > 0)
                                    {
                                        oItem.CST_COF = dr["CST_COFINS"].ToString().Trim();

                                        switch (dr["CST_COFINS"].ToString().Trim())
                                        {
                                            case "01":
                                            case "02":
                                                {
                                                    oItem.vBC_COF = Funcoes.TratarValor(dr["COFINS_BASE"].ToString());
                                                    oItem.pCOFINS = Funcoes.TratarValor(dr["COFINS_ALIQUOTA"].ToString());
                                                    oItem.vCOFINS = Funcoes.TratarValor(dr["COFINS"].ToString());
                                                    break;
                                                }
                                            // CST "03" is quantity based, as for PIS: qBCProd_COF
                                            // takes qCom and the COFINS rate column becomes the
                                            // amount per unit.
                                            case "03":
                                                {
                                                    oItem.vBC_COF = 0;
                                                    oItem.pCOFINS = 0;
                                                    oItem.vCOFINS = Funcoes.TratarValor(dr["COFINS"].ToString());

                                                    oItem.qBCProd_COF = oItem.qCom;
                                                    oItem.vAliqProd_COF = Funcoes.TratarValor(dr["COFINS_ALIQUOTA"].ToString());
                                                    break;

                                                }
                                            // CSTs "04" to "09" keep only the code.
                                            case "04":
                                            case "05":
                                            case "06":
                                            case "07":
                                            case "08":
                                            case "09":
                                                break;
                                            case "49":
                                            case "50":
                                            case "51":
                                            case "52":
                                            case "53":
                                            case "54":
                                            case "55":
                                            case "56":
                                            case "60":
                                            case "61":
                                            case "62":
                                            case "63":
                                            case "64":
                                            case "65":
                                            case "66":
                                            case "67":
                                            case "70":
                                            case "71":
                                            case "72":
                                            case "73":
                                            case "74":
                                            case "75":
                                            case "98":
                                            case "99":
                                                {
                                                    oItem.vBC_COF = Funcoes.TratarValor(dr["COFINS_BASE"].ToString());
                                                    oItem.pCOFINS = Funcoes.TratarValor(dr["COFINS_ALIQUOTA"].ToString());
                                                    oItem.vCOFINS = Funcoes.TratarValor(dr["COFINS"].ToString());
                                                    break;
                                                }
                                        }
                                    }
                                    #endregion

                                    #region " Tributação (UF DEST)"
                                    // Verifica se operação é interestadual
                                    if (oNotaParametros.UF_Emitente != oNota.UF && oNota.idDest == 2 && oNota.indIEDest == 9 && oItem.CFOP.Substring(0, 1) == "6" && (Funcoes.TratarValor(dr["DICMS_BASE"].ToString()) > 0))
                                    {

                                        // This group is filled only when all five checks hold:
                                        // emitter UF differs from the note UF, idDest is 2,
                                        // indIEDest is 9, the CFOP starts with "6", and DICMS_BASE
                                        // is above zero.
                                        oItem.vBCUFDest = Funcoes.TratarValor(dr["DICMS_BASE"].ToString());      // Valor de Base de Cálculo do ICMS na UF de destino
                                        oItem.vBCFCPUFDest = Funcoes.TratarValor(dr["FECP_DEST_BASE"].ToString());    // Valor da Base de Cálculo da CIDE na UF de origem da prestação
                                        oItem.pFCPUFDest = Funcoes.TratarValor(dr["FECP_DEST_ALIQUOTA"].ToString());    // Percentual do ICMS relativo ao Fundo de Combata a Pobreza
                                        oItem.pICMSUFDest = Funcoes.TratarValor(dr["ICMS_DEST_ALIQUOTA"].ToString());   // Alíquota Interna da UF de destino
                                        oItem.pICMSInter = Funcoes.TratarValor(dr["ICMS_ALIQUOTA"].ToString());       // Alíquota Interestadual das UF Envolvidas
                                        oItem.pICMSInterPart = Funcoes.TratarValor(dr["PART_ICMS_DEST_ALIQUOTA"].ToString());    //  Percentual Provisório de Partilha entre os Estados
                                        oItem.vFCPUFDest = Funcoes.TratarValor(dr["FECP_DEST_VALOR"].ToString());     // Valor do ICMS relativo ao Fundo de Combata a Pobreza
                                        oItem.vICMSUFDest = Funcoes.TratarValor(dr["DICMS_DEST_VALOR"].ToString());       // Valor do ICMS de Partilha para UF de Destino 
                                        oItem.vICMSUFRemet = Funcoes.TratarValor(dr["DICMS_ORIG_VALOR"].ToString());      // Valor do ICMS de Partilha para UF do Remetente
                                    }
                                    #endregion

                                    #region "Tributação IPI Devolução"

                                    // When IPI_E is zero, the returned-IPI group is set to null.
                                    // When it is above zero, the group is filled only for a
                                    // Tipo_Operacao of "D" with finNFe 4; otherwise it is left
                                    // untouched.
                                    if (Funcoes.TratarValor(dr["IPI_E"].ToString()) > 0)
                                    {
                                        if (oNotaParametros.Tipo_Operacao == "D" && oNota.finNFe == 4)
                                        {
                                            oItem.itemImpostoDevol.vIPIDevol = Funcoes.TratarValor(dr["IPI_E"].ToString());

                                            // The item keys are passed untrimmed while the CFOP is
                                            // trimmed, since the ERP query compares @CFOP against
                                            // a fixed list of codes.
                                            decimal vPDevol = PegarPercentualIPIDevolucao(dr["ITEM_IMPRESSAO"].ToString(), dr["SUB_ITEM_TAMANHO"].ToString(), dr["CODIGO_FISCAL_OPERACAO"].ToString().Trim());
                                            // PegarPercentualIPIDevolucao returns 0 on failure and
                                            // flags only bErro, so the flag is checked before the
                                            // percentage is stored.
                                            if (bErro) return false;

                                            oItem.itemImpostoDevol.pDevol = vPDevol;
                                        }
                                    }
                                    else
                                    {
                                        oItem.itemImpostoDevol = null;
                                    }

                                    #endregion

                                    // The note total accumulates each item's vTotTrib. Nothing
                                    // here resets oNota.vTotTrib, so it must start at the value
                                    // the caller wants before this method runs.
                                    oNota.vTotTrib = oNota.vTotTrib + oItem.vTotTrib;

                                    oItem.STATUS = 0;

                                    // Adiciona o item na lista de itens
                                    oNota.ItemNFCeList.Add(oItem);

                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure while mapping a row lands here, for example a
                                // classification shorter than the Substring calls expect or a CFOP
                                // too short for its first character to be read.
                                bErro = true;
                                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")], " +
                                          " Erro não esperado: " + ex.Message;
                                return false;
                            }

                            // While End
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in opening the connection, building the command or executing the reader
                // land here.
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")], " +
                       " Erro não esperado: " + ex.Message;
                return false;
            }

            // True means the reader finished, not that items exist; a note with no rows also
            // returns true.
            return true;
        }

        #endregion

        #region Consulta DI

        /// <summary>
        /// Appends the import documents of one item to poItem.DIList, which must already exist. It
        /// returns false either when the item has no DI rows, with bErro untouched, or on an
        /// exception, with bErro set; the caller tells the two apart by bErro.
        /// </summary>
        public bool Nota_DI(ref Nota_Item poItem)
        {
            // Comentários no link abaixo (item 2)
            // ftp://ftp.fazenda.rj.gov.br/Treinamentos_NFe/Desafios_da_NT_2011_004/NFe_-_Manual_de_Orientacao_ao_Contribuinte_-_v5_08_-_2012-09-06.pdf
            query = @"SELECT RTRIM(W_DI_NFE.NUMERO_DI)																         AS  'nDI'
                             ,CONVERT(CHAR(10), W_DI_NFE.DATA_REGISTRO_DI, 21)                           AS  'dDI'
						     ,DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, W_DI_NFE.LOCAL_DESEMBARACO)  AS  'xLocDesemb'
							 ,W_DI_NFE.UF_DESEMBARACO                                                    AS  'UFDesemb'
							 ,CONVERT(CHAR(10), W_DI_NFE.DATA_DESEMBARACO, 21)                           AS  'dDesemb'
							 ,W_DI_NFE.TIPO_TRANSPORTE                                                   AS  'tpViaTransp'
							 ,W_DI_NFE.VALOR_AFRMM                                                       AS  'vAFRMM'
							 ,W_DI_NFE.TIPO_INTERMEDIO                                                   AS  'tpIntermedio'
							 ,CASE WHEN(W_DI_NFE.TIPO_INTERMEDIO= 2 OR W_DI_NFE.TIPO_INTERMEDIO= 3) THEN W_DI_NFE.CGC_ENCOMENDANTE_ADQUIRENTE ELSE NULL END  AS  'CNPJ'								
							 ,W_DI_NFE.UF_ENCOMENDANTE_ADQUIRENTE                                        AS  'UFTerceiro'
							 ,DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, W_DI_NFE.CODIGO_EXPORTADOR)  AS  'cExportador'
                        FROM W_DI_NFE (NoLock)
                       WHERE W_DI_NFE.ITEM_IMPRESSAO   = @ItemImpressao
                         AND W_DI_NFE.SUB_ITEM_TAMANHO = @SubItemTamanho
                         AND W_DI_NFE.NF_ENTRADA       = @NotaFiscal
                         AND W_DI_NFE.SERIE_NF_ENTRADA = @SerieNota
                         AND W_DI_NFE.NOME_CLIFOR      = @NomeCliFor";

            // The query is joined into one line the same way as in Nota_Itens, so the same spacing
            // and no-comment rules apply here.
            query = Regex.Replace(query, @"\n|\r|\t", string.Empty);

            try
            {
                using (SqlConnection cne = new SqlConnection(oParametros.ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, cne))
                    {
                        cne.Open();
                        cmd.CommandTimeout = 0;

                        AdicionarParametro(cmd, "@ItemImpressao", poItem.ITEM_IMPRESSAO);
                        AdicionarParametro(cmd, "@SubItemTamanho", poItem.SUB_ITEM_TAMANHO);
                        AdicionarParametro(cmd, "@NotaFiscal", oParametros.NotaFiscal);
                        AdicionarParametro(cmd, "@SerieNota", oParametros.SerieNota);
                        // The DI is looked up by oNotaParametros.Nome_CliFor, not by the branch
                        // name used for the item query.
                        AdicionarParametro(cmd, "@NomeCliFor", oNotaParametros.Nome_CliFor);

                        SqlDataReader dr = cmd.ExecuteReader();
                        if (dr.HasRows)
                        {
                            while (dr.Read())
                            {
                                Nota_Item_DI oDI = new Nota_Item_DI();

                                // Every column is passed as text, so NULLs arrive as empty
                                // strings. Parsing and validating them is left to AddDI, whose
                                // result decides whether the DI is kept.
                                bool b = oDI.AddDI(dr["nDI"].ToString(), dr["dDI"].ToString(), dr["xLocDesemb"].ToString(),
                                                   dr["UFDesemb"].ToString(), dr["dDesemb"].ToString(), dr["tpViaTransp"].ToString(),
                                                   dr["vAFRMM"].ToString(), dr["tpIntermedio"].ToString(), dr["CNPJ"].ToString(),
                                                   dr["UFTerceiro"].ToString(), dr["cExportador"].ToString());

                                // A DI that AddDI rejects is skipped silently; the method still
                                // returns true once the loop ends.
                                if (b)
                                {
                                    // Adiciona item na lista de DI
                                    poItem.DIList.Add(oDI);
                                }

                                // While End
                            }

                        }
                        else
                        {
                            // Não existe DI para esse item
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception, DIs added before the failure stay in poItem.DIList.
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")], " +
                         " Erro não esperado: " + ex.Message;
                return false;
            }

            return true;
        }

        #endregion

        #region Consulta ADI

        /// <summary>
        /// For each DI already in poItem.DIList, appends its additions to that DI's adiList, so
        /// Nota_DI has to run first. An empty DIList makes this return true without touching the
        /// database.
        /// </summary>
        public bool Nota_ADI(ref Nota_Item poItem)
        {

            // Each DI gets its own query and its own connection. Because query is rebuilt inside
            // the loop, the field ends up holding the text of the last DI.
            foreach (Nota_Item_DI oDI in poItem.DIList)
            {
                // Comentários no link abaixo (item 2)
                // ftp://ftp.fazenda.rj.gov.br/Treinamentos_NFe/Desafios_da_NT_2011_004/NFe_-_Manual_de_Orientacao_ao_Contribuinte_-_v5_08_-_2012-09-06.pdf
                query = @"SELECT W_ADICAO_DI_NFE.NUMERO_DA_ADICAO                              AS  'nAdicao'
                                 ,W_ADICAO_DI_NFE.ID_ITEM                                       AS  'nSeqAdic'
							     ,DBO.FX_REPLACE_CARACTER_ESPECIAL_NFE(DEFAULT, W_ADICAO_DI_NFE.FABRICANTE_ESTRANGEIRO) AS 'cFabricante'
							     ,CASE WHEN W_ADICAO_DI_NFE.DESCONTO_ITEM = 0 OR W_ADICAO_DI_NFE.DESCONTO_ITEM IS NULL THEN NULL ELSE CONVERT(NUMERIC(15, 2), W_ADICAO_DI_NFE.DESCONTO_ITEM) END AS 'vDescDI'
						         ,W_ADICAO_DI_NFE.NUMERO_DRAWBACK AS 'nDraw'
				             FROM W_ADICAO_DI_NFE (NoLock)
                            WHERE W_ADICAO_DI_NFE.NF_ENTRADA       = @NotaFiscal
                              AND W_ADICAO_DI_NFE.SERIE_NF_ENTRADA = @SerieNota
                              AND W_ADICAO_DI_NFE.ITEM_IMPRESSAO   = @ItemImpressao
                              AND W_ADICAO_DI_NFE.SUB_ITEM_TAMANHO = @SubItemTamanho
                              AND W_ADICAO_DI_NFE.NUMERO_DI        = @NumeroDI";

                query = Regex.Replace(query, @"\n|\r|\t", string.Empty);
                try
                {
                    using (SqlConnection cne = new SqlConnection(oParametros.ConnectionString))
                    {
                        using (SqlCommand cmd = new SqlCommand(query, cne))
                        {
                            cne.Open();
                            cmd.CommandTimeout = 0;

                            AdicionarParametro(cmd, "@NotaFiscal", oParametros.NotaFiscal);
                            AdicionarParametro(cmd, "@SerieNota", oParametros.SerieNota);
                            AdicionarParametro(cmd, "@ItemImpressao", poItem.ITEM_IMPRESSAO);
                            AdicionarParametro(cmd, "@SubItemTamanho", poItem.SUB_ITEM_TAMANHO);
                            // The DI number comes from the already loaded DI, tying each addition
                            // back to the DI it belongs to.
                            AdicionarParametro(cmd, "@NumeroDI", oDI.nDI);

                            SqlDataReader dr = cmd.ExecuteReader();
                            // A DI with no addition rows simply keeps an empty adiList, and the
                            // loop moves on to the next DI.
                            if (dr.HasRows)
                            {
                                while (dr.Read())
                                {
                                    Nota_Item_ADI oADI = new Nota_Item_ADI();

                                    // The query turns a zero or NULL discount into NULL, so
                                    // vDescDI reaches TratarValor as an empty string. What that
                                    // yields is up to TratarValor.
                                    oADI.Add(dr["nAdicao"].ToString(), Funcoes.TratarInt(dr["nSeqAdic"].ToString()), dr["cFabricante"].ToString(),
                                            Funcoes.TratarValor(dr["vDescDI"].ToString()), Funcoes.TratarInt(dr["nDraw"].ToString()));

                                    // Adiciona ADI na lista de DI
                                    oDI.adiList.Add(oADI);
                                    // While End
                                }

                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception stops the loop at the failing DI. Additions already stored for
                    // earlier DIs remain in place.
                    bErro = true;
                    Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")], " +
                             "Erro não esperado: " + ex.Message;
                    return false;
                }

            }

            return true;
        }

        #endregion

        #region Consulta Dados Exportação

        /// <summary>
        /// Looks up the foreign tax unit and conversion factor for an NCM and returns them as
        /// "UNIT|factor". It returns empty text for any TipoApp other than ERP, null when no row
        /// matches, and empty text with bErro set on failure.
        /// </summary>
        public string PegarNCMExportacao(string pNCM)
        {
            if (oParametros.TipoApp != "ERP") return "";

            string pRetorno = string.Empty;

            // The NCM is joined through its tax-unit link to the unit abbreviation and to the
            // conversion factor. The two trimmed values are concatenated with '|' in SQL, so the
            // caller receives a single string.
            query = @"     SELECT LTRIM(RTRIM(C.UNIDADE_TRIBUTARIA_ABREVIATURA)) + '|' + RTRIM(LTRIM(D.FATOR_CONVERSAO_UNIDADE)) 
						      FROM LCF_LX_NCM AS A (NOLOCK)
				        INNER JOIN UNIDADES_TRIBUTARIA_NCM AS B (NOLOCK) 
							    ON A.ID_NCM = B.ID_NCM
					     INNER JOIN UNIDADES_TRIBUTARIA_EXTERIOR AS C (NOLOCK)
							    ON B.ID_UNIDADE_TRIBUTARIA = C.ID_UNIDADE_TRIBUTARIA
                        INNER JOIN UNIDADES_CONVERSOES_TRIBUTARIA AS D (NOLOCK)
                                ON B.ID_UNIDADE_TRIBUTARIA = D.ID_UNIDADE_TRIBUTARIA
                             WHERE A.COD_NCM = @NCM";

            query = Regex.Replace(query, @"\n|\r|\t", string.Empty);

            try
            {
                using (SqlConnection cne = new SqlConnection(oParametros.ConnectionString))
                {
                    cne.Open();

                    SqlCommand cmd = new SqlCommand(query, cne);
                    cmd.CommandTimeout = 0;

                    AdicionarParametro(cmd, "@NCM", pNCM);

                    // ExecuteScalar returns the first column of the first row, or null when there
                    // is none. The query has no ORDER BY, so when an NCM has several conversions,
                    // which one comes first is up to the server.
                    pRetorno = (string)cmd.ExecuteScalar();
                }

            }
            catch (Exception ex)
            {
                // The failure is recorded but not rethrown; the caller sees pRetorno still at
                // empty text and must check bErro.
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")], " +
                           "Erro não esperado: " + ex.Message;
            }

            return pRetorno;
        }

        /// <summary>
        /// Returns up to eight NVE codes of one item joined by single spaces. It returns null when
        /// the item has none or on failure, and an empty string when rows exist but every code is
        /// blank.
        /// </summary>
        public string PegarNVE(string pItem_Impressao, string pSub_Item_Tamanho)
        {
            // For ERP, the codes are matched by entry note, series, client/supplier and item key.
            if (oParametros.TipoApp == "ERP")
            {
                query = @"Select TOP 8  RTRIM(LTRIM(NFE_ITENS_NVE.NVE)) AS 'NVE'
                         From W_IMPRESSAO_NFE_ITENS_NVE AS NFE_ITENS_NVE (NOLOCK)	 
				        Where NFE_ITENS_NVE.NF_ENTRADA        = @NotaFiscal
					      And NFE_ITENS_NVE.SERIE_NF_ENTRADA  = @SerieNota
                          And NFE_ITENS_NVE.NOME_CLIFOR       = @NomeCliFor
					      And NFE_ITENS_NVE.ITEM_IMPRESSAO    = @ItemImpressao
					      And NFE_ITENS_NVE.SUB_ITEM_TAMANHO  = @SubItemTamanho";
            }

            // For POS, the codes are matched by note number, series and item key only. The
            // @NomeCliFor parameter is still added below, and SQL Server accepts it even though
            // this text never references it.
            if (oParametros.TipoApp == "POS")
            {
                query = @"Select TOP 8  RTRIM(LTRIM(NFE_ITENS_NVE.NVE)) AS 'NVE'
                         From W_IMPRESSAO_NFE_ITENS_NVE AS NFE_ITENS_NVE (NOLOCK)
				        Where NFE_ITENS_NVE.NF_NUMERO        = @NotaFiscal
					      And NFE_ITENS_NVE.SERIE_NF         = @SerieNota
					      And NFE_ITENS_NVE.ITEM_IMPRESSAO   = @ItemImpressao
					      And NFE_ITENS_NVE.SUB_ITEM_TAMANHO = @SubItemTamanho";
            }

            query = Regex.Replace(query, @"\n|\r|\t", string.Empty);

            string pRetorno = "";
            try
            {
                using (SqlConnection cne = new SqlConnection(oParametros.ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, cne))
                    {
                        cne.Open();
                        cmd.CommandTimeout = 0;

                        AdicionarParametro(cmd, "@NotaFiscal", oParametros.NotaFiscal);
                        AdicionarParametro(cmd, "@SerieNota", oParametros.SerieNota);
                        // The ERP variant filters the client/supplier by CliFor_FilialNota, not by
                        // the Nome_CliFor used elsewhere in this class.
                        AdicionarParametro(cmd, "@NomeCliFor", oNotaParametros.CliFor_FilialNota);
                        AdicionarParametro(cmd, "@ItemImpressao", pItem_Impressao);
                        AdicionarParametro(cmd, "@SubItemTamanho", pSub_Item_Tamanho);

                        SqlDataReader dr = cmd.ExecuteReader();
                        if (dr.HasRows)
                        {
                            while (dr.Read())
                            {
                                // Blank codes are skipped, and a space is added only between two
                                // kept codes. For example, rows "AA0001", NULL and "AB0002" give
                                // "AA0001 AB0002".
                                if (!string.IsNullOrEmpty(dr["NVE"].ToString()))
                                {
                                    if (pRetorno.Length > 0) pRetorno += " ";
                                    pRetorno += dr["NVE"].ToString().Trim();
                                }
                            }

                        }
                        else
                        {
                            // With no rows, null is returned rather than an empty string, so
                            // Nota_Itens assigns null to oItem.NVE.
                            return null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")], " +
                         " Erro não esperado: " + ex.Message;

                // Se deu erro, não deve retornar nada
                return null;
            }

            return pRetorno;
        }

        #endregion

        #region Consulta Armamento

        /// <summary>
        /// Fills poItem.arma with the weapon rows of the note. The list must already exist; when no
        /// rows match, it is replaced by null and the method returns false without setting bErro.
        /// </summary>
        public bool Nota_Arma(ref Nota_Item poItem)
        {
            // The branch used as a filter depends on the document type: for Tipo_Doc "E" it is
            // CliFor_FilialNota, for every other value the note's own branch name.
            string vFilial;

            // Filial da NOTA
            if (oNotaParametros.Tipo_Doc == "E")
            {
                vFilial = oNotaParametros.CliFor_FilialNota;
            }
            else
            {
                vFilial = oParametros.NomeFilial;
            }

            // Pega as informações de Armamento
            query = @"Select  TIPO_ARMA 
                              ,NUMERO_SERIE 
                              ,NUMERO_SERIE_CANO
                              ,DESCRICAO_ARMA
                         From W_ARMA_NFE (NoLock)
                        Where W_ARMA_NFE.NF                   = @NotaFiscal
                          And W_ARMA_NFE.SERIE                = @SerieNota
                          And W_ARMA_NFE.FILIAL               = @Filial
                          And W_ARMA_NFE.ORIGEM_ENTRADA_SAIDA = @TipoDoc ";

            query = Regex.Replace(query, @"\n|\r|\t", string.Empty);
            try
            {
                using (SqlConnection cne = new SqlConnection(oParametros.ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, cne))
                    {
                        cne.Open();
                        cmd.CommandTimeout = 0;

                        AdicionarParametro(cmd, "@NotaFiscal", oParametros.NotaFiscal);
                        AdicionarParametro(cmd, "@SerieNota", oParametros.SerieNota);
                        AdicionarParametro(cmd, "@Filial", vFilial);
                        // Tipo_Doc doubles as the origin filter, so entry and exit documents with
                        // the same number and series do not mix.
                        AdicionarParametro(cmd, "@TipoDoc", oNotaParametros.Tipo_Doc);

                        SqlDataReader dr = cmd.ExecuteReader();
                        if (dr.HasRows)
                        {
                            while (dr.Read())
                            {
                                // Rows are matched by note, series, branch and origin, not by item
                                // key, so each call appends every weapon row of the note to the
                                // given item.
                                Nota_Item_Arma oArma = new Nota_Item_Arma();
                                oArma.Add(dr["TIPO_ARMA"].ToString(), dr["NUMERO_SERIE"].ToString(), dr["NUMERO_SERIE_CANO"].ToString(), dr["DESCRICAO_ARMA"].ToString());

                                poItem.arma.Add(oArma);

                            }
                        }
                        else
                        {
                            poItem.arma = null;
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")], " +
                         " Erro não esperado: " + ex.Message;
                return false;
            }

            return true;
        }

        #endregion

        #region Consulata IPI Devolvido

        /// <summary>
        /// Returns the percentage of the original quantity that the item's return covers. The
        /// result is read as text, dot swapped for comma and parsed by TratarValor. It is 0 when
        /// the query fails, with bErro set.
        /// </summary>
        public Decimal PegarPercentualIPIDevolucao(string pItem_Impressao, string pSub_Item_Tamanho, string pCodigo_Fiscal_Operacao = "")
        {
            decimal vRetorno = 0;
            if (oParametros.TipoApp == "POS")
            {
                // POS follows the store exchange back to the original sale and divides the
                // returned quantity by the quantity sold on that sale's note item. If either sum
                // is NULL the result is 100.00; otherwise the ratio is rounded to NUMERIC(3,2) and
                // multiplied by 100, so 2 of 4 units gives 50.00.
                query = @"SELECT LTRIM(pDevol) 
                                          FROM (     SELECT CASE WHEN    SUM(A.QTDE_ITEM) IS NULL
                                                                      OR SUM(H.QTDE_ITEM) IS NULL
                                                                 THEN 100.00 
                                                                 ELSE CONVERT(NUMERIC(3, 2), (SUM(A.QTDE_ITEM) / SUM(H.QTDE_ITEM))) * 100 
                                                             END AS 'pDevol'
                                                       FROM W_IMPRESSAO_NFE_ITENS  AS A (NOLOCK)
                                                 INNER JOIN FILIAIS AS B (NOLOCK)
                                                         ON A.FILIAL = B.FILIAL
                                                 INNER JOIN LOJA_VENDA_PGTO AS C (NOLOCK)
                                                         ON A.NF         = C.NUMERO_FISCAL_TROCA
                                                        AND A.SERIE_NF   = C.SERIE_NF_ENTRADA
                                                        AND B.COD_FILIAL = C.CODIGO_FILIAL
                                                 INNER JOIN LOJA_VENDA AS D (NOLOCK)
                                                         ON C.LANCAMENTO_CAIXA = D.LANCAMENTO_CAIXA
                                                        AND C.CODIGO_FILIAL    = D.CODIGO_FILIAL
                                                CROSS APPLY(
                                                               SELECT TOP 1
                                                                      TRO.CODIGO_FILIAL
                                                                     ,TRO.TICKET
                                                                     ,TRO.CODIGO_FILIAL_ORIGEM
                                                                     ,TRO.TICKET_ORIGEM
                                                                     ,TRO.DATA_VENDA_ORIGEM
                                                                 FROM LOJA_VENDA_TROCA_ORIGEM AS TRO (NOLOCK)
                                                                WHERE TRO.CODIGO_FILIAL = D.CODIGO_FILIAL
                                                                  AND TRO.TICKET        = D.TICKET
                                                                  AND TRO.DATA_VENDA    = D.DATA_VENDA
                                                            ) E
                                                 INNER JOIN LOJA_VENDA AS F (NOLOCK)
                                                         ON E.TICKET_ORIGEM        = F.TICKET
                                                        AND E.CODIGO_FILIAL_ORIGEM = F.CODIGO_FILIAL
                                                        AND F.DATA_VENDA           = E.DATA_VENDA_ORIGEM
                                                 INNER JOIN LOJA_VENDA_PGTO AS G (NOLOCK)
                                                         ON F.LANCAMENTO_CAIXA = G.LANCAMENTO_CAIXA
                                                        AND F.CODIGO_FILIAL    = G.CODIGO_FILIAL
                                                        AND F.TERMINAL         = G.TERMINAL
                                                 INNER JOIN LOJA_NOTA_FISCAL_ITEM AS H (NOLOCK)
                                                         ON A.NF            = H.NF_NUMERO
                                                        AND A.SERIE_NF      = H.SERIE_NF
                                                        AND G.CODIGO_FILIAL = H.CODIGO_FILIAL
                                                        AND A.CODIGO_ITEM   = H.CODIGO_ITEM
                                                        AND A.ITEM_NFE      = H.ITEM_NFE
                                                      WHERE A.NOME_CLIFOR      = @NomeCliFor 
                                                        AND A.ITEM_IMPRESSAO   = @ItemImpressao
                                                        AND A.SUB_ITEM_TAMANHO = @SubItemTamanho
                                                        AND A.NF               = @NotaFiscal
                                                        AND A.SERIE_NF         = @SerieNota
                                            ) IPI_DEVOLUCAO";

                query = Regex.Replace(query, @"\n|\r|\t", string.Empty);
            }
            else
            {
                // ERP stacks several SELECTs with UNION, covering returns linked through
                // entry-return rows, returns summed per entry item, referenced loose notes and
                // related items (both 0.00), entries with no return link under the listed CFOPs
                // (100.00), and store exchanges. UNION drops duplicate values, and with no ORDER
                // BY the first row returned is the one ExecuteScalar uses.
                query = @"Select Ltrim(pDevol) 
                                          From (      Select       IsNull(Convert(Numeric(3,2),(Sum(B.QTDE_DEVOLVIDA)/Sum(C.QTDE_ITEM)))*100,0) As 'pDevol' 
                                                              From W_IMPRESSAO_NFE_ITENS  As A (Nolock)

                                                              Join FATURAMENTO_ENTRADA_DEVOLUCAO As B (Nolock)
                                                                On A.NF               = B.NF_SAIDA
                                                               And A.SERIE_NF         = B.SERIE_NF
                                                               And A.FILIAL           = B.FILIAL
                                                               And A.ITEM_IMPRESSAO   = B.ITEM_IMPRESSAO_SAIDA
                                                               And A.SUB_ITEM_TAMANHO = B.SUB_ITEM_SAIDA

                                                              Join ENTRADAS_ITEM As C (Nolock)
                                                                On C.NF_ENTRADA       = B.NF_ENTRADA
                                                               And C.SERIE_NF_ENTRADA = B.SERIE_NF_ENTRADA
                                                               And C.NOME_CLIFOR      = B.NOME_CLIFOR
                                                               And C.ITEM_IMPRESSAO   = B.ITEM_IMPRESSAO_ENTRADA
                                                               And C.SUB_ITEM_TAMANHO = B.SUB_ITEM_ENTRADA

                                                            Where A.NOME_CLIFOR      = @NomeCliFor
                                                              And A.ITEM_IMPRESSAO   = @ItemImpressao
                                                              And A.SUB_ITEM_TAMANHO = @SubItemTamanho
                                                              And A.NF               = @NotaFiscal
                                                              And A.SERIE_NF         = @SerieNota

                                                            Union 
                                                            Select IsNull(Convert(Numeric(3,2),(Sum(B.QTDE_DEVOLVIDA)/Sum(B.QTDE_ITEM)))*100,0) As 'pDevol'
                                                              From   W_IMPRESSAO_NFE_ITENS  As A (Nolock)
                                                              Join    (    Select FED.NOME_CLIFOR 
                                                                                 ,FED.NF_ENTRADA 
                                                                                 , FED.SERIE_NF_ENTRADA 
                                                                                 , FED.ITEM_IMPRESSAO_ENTRADA 
                                                                                 , FED.SUB_ITEM_ENTRADA
                                                                                 , Sum(FED.QTDE_DEVOLVIDA) As QTDE_DEVOLVIDA 
                                                                                 , Sum(FI.QTDE_ITEM) As QTDE_ITEM 
                                                                             From FATURAMENTO_ENTRADA_DEVOLUCAO As FED (Nolock)
                                                                             Join FATURAMENTO_ITEM As FI (Nolock)
                                                                               On FED.FILIAL               = FI.FILIAL 
                                                                              And FED.NF_SAIDA             = FI.NF_SAIDA 
                                                                              And FED.SERIE_NF             = FI.SERIE_NF 
                                                                              And FED.SUB_ITEM_SAIDA       = FI.SUB_ITEM_TAMANHO 
                                                                              And FED.ITEM_IMPRESSAO_SAIDA = FI.ITEM_IMPRESSAO 
                                                                         Group By FED.NOME_CLIFOR
                                                                                 ,FED.NF_ENTRADA 
                                                                                 ,FED.SERIE_NF_ENTRADA
                                                                                 ,FED.ITEM_IMPRESSAO_ENTRADA
                                                                                 ,FED.SUB_ITEM_ENTRADA
                                                                        ) As B
                                                                  On A.NF               = B.NF_ENTRADA
                                                                 And A.SERIE_NF         = B.SERIE_NF_ENTRADA
                                                                 And A.NOME_CLIFOR      = B.NOME_CLIFOR
                                                                 And A.ITEM_IMPRESSAO   = B.ITEM_IMPRESSAO_ENTRADA
                                                                 And A.SUB_ITEM_TAMANHO = B.SUB_ITEM_ENTRADA
                                                            Where A.NOME_CLIFOR      = @NomeCliFor
                                                              And A.ITEM_IMPRESSAO   = @ItemImpressao
                                                              And A.SUB_ITEM_TAMANHO = @SubItemTamanho
                                                              And A.NF               = @NotaFiscal
                                                              And A.SERIE_NF         = @SerieNota
 
                                                           Union
                                                            Select 0.00 As 'pDevol'
                                                              From ENTRADAS_NF_AVULSA_REFERENCIADA (Nolock)
                                                             Where NF_ENTRADA       = @NotaFiscal
                                                               And SERIE_NF_ENTRADA = @SerieNota
                                                               And NOME_CLIFOR      = @NomeCliFor
 
                                                           Union
                                                            Select 0.00 As 'pDevol'
                                                              From FATURAMENTO_NF_AVULSA_REFERENCIADA (Nolock)
                                                             Where NF_SAIDA = @NotaFiscal
                                                               And SERIE_NF = @SerieNota
                                                               And FILIAL   = @NomeFilial
                                                           
                                                           Union
                                                            Select Top 1 0.00 As 'pDevol'
                                                              From FATURAMENTO_ITEM_RELACIONADO (Nolock)
                                                             Where NF_SAIDA = @NotaFiscal
                                                               And SERIE_NF = @SerieNota
                                                               And FILIAL   = @NomeFilial

                                                            Union
                                                                   Select 100.00 As 'pDevol'
                                                                     From ENTRADAS_ITEM (Nolock)
                                                                Left Join FATURAMENTO_ENTRADA_DEVOLUCAO (Nolock)
                                                                       On ENTRADAS_ITEM.NF_ENTRADA       = FATURAMENTO_ENTRADA_DEVOLUCAO.NF_ENTRADA
                                                                      And ENTRADAS_ITEM.SERIE_NF_ENTRADA = FATURAMENTO_ENTRADA_DEVOLUCAO.SERIE_NF_ENTRADA
                                                                      And ENTRADAS_ITEM.NOME_CLIFOR      = FATURAMENTO_ENTRADA_DEVOLUCAO.NOME_CLIFOR
                                                                      And ENTRADAS_ITEM.ITEM_IMPRESSAO   = FATURAMENTO_ENTRADA_DEVOLUCAO.ITEM_IMPRESSAO_ENTRADA
                                                                      And ENTRADAS_ITEM.SUB_ITEM_TAMANHO = FATURAMENTO_ENTRADA_DEVOLUCAO.SUB_ITEM_ENTRADA
                                                               Where ENTRADAS_ITEM.NF_ENTRADA        = @NotaFiscal
                                                                 And ENTRADAS_ITEM.SERIE_NF_ENTRADA  = @SerieNota
                                                                 And ENTRADAS_ITEM.NOME_CLIFOR       = @NomeCliFor
                                                                 And ENTRADAS_ITEM.ITEM_IMPRESSAO    = @ItemImpressao
                                                                 And ENTRADAS_ITEM.SUB_ITEM_TAMANHO  = @SubItemTamanho
                                                                 And FATURAMENTO_ENTRADA_DEVOLUCAO.NF_ENTRADA IS NULL 
                                                                 And @CFOP In ('1201','1202','1410','1411','5921','6921')
                                                                 And Not Exists (    Select Top 1 *
                                                                                       From ENTRADAS_NF_AVULSA_REFERENCIADA (Nolock)
                                                                                      Where NF_ENTRADA       = @NotaFiscal
                                                                                        And SERIE_NF_ENTRADA = @SerieNota
                                                                                        And NOME_CLIFOR      = @NomeCliFor
                                                                                 )
                                                            Union
                                                                 Select IsNull(Convert(Numeric(3,2), (Sum(A.QTDE_ITEM)/Sum(H.QTDE_ITEM))) * 100,0) As 'pDevol'
                                                                   From W_IMPRESSAO_NFE_ITENS A (Nolock)
                                                             Inner Join FILIAIS B (Nolock)
                                                                     On A.FILIAL = B.FILIAL
                                                             Inner Join LOJAS_VAREJO LV (Nolock)
                                                                     On B.FILIAL = LV.FILIAL 
                                                             Inner Join LOJA_VENDA_PGTO C (Nolock)
                                                                     On A.NF             = C.NUMERO_FISCAL_TROCA 
                                                                    And A.SERIE_NF       = C.SERIE_NF_ENTRADA 
                                                                    And LV.CODIGO_FILIAL = C.CODIGO_FILIAL
                                                             Inner Join LOJA_VENDA D (Nolock)
                                                                     On C.LANCAMENTO_CAIXA = D.LANCAMENTO_CAIXA 
                                                                    And C.CODIGO_FILIAL    = D.CODIGO_FILIAL
                                                             Cross Apply (Select Distinct TRO.CODIGO_FILIAL
                                                                                        , TRO.TICKET
                                                                                        , TRO.CODIGO_FILIAL_ORIGEM
                                                                                        , TRO.TICKET_ORIGEM
                                                                                        , TRO.DATA_VENDA_ORIGEM
                                                                            From LOJA_VENDA_TROCA_ORIGEM TRO (Nolock)
                                                                           Where TRO.CODIGO_FILIAL = D.CODIGO_FILIAL 
                                                                             And TRO.TICKET        = D.TICKET 
                                                                             And TRO.DATA_VENDA    = D.DATA_VENDA 
                                                                            ) E
                                                             Inner Join LOJA_VENDA F (Nolock)
                                                                     On E.TICKET_ORIGEM        = F.TICKET 
                                                                    And E.CODIGO_FILIAL_ORIGEM = F.CODIGO_FILIAL  
                                                                    And F.DATA_VENDA           = E.DATA_VENDA_ORIGEM
                                                             Inner Join LOJA_VENDA_PGTO G (Nolock)
                                                                     On F.LANCAMENTO_CAIXA = G.LANCAMENTO_CAIXA 
                                                                    And F.CODIGO_FILIAL    = G.CODIGO_FILIAL
                                                             Inner Join LOJA_NOTA_FISCAL_ITEM H (Nolock)
                                                                     On G.NUMERO_FISCAL_VENDA = H.NF_NUMERO 
                                                                    And G.SERIE_NF_SAIDA      = H.SERIE_NF 
                                                                    And G.CODIGO_FILIAL       = H.CODIGO_FILIAL
                                                                    And A.CODIGO_ITEM         = H.CODIGO_ITEM
                                                                  
                                                                  Where A.NOME_CLIFOR      = @NomeCliFor
                                                                    And A.ITEM_IMPRESSAO   = @ItemImpressao
                                                                    And A.SUB_ITEM_TAMANHO = @SubItemTamanho
                                                                    And A.NF               = @NotaFiscal
                                                                    And A.SERIE_NF         = @SerieNota
                                            ) IPI_DEVOLUCAO";

                query = Regex.Replace(query, @"\n|\r|\t", string.Empty);
            }


            try
            {
                using (SqlConnection cne = new SqlConnection(oParametros.ConnectionString))
                {
                    cne.Open();

                    SqlCommand cmd = new SqlCommand(query, cne);
                    cmd.CommandTimeout = 0;

                    // The same seven parameters are added for both variants. The POS text uses
                    // neither @NomeFilial nor @CFOP, and SQL Server ignores parameters that the
                    // statement does not reference.
                    AdicionarParametro(cmd, "@NomeCliFor", oNotaParametros.Nome_CliFor);
                    AdicionarParametro(cmd, "@ItemImpressao", pItem_Impressao);
                    AdicionarParametro(cmd, "@SubItemTamanho", pSub_Item_Tamanho);
                    AdicionarParametro(cmd, "@NotaFiscal", oParametros.NotaFiscal);
                    AdicionarParametro(cmd, "@SerieNota", oParametros.SerieNota);
                    AdicionarParametro(cmd, "@NomeFilial", oParametros.NomeFilial);
                    AdicionarParametro(cmd, "@CFOP", pCodigo_Fiscal_Operacao);

                    // The outer LTRIM turns the numeric pDevol into text, which is what lets the
                    // result be cast to string.
                    string strsql = (string)cmd.ExecuteScalar();

                    // A result such as "50.00" becomes "50,00" before TratarValor parses it, the
                    // same dot-to-comma step used for the export factor.
                    vRetorno = Funcoes.TratarValor(strsql.Replace(".", ","));
                }
            }
            catch (Exception ex)
            {
                // Because vRetorno is assigned only after a successful read, any failure returns 0
                // and leaves the error in bErro and Retorno.
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")], " +
                          " Erro não esperado: " + ex.Message;
            }

            return vRetorno;
        }

        #endregion

        #region Consulta Detalhe Exportação

        /// <summary>
        /// Appends the export details of one item to poItem.detExportList, which must already
        /// exist. It returns false without bErro when the item has no export rows, and false with
        /// bErro on failure.
        /// </summary>
        public bool DetExport(ref Nota_Item poItem)
        {
            query = @"SELECT  NUMERO_DRAWBACK    AS 'nDraw'
                               ,NUMERO_REGISTRO   AS 'nRE'
                               ,CHAVE_ACESSO_NFE  AS 'chNFe'
                               ,QTDE_ITEM         AS 'qExport'
                          FROM W_IMPRESSAO_NFE_ITENS_EXPORTACAO AS ItensExport (NOLOCK)
                         WHERE ItensExport.NF_SAIDA         = @NotaFiscal
                           And ItensExport.SERIE_NF         = @SerieNota
                           And ItensExport.FILIAL           = @NomeFilial
                           And ItensExport.ITEM_IMPRESSAO   = @ItemImpressao
                           And ItensExport.SUB_ITEM_TAMANHO = @SubItemTamanho";

            query = Regex.Replace(query, @"\n|\r|\t", string.Empty);

            try
            {
                using (SqlConnection cne = new SqlConnection(oParametros.ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, cne))
                    {
                        cne.Open();
                        cmd.CommandTimeout = 0;

                        AdicionarParametro(cmd, "@NotaFiscal", oParametros.NotaFiscal);
                        AdicionarParametro(cmd, "@SerieNota", oParametros.SerieNota);
                        AdicionarParametro(cmd, "@NomeFilial", oParametros.NomeFilial);
                        AdicionarParametro(cmd, "@ItemImpressao", poItem.ITEM_IMPRESSAO);
                        AdicionarParametro(cmd, "@SubItemTamanho", poItem.SUB_ITEM_TAMANHO);

                        SqlDataReader dr = cmd.ExecuteReader();
                        if (dr.HasRows)
                        {
                            while (dr.Read())
                            {
                                Nota_Item_Exportacao oExportacao = new Nota_Item_Exportacao();
                                // Only the drawback number is trimmed. The registration number and
                                // access key are passed exactly as read, with NULL arriving as an
                                // empty string.
                                oExportacao.Add(dr["nDraw"].ToString().Trim(), dr["nRE"].ToString(), dr["chNFe"].ToString(), Funcoes.TratarValor(dr["qExport"].ToString()));

                                // Adiciona o detalhe na lista de exportação
                                poItem.detExportList.Add(oExportacao);
                            }
                        }
                        else
                        {
                            // Não existe exportação para esse item
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")], " +
                          "Erro não esperado: " + ex.Message;
                return false;
            }

            return true;
        }

        #endregion

        #region Parâmetros

        /// <summary>
        /// Every parameter goes through this helper, so all values reach SQL Server as text typed
        /// by AddWithValue, and the server converts them for each column comparison.
        /// </summary>
        private static void AdicionarParametro(SqlCommand pCmd, string pNome, object pValor)
        {
            // A null value is sent as an empty string, not DBNull. A missing note number or name
            // therefore filters on '' and matches no rows instead of raising an error.
            pCmd.Parameters.AddWithValue(pNome, pValor == null ? string.Empty : pValor.ToString());
        }

        #endregion
    }
}
