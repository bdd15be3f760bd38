// Stand-in for the EBYS web server, which can't be had here: answers Version.ashx with the .dll files
// of one folder and sends those files. Usage: EbysServerStub.exe <port> <folder>
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace EbysServerStub
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var folder = Path.GetFullPath(args[1]);
            var baseUrl = "http://127.0.0.1:" + int.Parse(args[0]) + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Console.WriteLine("Listening on " + baseUrl + ", serving " + folder);
            while (true)
            {
                var context = listener.GetContext();
                var name = context.Request.Url.AbsolutePath.TrimStart('/');
                var path = Path.Combine(folder, Path.GetFileName(name));
                var body = (byte[]) null;
                if (name == "Version.ashx" &&
                    context.Request.QueryString["command"] == "getNotifierDllNameAndVersionAndUrl")
                {
                    body = Encoding.UTF8.GetBytes(string.Join("|", Directory.GetFiles(folder, "*.dll")
                        .Select(f => Path.GetFileName(f) + "," + FileVersionInfo.GetVersionInfo(f).FileVersion + "," + baseUrl)));
                }
                else if (File.Exists(path))
                {
                    body = File.ReadAllBytes(path);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                if (body != null)
                {
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }
    }
}
