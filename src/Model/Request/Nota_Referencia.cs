/*
 * Groups the references of a note: one refNFe string plus lists of NF, cupom and NFP reference
 * entries.
 */
using System;
using System.Collections.Generic;

namespace Beltaro.NFe.MIDe.Model.Request
{
    public class Nota_Referencia
    {
        /// <summary>
        /// The lists start empty so entries can be added to them without null checks.
        /// </summary>
        public Nota_Referencia()
        {
            this.refNFList = new List<Nota_Referencia_NF>();
            this.refECFList = new List<Nota_Referencia_Cupom>();
            this.refNFPList = new List<Nota_Referencia_NFP>();
        }

        public string refNFe { get; set; }

        public List<Nota_Referencia_NF> refNFList { get; set; }

        public List<Nota_Referencia_Cupom> refECFList { get; set; }

        public List<Nota_Referencia_NFP> refNFPList { get; set; }

        public void Add(string prefNFe)
        {
            // An empty or null key leaves any earlier refNFe in place.
            if (!String.IsNullOrEmpty(prefNFe))
                this.refNFe = prefNFe;
        }
    }
}
