// Plays the native ERP/POS caller of Beltaro.NFe.MIDe and nothing more: it fills ObjParametros
// through AddConfig, AddServicos and the operation's Add* with the values given on the command
// line, calls the MIDe operation and prints the returned object as JSON, then jsonRequest and
// jsonResponse.
//   dotnet run --project example -- [--url U] [--nuvem] [--conexao C] [--tipo ERP|POS] [--ambiente N]
//                                   [--versao V] [--log] Operacao valores-do-Add...
using System.Reflection;
using Beltaro.NFe.MIDe;
using Beltaro.NFe.MIDe.Model;
using Newtonsoft.Json;

Dictionary<string, string> vOpcoes = new Dictionary<string, string>
{
    ["--url"] = "http://127.0.0.1:5080",
    ["--conexao"] = "Data Source=127.0.0.1,14330;Initial Catalog=ERP;User ID=erp;Password=erp",
    ["--tipo"] = "ERP",
    ["--ambiente"] = "2",
    ["--versao"] = "4.00",
};
Dictionary<string, string> vAdd = new Dictionary<string, string>
{
    ["Autorizacao"] = "AddAutorizacao", ["Cancelar"] = "AddCancelar", ["CartaCorrecao"] = "AddCartaCorrecao",
    ["Consultar"] = "AddConsulta", ["Inutilizar"] = "AddInutiliza", ["ManifestoConsulta"] = "AddManifestoConsulta",
    ["ManifestoConfirma"] = "AddManifestoConfirma", ["ConsultaCadastro"] = "AddConsultaCadastro",
};
List<string> vValores = new List<string>();
bool bNuvem = false, bLog = false;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--nuvem") bNuvem = true;
    else if (args[i] == "--log") bLog = true;
    else if (vOpcoes.ContainsKey(args[i]) && i + 1 < args.Length) vOpcoes[args[i]] = args[++i];
    else vValores.Add(args[i]);
}
if (vValores.Count == 0 || (vValores[0] != "GetUltimaNota" && !vAdd.ContainsKey(vValores[0])))
{
    Console.Error.WriteLine("Operações: " + string.Join(", ", vAdd.Keys) + ", GetUltimaNota (cnpj serie); os valores são os do Add* da operação.");
    return 1;
}

MIDe oMIDe = new MIDe();
oMIDe.bGenerateFile = bLog;
oMIDe.ObjParametros.AddConfig(vOpcoes["--conexao"], vOpcoes["--tipo"], byte.Parse(vOpcoes["--ambiente"]), vOpcoes["--versao"], false);
oMIDe.ObjParametros.AddServicos(vOpcoes["--url"], !bNuvem);

string vOperacao = vValores[0];
string[] vArgumentos = vValores.Skip(1).ToArray();
object oRetorno;
if (vOperacao == "GetUltimaNota")
    oRetorno = oMIDe.GetUltimaNota(vArgumentos[0], vArgumentos[1]);
else
{
    // Os valores vão, na ordem, para os parâmetros do Add* da operação; os que faltam ficam no padrão dele
    MethodInfo oMetodo = typeof(Parametros).GetMethod(vAdd[vOperacao]);
    object[] vParametros = oMetodo.GetParameters()
        .Select((p, i) => i < vArgumentos.Length ? Convert.ChangeType(vArgumentos[i], p.ParameterType) : p.DefaultValue).ToArray();
    oMetodo.Invoke(oMIDe.ObjParametros, vParametros);
    oRetorno = typeof(MIDe).GetMethod(vOperacao).Invoke(oMIDe, null);
}

Console.WriteLine(JsonConvert.SerializeObject(oRetorno, Formatting.Indented));
Console.WriteLine("jsonRequest: " + oMIDe.jsonRequest);
Console.WriteLine("jsonResponse: " + oMIDe.jsonResponse);
return 0;
