// Starts the two stand-ins of stubs/: the MIDe web service (HTTP, ServicoMIDe) and the ERP's
// SQL Server (TDS, ServidorSql), both on 127.0.0.1, until the process is stopped.
// Usage: dotnet run --project stubs [-- portaHttp portaSql]   (defaults 5080 and 14330)
using Beltaro.NFe.MIDe.Stubs;

int vPortaHttp = args.Length > 0 ? int.Parse(args[0]) : 5080;
int vPortaSql = args.Length > 1 ? int.Parse(args[1]) : 14330;
string vPasta = AppContext.BaseDirectory;

ServicoMIDe oServico = new ServicoMIDe(Path.Combine(vPasta, "servico.json"));
oServico.Iniciar(vPortaHttp);
ServidorSql oSql = new ServidorSql(Path.Combine(vPasta, "erp.json"));
oSql.Iniciar(vPortaSql);

Console.WriteLine($"Serviço MIDe (stand-in): http://127.0.0.1:{oServico.Porta}");
Console.WriteLine($"SQL Server do ERP (stand-in): Data Source=127.0.0.1,{oSql.Porta};Initial Catalog=ERP;User ID=erp;Password=erp");
Thread.Sleep(Timeout.Infinite);
