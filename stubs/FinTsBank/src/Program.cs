// Stand-in for a real bank (stubs/FinTsBank): a small FinTS 3.0 PIN/TAN server for this machine
// only. No real bank can be reached here, so this program plays one over HTTPS on 127.0.0.1 with
// the customers, accounts, bookings and depot in bank.json. TANs are "sent by SMS" by printing them
// on this console; app approvals are granted after the first status request.
//
//   dotnet run --project stubs/FinTsBank -- <port> [bank.json] [certificate.pem]

using FinTsBank;

if (args.Length is < 1 or > 3 || !int.TryParse(args[0], out var port) || port is < 0 or > 65535)
{
    Console.Error.WriteLine("Aufruf: FinTsBank <port> [bank.json] [zertifikat.pem]");
    return 2;
}

var statePath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "bank.json");
var certificatePath = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "fintsbank-localhost.pem");
await using var host = await FinTsBankHost.StartAsync(port, BankState.Load(statePath), certificatePath, Console.WriteLine);
Console.WriteLine($"FinTS-Stand-in-Bank ({host.Engine.State.Name}, BLZ {host.Engine.State.BankCode}, BIC {host.Engine.State.Bic}) läuft: {host.Endpoint}");
Console.WriteLine($"Zertifikat (PEM) für localhost: {certificatePath}");
Console.WriteLine($"Die App vertraut ihm, wenn sie mit SSL_CERT_FILE={certificatePath} gestartet wird.");
foreach (var customer in host.Engine.State.Customers)
    Console.WriteLine($"  Benutzer {customer.UserId} ({customer.Name}), {customer.Accounts.Count} Konten");
Console.WriteLine("Beenden mit Strg+C.");

await host.WaitForShutdownAsync();
return 0;
