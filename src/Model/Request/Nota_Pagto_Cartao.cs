/*
 * Holds card payment fields, set by an Add that copies only the strings that are neither null nor
 * empty.
 */
using System;
using System.Runtime.Serialization;

namespace Beltaro.NFe.MIDe.Model.Request
{
    public class Nota_Pagto_Cartao
    {

        [DataMember(EmitDefaultValue = false)]
        public string tpIntegra { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string CNPJ { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string TBand { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string cAut { get; set; }

        public void Add(string ptpIntegra, string pCNPJ, string ptBand, string pcAut)
        {

            // Null or empty arguments are skipped rather than cleared, so a second Add with blanks
            // keeps the values from the first. Add("A", null, null, "B") sets only tpIntegra and
            // cAut.
            if (!String.IsNullOrEmpty(ptpIntegra))
                this.tpIntegra = ptpIntegra;

            if (!String.IsNullOrEmpty(pCNPJ))
                this.CNPJ = pCNPJ;

            if (!String.IsNullOrEmpty(ptBand))
                this.TBand = ptBand;

            if (!String.IsNullOrEmpty(pcAut))
                this.cAut = pcAut;
        }
    }
}
