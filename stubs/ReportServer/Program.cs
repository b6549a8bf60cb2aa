// Stand-in for the report server (SSRS) and the ImportPostage gateway: starts ReportServerApp on
// 127.0.0.1 at the port of appsettings.json.  dotnet run --project stubs/ReportServer
GALREVAN.ReportServer.ReportServerApp.Build(args).Run();
