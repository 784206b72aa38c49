/*
 * Reduced manifest-query request carrying only CNPJ and key.
 */
namespace Beltaro.NFe.MIDe.Model.Request
{
    public class ManifestoConsulta2
    {
        public string CNPJ { get; set; }
        public string chNFe { get; set; }
    }
}
