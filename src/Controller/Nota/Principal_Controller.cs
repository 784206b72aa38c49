using Beltaro.NFe.MIDe.Model;
using Beltaro.NFe.MIDe.Model.Request;
using Beltaro.NFe.MIDe.Repository;

namespace Beltaro.NFe.MIDe.Controller.Nota
{
    /// <summary>
    /// Carrega a nota inteira do banco do ERP, juntando Nota_Repository e Nota_Item_Repository na
    /// ordem que os comentários deles pedem. O primeiro passo que indica erro (bErro) encerra o
    /// Processo com null e o Retorno desse passo.
    /// </summary>
    public class Principal_Controller
    {
        public Parametros oParametros { get; set; }

        public string Retorno { get; set; }

        public Model.Request.Nota Processo()
        {
            // Limpa e valida a conexão como em CCorrecao_Controller
            Util vUtil = new Util();
            oParametros.ConnectionString = vUtil.ConnectionStringLimpar(oParametros.ConnectionString);

            Global_Controller vValidaConexao_Controller = new Global_Controller();
            vValidaConexao_Controller.ConnectionString = oParametros.ConnectionString;
            if (vValidaConexao_Controller.ValidaConexao())
            {
                Retorno = vValidaConexao_Controller.Retorno;
                return null;
            }
            oParametros.ConnectionString = vValidaConexao_Controller.ConnectionString;

            // Cabeçalho, parâmetros da nota, autorizados e referências
            Nota_Repository vNota_Repository = new Nota_Repository() { oParametros = oParametros };
            vNota_Repository.Nota_Parametros();
            if (vNota_Repository.bErro) return Falha(vNota_Repository.Retorno);
            vNota_Repository.Nota_Parametros_Outros();
            if (vNota_Repository.bErro) return Falha(vNota_Repository.Retorno);
            vNota_Repository.Nota();
            if (vNota_Repository.bErro) return Falha(vNota_Repository.Retorno);
            vNota_Repository.Nota_Autorizados();
            if (vNota_Repository.bErro) return Falha(vNota_Repository.Retorno);
            vNota_Repository.Nota_Referencia();
            if (vNota_Repository.bErro) return Falha(vNota_Repository.Retorno);

            // Itens, com DI, adições, armas e exportação de cada um; sem nenhum deles não é erro
            Nota_Item_Repository vItem_Repository = new Nota_Item_Repository()
            {
                oParametros = oParametros,
                oNotaParametros = vNota_Repository.oNotaParametros,
                oNota = vNota_Repository.oNota
            };
            vItem_Repository.Nota_Itens();
            if (vItem_Repository.bErro) return Falha(vItem_Repository.Retorno);
            foreach (Nota_Item vItemLista in vNota_Repository.oNota.ItemNFCeList)
            {
                Nota_Item vItem = vItemLista;
                vItem_Repository.Nota_DI(ref vItem);
                if (!vItem_Repository.bErro) vItem_Repository.Nota_ADI(ref vItem);
                if (!vItem_Repository.bErro) vItem_Repository.Nota_Arma(ref vItem);
                if (!vItem_Repository.bErro) vItem_Repository.DetExport(ref vItem);
                if (vItem_Repository.bErro) return Falha(vItem_Repository.Retorno);
            }

            // Faturas e pagamentos (Nota_Pagto usa vST da Nota e Qtde_Parcela dos parâmetros)
            vNota_Repository.Faturas();
            if (vNota_Repository.bErro) return Falha(vNota_Repository.Retorno);
            vNota_Repository.Nota_Pagto();
            if (vNota_Repository.bErro) return Falha(vNota_Repository.Retorno);

            vNota_Repository.oNota.serie = vNota_Repository.oNotaParametros.SerieOficial;

            return vNota_Repository.oNota;
        }

        private Model.Request.Nota Falha(string pRetorno)
        {
            Retorno = pRetorno;
            return null;
        }
    }
}
