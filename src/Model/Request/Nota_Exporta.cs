/*
 * Export location data; each string is marked to be left out of DataContract output when it is
 * null.
 */
using System.Runtime.Serialization;

namespace Beltaro.NFe.MIDe.Model.Request
{
    public class Nota_Exporta
    {
        [DataMember(EmitDefaultValue = false)]
        public string UFSaidaPais { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string xLocExporta { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string xLocDespacho { get; set; }

    }
}
