/*
 * Intermediary data; both members are marked to be left out of DataContract output when null.
 */
using System.Runtime.Serialization;

namespace Beltaro.NFe.MIDe.Model.Request
{
    public class InfIntermediador
    {
        [DataMember(EmitDefaultValue = false)]
        public string CNPJ { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string idCadIntTran { get; set; }
    }
}
