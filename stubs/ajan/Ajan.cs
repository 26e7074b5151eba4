// Stand-in for the installed mivaria İmza Aracı (a smart-card signing agent that can't be had here).
// It does only what the installer calls: answers GET /status on http://127.0.0.1:8720/ with 200,
// other paths with 404, and runs until it is stopped.
using System.Net;

class Ajan
{
    static void Main()
    {
        HttpListener dinleyici = new HttpListener();
        dinleyici.Prefixes.Add("http://127.0.0.1:8720/");
        dinleyici.Start();
        while (true)
        {
            HttpListenerContext c = dinleyici.GetContext();
            bool durum = c.Request.HttpMethod == "GET" && c.Request.Url.AbsolutePath == "/status";
            c.Response.StatusCode = durum ? 200 : 404;
            c.Response.Close();
        }
    }
}
