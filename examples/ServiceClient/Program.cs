// Example: sends one request to the running program's service port and prints the reply.
// Usage: dotnet run --project examples/ServiceClient -- <request> [data]
using EvneZoService;

string request = args.Length > 0 ? args[0] : "systemmetrics";
string data = args.Length > 1 ? args[1] : "";

if (!ServiceInterface.ConnectToService())
{
    Console.WriteLine("The program's service port (ws://localhost:5004/ws/) is not reachable.");
    return 2;
}
bool ok = ServiceInterface.SendCommandToService(request, data, out string response);
Console.WriteLine(response);
return ok ? 0 : 1;
