// Stand-in for the client's Windows head: starts the GalviTec app here and reads commands from
// standard input in place of a screen. Settings: --storage <folder> (the secure storage, default
// ~/.galvitec-host) and --server <url> (default: the build's GalviTecServerBaseUrl).
using GalviTec.Client.Configuration;
using GalviTec.Client.Host;

var storage = Argument("--storage") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".galvitec-host");
var server = Argument("--server");
var host = new ClientHost(Console.Out);
await host.StartAsync(storage, services =>
{
    if (server is not null)
    {
        services.AddSingleton(new ServerOptions(server));
    }
});
Console.WriteLine(ClientHost.Help);

while (!host.HasQuit && Console.ReadLine() is { } line)
{
    await host.RunAsync(line);
}

string? Argument(string name) => args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault();
