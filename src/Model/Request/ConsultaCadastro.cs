/*
 * Registry-lookup request holding a CNPJ or a CPF, with IE, UF and the requester's CNPJ.
 */
namespace Beltaro.NFe.MIDe.Model.Request
{
    public class ConsultaCadastro
    {
        public string CNPJ { get; set; }
        public string CNPJSolicitante { get; set; }
        public string CPF { get; set; }
        public string IE { get; set; }
        public string UF { get; set; }
    }
}
