// Stand-in for the game client: appends its arguments to client.log in its working directory and exits.
using System.IO;

public static class Client {
 static void Main(string[] args){ File.AppendAllText("client.log",string.Join(" ",args)+"\n"); }
}
