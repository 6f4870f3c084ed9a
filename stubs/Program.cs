// Stand-ins for the router and the panel, for runs on this machine. Settings on the command
// line, e.g.: dotnet run --project stubs -- --Panel:Codes=5S677Q --Router:Internet=false
using Stubs;

var router = RouterStandIn.Build(args);
var panel = PanelStandIn.Build(args);
await Task.WhenAll(router.RunAsync(), panel.RunAsync());
