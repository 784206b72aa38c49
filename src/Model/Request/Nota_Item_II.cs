/*
 * Import tax amounts for an item. Because they are nullable, an explicit 0 is still written out
 * and only null values are omitted.
 */
using System.Runtime.Serialization;

namespace Beltaro.NFe.MIDe.Model.Request
{
    public class Nota_Item_II
    {
        [DataMember(EmitDefaultValue = false)]
        public decimal? vBC { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vDespAdu { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vII { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vIOF { get; set; }

    }
}
