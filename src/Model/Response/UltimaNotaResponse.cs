/*
 * Reply to the last-number lookup, carrying status text, the last document, idNota and error
 * flags.
 */
namespace Beltaro.NFe.MIDe.Model.Response
{
    public class UltimaNotaResponse
    {
        public string cStat { get; set; }
        public string xMotivo { get; set; }
        public string UltimoDocumento { get; set; }
        public string IndicaPDVAutorizacao { get; set; }
        public string IndicaPDVCancInut { get; set; }
        public string IndicaPDVConsulta { get; set; }
        /// <summary>
        /// These flags are bools here, while GlobalResponse types the same names as strings.
        /// </summary>
        public bool Consultou_Todos_Servidores { get; set; }
        public bool DesvioConsumoIndevido { get; set; }
        public int idNota { get; set; }
        public bool BDCorrompido { get; set; }
        public bool Usuario_Senha_Invalido { get; set; }
        public string MensagemErro { get; set; }
    }
}
