// Camera stand-in: the network camera's side of the two CGIs that the control calls, served on
// http://127.0.0.1:PORT/ only. FILE is the camera's configuration: a backup sends it, a restore replaces it.
// Prints one line a request: METHOD PATH with its query.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: Camera PORT FILE");
    return 2;
}
var file = args[1];
var onvif = new Dictionary<string, string>
{
    ["onvif"] = "1", ["auth"] = "1", ["discovery"] = "1", ["version"] = "2.0", ["http_port"] = args[0], ["rtsp_port"] = "554",
};
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
listener.Start();
while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
    var (status, body) = Answer(request);
    context.Response.StatusCode = status;
    context.Response.ContentLength64 = body.Length;
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}

(int, byte[]) Answer(HttpListenerRequest request)
{
    var path = request.HttpMethod + " " + request.Url.AbsolutePath;
    if (path == "GET /cgi-bin/onvifconf")
    {
        foreach (var name in request.QueryString.AllKeys.Where(onvif.ContainsKey)) onvif[name] = request.QueryString[name];
        return (200, Encoding.UTF8.GetBytes(string.Concat(onvif.Select(s => s.Key + ": " + s.Value + "\n"))));
    }
    if (path != "POST /cgi-bin/stw.cgi") return (404, []);
    var command = new StreamReader(request.InputStream).ReadToEnd();
    if (command == "<BackupConfiguration/>") return (200, [0, 0, 0, 0, .. File.ReadAllBytes(file)]);
    var restore = Regex.Match(command, "^<RestoreConfiguration><Data>(.*)</Data></RestoreConfiguration>$");
    try
    {
        var data = Convert.FromBase64String(WebUtility.UrlDecode(restore.Groups[1].Value));
        if (!restore.Success || data.Length == 0) return (400, []);
        File.WriteAllBytes(file, data);
        return (200, []);
    }
    catch (FormatException)
    {
        return (400, []);
    }
}
