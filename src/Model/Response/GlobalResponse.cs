/*
 * General reply exposed to COM, with every field typed as a string except the integrator list,
 * tpAmb and nSeqEvento. Some groups of fields apply only to a given operation.
 */
using System;
using System.Runtime.InteropServices;

namespace Beltaro.NFe.MIDe.Model.Response
{
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual), ProgId("Beltaro.NFe.MIDe.Model.Response.Global")]
    public class GlobalResponse
    {
        // Usado em todos os métodos

        public string ID { get; set; }
        public string chNFe { get; set; }
        public string dhRetorno { get; set; }
        public string nProt { get; set; }
        public string cStat { get; set; }
        public string xMotivo { get; set; }
        public string xUrlDanfe { get; set; }
        public string Danfe { get; set; }
        public string XmlCompactado { get; set; }
        public string nCFe { get; set; }
        public string nSerieSAT { get; set; }
        public string DanfeHTML { get; set; }
        public string mensagemSEFAZ { get; set; }
        public string UltimoDocumento { get; set; }
        public string CCCC { get; set; }
        public string cod { get; set; }
        public string valorTotalCFe { get; set; }
        public string numeroSessao { get; set; }
        public string xURLDanfeAutorizacao { get; set; }
        public string Arquivo_Danfe { get; set; }
        public string Arquivo_XML { get; set; }
        public string DataAlteracao { get; set; }
        public string Central_Contingencia { get; set; }
        public string IndicaPDVAutorizacao { get; set; }
        public string IndicaPDVCancInut { get; set; }
        public string IndicaPDVConsulta { get; set; }
        public string URL_Consulta { get; set; }
        /// <summary>
        /// Typed as string here, while Retornopadrao and UltimaNotaResponse declare this flag and
        /// DesvioConsumoIndevido as bool.
        /// </summary>
        public string Consultou_Todos_Servidores { get; set; }
        public string tpEvento { get; set; }
        public string MensagemSolucao { get; set; }
        public string DesvioConsumoIndevido { get; set; }
        /// <summary>
        /// Untyped array; its element shape depends on the deserializer.
        /// </summary>
        public Object[] RetornoIntegradorList { get; set; }
        /// <summary>
        /// Not present in Retornopadrao; CadastroResponse carries its own MensagemErro instead.
        /// </summary>
        public string MensagemErro { get; set; }

        // Usado em Consulta
        public string NFe { get; set; }

        // Usado em Confirma Manifestação
        public int tpAmb { get; set; }
        public string cOrgao { get; set; }
        public string xEvento { get; set; }
        public int nSeqEvento { get; set; }
        public string CNPJCPFDest { get; set; }
        public string emailDest { get; set; }

    }

}
