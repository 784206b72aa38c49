/*
 * Manifest-query request mirroring Parametros' manifest fields, with the short situation values
 * widened to int.
 */
namespace Beltaro.NFe.MIDe.Model.Request
{
    public class ManifestoConsulta
    {
        public string CNPJ { get; set; }
        public int SituacaoNFe { get; set; }
        public int SituacaoManifestacao { get; set; }
        public int UltimoNSU { get; set; }
        public bool IndicaResumo { get; set; }
        public string chNFe { get; set; }

    }
}
