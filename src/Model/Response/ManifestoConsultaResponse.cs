/*
 * Manifest-query reply carrying the last NSU, continuation indicator, raw payloads and the list of
 * returned keys.
 */
using System.Collections.Generic;

namespace Beltaro.NFe.MIDe.Model.Response
{
    public class ManifestoConsultaResponse
    {
        public ManifestoConsultaResponse()
        {
            // Created empty so the list is never null on a new instance. ChavesDestinacaoQtde is a
            // separate field, not tied to the list's Count, so the two can differ.
            ChavesDestinacaoList = new List<ChavesDestinacao>();
        }

        public int NSU { get; set; }
        public string IndCont { get; set; }
        public string xMotivo { get; set; }
        public string Retorno_Compactado { get; set; }
        public string MensagemErro { get; set; }
        public string Retorno_Descompactado { get; set; }
        public List<ChavesDestinacao> ChavesDestinacaoList { get; set; }
        public int ChavesDestinacaoQtde { get; set; }

    }
}
