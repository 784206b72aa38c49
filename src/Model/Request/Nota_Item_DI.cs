/*
 * Import-declaration data for an item, with a list of additions created empty by the constructor.
 * AddDI fills the scalar fields in one call, and additions go into adiList separately.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Beltaro.NFe.MIDe.Model.Request
{
    public class Nota_Item_DI
    {
        // Documentação do Importador
        public Nota_Item_DI()
        {
            // Created here so callers can add entries without a null check; adiList itself has no
            // DataMember attribute.
            adiList = new List<Nota_Item_ADI>();
        }
        
        [DataMember(EmitDefaultValue = false)]
        public string nDI { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string dDI { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string xLocDesemb { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string UFDesemb { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string dDesemb { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string tpViaTransp { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string vAFRMM { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string tpIntermedio { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string CNPJ { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string UFTerceiro { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string cExportador { get; set; }
        public List<Nota_Item_ADI> adiList { get; set; }

        public bool AddDI(string pnDI, string pdDI, string pxLocDesemb, string pUFDesemb, string pdDesemb, string ptpViaTransp, string pvAFRMM, string ptpIntermedio, string pCNPJ, string pUFTerceiro, string pcExportador)
        {
            // Only a null or empty nDI is rejected, and fields are left untouched when that
            // happens. Every other argument is trimmed and must therefore be non-null, except
            // pCNPJ in the case below.
            if (string.IsNullOrEmpty(pnDI)) return false;

            nDI = pnDI.Trim();
            dDI = pdDI.Trim();
            xLocDesemb = pxLocDesemb.Trim();
            UFDesemb = pUFDesemb.Trim();
            dDesemb = pdDesemb.Trim();
            tpViaTransp = ptpViaTransp.Trim();
            vAFRMM = pvAFRMM.Trim();
            tpIntermedio = ptpIntermedio.Trim();
            // The comparison uses the trimmed value: with "1", CNPJ is not written and keeps any
            // earlier value, and pCNPJ may be null because it is never trimmed.
            if (tpIntermedio != "1")
            {
                CNPJ = pCNPJ.Trim();
            }
            UFTerceiro = pUFTerceiro.Trim();
            cExportador = pcExportador.Trim();

            return true;
        }
    }
}
