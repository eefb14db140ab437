// Starts the stand-in web server: WebServer <folder> [port], on 127.0.0.1 (port 8089 unless given).
var server = new FolderServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 8089).Start();
server.log = Console.WriteLine;
Console.WriteLine("Serving " + Path.GetFullPath(args[0]) + " at http://127.0.0.1:" + server.Port + "/");
Thread.Sleep(Timeout.Infinite);
