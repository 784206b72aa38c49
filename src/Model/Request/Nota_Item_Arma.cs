/*
 * Firearm details for an item, filled field by field through Add.
 */
using System;
using System.Runtime.Serialization;

namespace Beltaro.NFe.MIDe.Model.Request
{
    public class Nota_Item_Arma
    {
        [DataMember(EmitDefaultValue = false)]
        public string tpArma { get; set; }  // Tipo de uso permitido 0-Uso permitido/ 1-Uso restrito
        [DataMember(EmitDefaultValue = false)]
        public string nSerie { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string nCano { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string descr { get; set; }  

        /// <summary>
        /// Each field is written only when its argument is non-null and non-empty, so an empty
        /// argument keeps the earlier value instead of clearing it; a whitespace-only argument
        /// passes and becomes "".
        /// </summary>
        public void Add(string ptpArma, string pnSerie, string pnCano, string pdescr)
        {
            if (!string.IsNullOrEmpty(ptpArma)) tpArma = ptpArma.Trim();
            if (!string.IsNullOrEmpty(pnSerie)) nSerie = pnSerie.Trim();
            if (!string.IsNullOrEmpty(pnCano)) nCano = pnCano.Trim();
            if (!string.IsNullOrEmpty(pdescr)) descr = pdescr.Trim();
        }

    }
}
