using System.Globalization;
using System.Net;
using Beltaro.NFe.MIDe.Stubs;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Beltaro.NFe.MIDe.Tests
{
    /// <summary>
    /// Os dois stand-ins, iniciados uma vez pelos testes. O modo nuvem chega ao serviço pelo proxy
    /// padrão do HttpClient; os endereços em 127.0.0.1 (modo client) vão direto.
    /// </summary>
    public static class Ambiente
    {
        public static readonly ServicoMIDe Servico = NovoServico();
        public static readonly ServidorSql Sql = new ServidorSql(Path.Combine(AppContext.BaseDirectory, "erp.json"));

        /// <summary> A ConnectionString como o chamador nativo a entrega (OLE DB, com Provider=). </summary>
        public static string Conexao => $"Provider=SQLOLEDB.1;Password=erp;Persist Security Info=True;User ID=erp;Initial Catalog=ERP;Data Source=127.0.0.1,{Sql.Porta}";

        static Ambiente()
        {
            Sql.Iniciar(0);
            HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{Servico.Porta}", true);
        }

        public static ServicoMIDe NovoServico()
        {
            ServicoMIDe oServico = new ServicoMIDe(Path.Combine(AppContext.BaseDirectory, "servico.json"));
            oServico.Iniciar(0);
            return oServico;
        }

        /// <summary> Um MIDe como o chamador o prepara: AddConfig e AddServicos, numa máquina pt-BR. </summary>
        public static MIDe NovoMIDe(bool bClient = true, string pTipoApp = "ERP", ServicoMIDe oServico = null, string pConexao = null)
        {
            CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
            MIDe oMIDe = new MIDe();
            oMIDe.ObjParametros.AddConfig(pConexao ?? Conexao, pTipoApp, (byte)(bClient ? 2 : 1), "4.00", false);
            oMIDe.ObjParametros.AddServicos($"http://127.0.0.1:{(oServico ?? Servico).Porta}", bClient);
            return oMIDe;
        }
    }
}
