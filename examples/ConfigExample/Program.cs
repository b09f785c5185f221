// Example of the ConfigInterface library: connects to a configuration server (the stand-in in
// stubs/QUANODORServer will do), manages a database and uploads a file.
// Usage: ConfigExample.exe [server [port]]
using System;
using System.IO;
using System.Text;
using Galtarix.QUANODOR.ConfigInterface;
using Galtarix.QUANODOR.Global;

static class Program
{
    static void Main(string[] args)
    {
        string server = args.Length > 0 ? args[0] : "localhost";
        // int.Parse throws on a port argument that is not a number.
        int port = args.Length > 1 ? int.Parse(args[1]) : 22000;

        // Passing false for single sign-on applies the given Windows credentials, and the final
        // true pings at once, so a wrong server or login fails here instead of at the first call.
        QUANODORConfigProxy proxy = ConnectionHelper.Connect(server, null, port, false, "DOMAIN", "admin", "secret", true);
        Console.WriteLine("Server type: " + proxy.GetSearchServerType());
        proxy.AddDatabase("Customers", eDatabaseType.NORMAL);
        proxy.AddDatabase("Suppliers", eDatabaseType.NORMAL);
        // Suppliers exists only briefly, so a server that accepts both calls should list Customers
        // but not Suppliers.
        proxy.RemoveDatabase("Suppliers");
        Console.WriteLine("Databases: " + string.Join(", ", proxy.GetAvailableDatabases()));

        // ConnectToStream does not ping, so connection or credential errors only show up at the
        // upload.
        QUANODORStreamingProxy streaming = ConnectionHelper.ConnectToStream(server, null, port, false, "DOMAIN", "admin", "secret");
        FileUploadMessage upload = new FileUploadMessage("customers.csv", "Customers");
        // The upload body is a small in-memory UTF-8 CSV sent over the streamed binding.
        upload.FileStream = new MemoryStream(Encoding.UTF8.GetBytes("id;name\n1;Smith\n"));
        streaming.UploadFileToServer(upload);
        streaming.Close();

        Console.WriteLine("Server log:");
        foreach (string line in proxy.GetRecentLogMessages())
            Console.WriteLine("  " + line);
        proxy.Close();
    }
}
