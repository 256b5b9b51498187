// Stand-in for Firebase (Realtime Database REST and Storage REST) — start: dotnet run --project stubs/FirebaseStandIn -- 5098
var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5098;
var app = FirebaseStandIn.FirebaseStandInServer.Create($"http://127.0.0.1:{port}");
Console.WriteLine($"Firebase-Stand-in auf http://127.0.0.1:{port} – LANROTOR_CLOUD_URL=http://127.0.0.1:{port}");
await app.RunAsync();
