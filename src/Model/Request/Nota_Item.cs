/*
 * Holds one NF-e line item: product data, quantities and values, then the ICMS, FCP, ST, IPI,
 * ISSQN, PIS, COFINS and UFDest tax fields as flat nullable properties, and the import,
 * devolution, export and arma details as nested objects or lists. The constructor creates every
 * nested object and list so callers can fill them at once, and AddII fills the Grupo_II values
 * only when a positive pvII is given. The three JsonIgnore properties stay out of JSON. The rest
 * carry DataMember with EmitDefaultValue false.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Beltaro.NFe.MIDe.Model.Request
{
    /// <summary>
    /// Property names follow the NF-e item tags. Where the same tag name recurs across tax groups,
    /// as vBC does, a suffix such as _IPI, _ISSQN, _PIS or _COF tells the copies apart.
    /// </summary>
    public class Nota_Item
    {
        /// <summary>
        /// Because the nested objects exist from construction, AddII and callers can write into
        /// Grupo_II or add to the lists without null checks. Setting one of them to null later
        /// brings that need back.
        /// </summary>
        public Nota_Item()
        {
            this.itemImpostoDevol = new Nota_Item_ImpostoDevol();
            this.detExportList = new List<Nota_Item_Exportacao>();
            this.arma = new List<Nota_Item_Arma>();
            this.DIList = new List<Nota_Item_DI>();
            this.Grupo_II = new Nota_Item_II();
        }

        /// <summary>
        /// These three values travel with the object but Newtonsoft leaves them out of JSON. STATUS
        /// is a plain int, so it defaults to 0.
        /// </summary>
        [JsonIgnore]
        public string ITEM_IMPRESSAO { get; set; }

        [JsonIgnore]
        public string SUB_ITEM_TAMANHO { get; set; }

        [JsonIgnore]
        public int STATUS { get; set; }

        /// <summary>
        /// Nullable types let null stand for a value never supplied, distinct from an explicit
        /// zero.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int? nItem { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string cProd { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string xProd { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string cEAN { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string NCM { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string NVE { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? CEST { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string cBenef { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string EXTIPI { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string CFOP { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string uCom { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? qCom { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vUnCom { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vProd { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string cEANTrib { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string uTrib { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? qTrib { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vUnTrib { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vSeg { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vFrete { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vDesc { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vOutro { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? indTot { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string xPed { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string nItemPed { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string nFCI { get; set; }
        /// <summary>
        /// vTotTrib closes the product block. The tax groups start below.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public decimal? vTotTrib { get; set; }

        /// <summary>
        /// ICMS fields: orig and modBC are small codes held as byte?, and the amounts and rates are
        /// held as decimal?.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public byte? orig { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string CST_CSOSN { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public byte? modBC { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vBC { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? pICMS { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vICMS { get; set; }

        /// <summary>
        /// The FCP base, rate and amount sit beside the ICMS base, rate and amount above and follow
        /// the same pattern.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public decimal? vBCFCP { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? pFCP { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vFCP { get; set; }

        /// <summary>
        /// ST fields. pRedBCST belongs to this group and is kept separate from pRedBC further down.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public byte? modBCST { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? pMVAST { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vBCST { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? pICMSST { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vICMSST { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? pRedBCST { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public decimal? vBCFCPST { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? pFCPST { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vFCPST { get; set; }

        /// <summary>
        /// motDesICMS is another byte? code. The amounts and rates after it, through vICMSSTRet,
        /// stay null unless set.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public byte? motDesICMS { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vICMSDeson { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vICMSOp { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? pDif { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vICMSDif { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vBCSTRet { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? pST { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vICMSSubstituto { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vICMSSTRet { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public decimal? vBCFCPSTRet { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? pFCPSTRet { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vFCPSTRet { get; set; }

        /// <summary>
        /// The Efet fields are a separate set from pRedBC, pCredSN and vCredICMSSN below.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public decimal? pRedBCEfet { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vBCEfet { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? pICMSEfet { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vICMSEfet { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public decimal? pRedBC { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? pCredSN { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vCredICMSSN { get; set; }

        /// <summary>
        /// IPI fields. CST_IPI and the _IPI suffixes keep them apart from the ICMS fields with the
        /// same bare tag name.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string CNPJProd { get; set; }
        /// <summary>
        /// Unlike its neighbours, cSelo is a non-nullable int, so an unset value reads as 0 rather
        /// than null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int cSelo { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? qSelo { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string cEnq { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string CST_IPI { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vBC_IPI { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? pIPI { get; set; }
        /// <summary>
        /// qUnid_IPI and vUnid_IPI hold the per-unit form beside the base-and-rate pair in vBC_IPI
        /// and pIPI.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public decimal? qUnid_IPI { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vUnid_IPI { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vIPI { get; set; }

        /// <summary>
        /// ISSQN fields. Each one carries the _ISSQN suffix except vISSQN, cMunFG and CListServ.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public decimal? vBC_ISSQN { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vAliq_ISSQN { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vISSQN { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Int32? cMunFG { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string CListServ { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string indISS_ISSQN { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? cMun_ISSQN { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string nProcesso_ISSQN { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? indIncentivo_ISSQN { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vDeducao_ISSQN { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vDescIncond_ISSQN { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vDescCond_ISSQN { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vISSRet_ISSQN { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? cPais_ISSQN { get; set; }

        /// <summary>
        /// The PIS fields hold both a base-and-rate pair and a quantity pair, qBCProd_PIS with
        /// vAliqProd_PIS.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string CST_PIS { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vBC_PIS { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? pPIS { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vPIS { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? qBCProd_PIS { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vAliqProd_PIS { get; set; }

        /// <summary>
        /// The COFINS fields are laid out like the PIS fields and use the _COF suffix where a name
        /// would otherwise clash.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string CST_COF { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vBC_COF { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? pCOFINS { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vCOFINS { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? qBCProd_COF { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vAliqProd_COF { get; set; }

        /// <summary>
        /// The UFDest, Inter and UFRemet fields form one group and, like the rest, stay null unless
        /// set.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public decimal? vBCUFDest { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vBCFCPUFDest { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? pFCPUFDest { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? pICMSUFDest { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? pICMSInter { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? pICMSInterPart { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vICMSInterPart { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vFCPUFDest { get; set; }
        public decimal? vICMSUFDest { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public decimal? vICMSUFRemet { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string infAdProd { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string indRegra { get; set; }

        /// <summary>
        /// Filled through AddII.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public Nota_Item_II Grupo_II { get; set; }

        /// <summary>
        /// Starts as an empty list from the constructor.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public List<Nota_Item_DI> DIList { get; set; }

        /// <summary>
        /// Created empty by the constructor, so its decimal fields start at 0.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public Nota_Item_ImpostoDevol itemImpostoDevol { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public List<Nota_Item_Exportacao> detExportList { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public List<Nota_Item_Arma> arma { get; set; }

        /// <summary>
        /// Copies the four values into the Grupo_II object the constructor made. Calling it again
        /// overwrites the earlier values.
        /// </summary>
        public void AddII(decimal pvBC, decimal pvDespAdu, decimal pvII, decimal pvIOF)
        {
            // Only a positive pvII triggers the copy. AddII(1000, 50, 0, 10) leaves Grupo_II as it
            // was, its vBC and vIOF included.
            if (pvII > 0)
            {
                this.Grupo_II.vBC = pvBC;
                this.Grupo_II.vDespAdu = pvDespAdu;
                this.Grupo_II.vII = pvII;
                this.Grupo_II.vIOF = pvIOF;
            }
        }
    }
}
