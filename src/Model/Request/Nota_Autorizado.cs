/*
 * Authorized party identified by CNPJ or CPF; each is marked to be left out when null.
 */
using System.Runtime.Serialization;

namespace Beltaro.NFe.MIDe.Model.Request
{
    public class Nota_Autorizado
    {
        [DataMember(EmitDefaultValue = false)]
        public string CNPJ { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string CPF { get; set; }
    }
}
