// Stand-in for the game server program: joins the stand-in's and the mod's injectable classes,
// loads them, then answers HTTP on 127.0.0.1. The port is the first argument, else the environment
// variable SERVER_PORT, else 6969.
using System.Reflection;
using SPTarkov.Server.Core;
using SPTarkov.Server.Core.Servers;

var port = int.Parse(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("SERVER_PORT") ?? "6969");

using var provider = StandInHost.Join(typeof(DatabaseServer).Assembly, Assembly.Load("Moar.Server"));
await StandInHost.Load(provider);
Console.WriteLine($"Server is listening on http://127.0.0.1:{port}/");
await StandInHost.Serve(provider, port, CancellationToken.None);
