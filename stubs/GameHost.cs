// Stand-in for the game, the host that starts AnalyticsHelper: it creates the named pipe, starts
// the helper with the pipe's name as its one argument, writes each line of its standard input to
// the pipe as UTF-16 text, closes the pipe at the end of input and waits for the helper to exit.
// Usage: dotnet run stubs/GameHost.cs -- <pipe-name> <helper-executable> < session.txt
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;

string sPipeName = args[0];
using NamedPipeServerStream oPipeServer = new(sPipeName, PipeDirection.Out);
using Process oHelper = Process.Start(args[1], sPipeName);

oPipeServer.WaitForConnection();
using (StreamWriter oWriter = new(oPipeServer, Encoding.Unicode) { AutoFlush = true })
{
    string? sLine;
    while ((sLine = Console.ReadLine()) is not null)
        oWriter.WriteLine(sLine);
}

oHelper.WaitForExit();
return oHelper.ExitCode;
