// Starts the release channel stand-in (see ChannelStub.cs): dotnet run --project stubs -- FOLDER PORT
var stub = new ChestGUIEditorHost.Stubs.ChannelStub(args[0], int.Parse(args[1]));
Console.WriteLine("the channel stand-in serves " + Path.GetFullPath(args[0]) + " on http://127.0.0.1:" + stub.Port);
Thread.Sleep(Timeout.Infinite);
