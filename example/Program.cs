// Usage: dotnet run --project example -- <serverUrl> <userId> <apiKey>
using System;
using System.Collections.Generic;
using com.evroto;

class Program
{
    static void Main(string[] args)
    {
        // The constructor takes user id, API key, then server URL, so the command-line arguments,
        // which give the URL first, are reordered here; with fewer than three arguments this line
        // throws.
        var api = new Phoenix(args[1], args[2], args[0]);

        Print("send(group, command, parameters)",
              api.send("users", "find", new Dictionary<string, string> { { "name", "Ann" }, { "city", "Köln" } }));

        // Add is called on prms without assigning it, so a new PhoenixRequest already holds the
        // dictionary; only this second call carries the user fields.
        var req = new PhoenixRequest { cgrp = "users", cmnd = "whoami", uid = "ann", wgrp = "staff", uip = "127.0.0.1", uag = "example" };
        req.prms.Add("verbose", "1");
        Print("send(PhoenixRequest)", api.send(req));
    }

    static void Print(string title, PhoenixResponse rsp)
    {
        // The first call sets no uid, so its line prints an empty uid.
        Console.WriteLine(title + ": exitCode " + rsp.exitCode + ", request uid " + rsp.request.uid);
        foreach (KeyValuePair<string, string> entry in rsp.response)
            Console.WriteLine("  " + entry.Key + " = " + entry.Value);
    }
}
