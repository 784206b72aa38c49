/*
 * Registry-lookup reply exposed to COM, with emission flags, an error text and the standard return
 * block.
 */
using System;
using System.Runtime.InteropServices;

namespace Beltaro.NFe.MIDe.Model.Response
{
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual), ProgId("Beltaro.NFe.MIDe.Model.Response.Cadastro")]
    public class CadastroResponse
    {
        public bool PodeEmitirNFe { get; set; }
        public bool PodeEmitirCTe { get; set; }
        public bool Habilitado { get; set; }
        public string MensagemErro { get; set; }
        /// <summary>
        /// The nested block is a plain class without COM attributes of its own.
        /// </summary>
        public Retornopadrao RetornoPadrao { get; set; }
    }

    /// <summary>
    /// Uses the same member names as GlobalResponse, but most are typed object, so each holds
    /// whatever the deserializer produced and callers must check the runtime type. Only cStat and
    /// xMotivo are strings, and two flags are bools.
    /// </summary>
    public class Retornopadrao
    {
        public object ID { get; set; }
        public object chNFe { get; set; }
        public object dhRetorno { get; set; }
        public object nProt { get; set; }
        public string cStat { get; set; }
        public string xMotivo { get; set; }
        public object xUrlDanfe { get; set; }
        public object Danfe { get; set; }
        public object XmlCompactado { get; set; }
        public object nCFe { get; set; }
        public object nSerieSAT { get; set; }
        public object DanfeHTML { get; set; }
        public object mensagemSEFAZ { get; set; }
        public object UltimoDocumento { get; set; }
        public object CCCC { get; set; }
        public object cod { get; set; }
        public object valorTotalCFe { get; set; }
        public object numeroSessao { get; set; }
        public object xURLDanfeAutorizacao { get; set; }
        public object Arquivo_Danfe { get; set; }
        public object Arquivo_XML { get; set; }
        public object DataAlteracao { get; set; }
        public object Central_Contingencia { get; set; }
        public object IndicaPDVAutorizacao { get; set; }
        public object IndicaPDVCancInut { get; set; }
        public object IndicaPDVConsulta { get; set; }
        public object URL_Consulta { get; set; }
        public bool Consultou_Todos_Servidores { get; set; }
        public object tpEvento { get; set; }
        public object MensagemSolucao { get; set; }
        public bool DesvioConsumoIndevido { get; set; }
        /// <summary>
        /// An untyped array, as in GlobalResponse.
        /// </summary>
        public Object[] RetornoIntegradorList { get; set; }

    }


}
