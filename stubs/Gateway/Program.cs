// Stands in for the gateway server and the host agents behind it: serves the gateway API on 127.0.0.1
// and reads host-side commands on stdin: "chat TEXT" (host chat to every viewer), "drop" (every host goes away).
using RemoteViewer.Gateway;

var url = "http://127.0.0.1:8088";
string? settingsPath = null;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--urls" && i + 1 < args.Length) url = args[++i];
    else settingsPath = args[i];
}
var gw = await GatewayServer.StartAsync(url, settingsPath);
Console.WriteLine($"[gw] listening on {gw.Url}; hosts get entitlement {gw.Entitlement}");
Console.WriteLine("[gw] stdin: 'chat TEXT' sends host chat, 'drop' makes every host go away");
while (Console.ReadLine() is { } line)
{
    if (line.StartsWith("chat ")) gw.Chat(line[5..]);
    else if (line.Trim() == "drop") gw.DropHosts();
    else if (line.Length > 0) Console.WriteLine("[gw] unknown command: " + line);
}
await Task.Delay(Timeout.Infinite);
