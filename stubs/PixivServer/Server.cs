// Stand-in for the Pixiv API (OAuth sign-in, search of works by tag and their pictures), for
// running and testing the plug-in here, where the real servers can't be reached. It accepts one
// account and serves the works of works.txt, drawing each picture on request.
// Usage: PixivServer PORT ID PASSWORD
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace PixivServer
{
    public class Server
    {
        private class Work
        {
            public int Id, Width, Height;
            public string Title, Format;
            public string[] Tags;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly string prefix, id, password;
        private readonly List<Work> works = new List<Work>();
        // Access token -> PHPSESSID of each sign-in since this instance started.
        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();

        public Server(int port, string id, string password)
        {
            prefix = "http://127.0.0.1:" + port + "/";
            this.id = id;
            this.password = password;
            string data = Path.Combine(Path.GetDirectoryName(typeof(Server).Assembly.Location), "works.txt");
            foreach (string line in File.ReadAllLines(data).Where(l => !l.StartsWith("#")))
            {
                string[] f = line.Split('\t');
                works.Add(new Work { Id = int.Parse(f[0]), Title = f[1], Format = f[2], Width = int.Parse(f[3]), Height = int.Parse(f[4]), Tags = f[5].Split(',') });
            }
        }

        public static void Main(string[] args)
        {
            new Server(int.Parse(args[0]), args[1], args[2]).Start();
            Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse res = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                if (context.Request.HttpMethod == "POST" && path == "/auth/token") SignIn(context.Request, res);
                else if (path == "/v1/search/works.json") Search(context.Request, res);
                else if (path.StartsWith("/img/")) Picture(path.Substring(5), res);
                else res.StatusCode = 404;
            }
            catch (Exception)
            {
                res.StatusCode = 400;
            }
            res.Close();
        }

        private void SignIn(HttpListenerRequest req, HttpListenerResponse res)
        {
            var form = HttpUtility.ParseQueryString(new StreamReader(req.InputStream).ReadToEnd());
            if (form["grant_type"] != "password" || string.IsNullOrEmpty(form["username"]) || string.IsNullOrEmpty(form["password"])
                || form["username"] != id || form["password"] != password)
            {
                res.StatusCode = 400;
                return;
            }
            string token = Guid.NewGuid().ToString("N"), sessid = id + "_" + Guid.NewGuid().ToString("N");
            lock (sessions) sessions[token] = sessid;
            res.AddHeader("Set-Cookie", "PHPSESSID=" + sessid + "; path=/");
            // The reply says the token lasts 3600 seconds, but this stub never drops a token or
            // session; only a new Server instance forgets them, whereas an OAuth token stops being
            // accepted once expires_in has passed.
            Write(res, "application/json", Encoding.UTF8.GetBytes("{\"access_token\":" + Json(token) + ",\"token_type\":\"bearer\",\"expires_in\":3600}"));
        }

        private void Search(HttpListenerRequest req, HttpListenerResponse res)
        {
            string token = (req.Headers["Authorization"] ?? "").Replace("Bearer ", ""), sessid;
            Cookie cookie = req.Cookies["PHPSESSID"];
            lock (sessions)
            {
                if (!sessions.TryGetValue(token, out sessid) || cookie == null || cookie.Value != sessid)
                {
                    res.StatusCode = 400;
                    return;
                }
            }
            var query = HttpUtility.ParseQueryString(req.Url.Query);
            int perPage = int.Parse(query["per_page"]);
            var found = works.Where(w => w.Tags.Contains(query["q"])).ToList();
            var page = found.Take(perPage).Select(w => "{\"id\":" + w.Id + ",\"title\":" + Json(w.Title) + ",\"tags\":[" + string.Join(",", w.Tags.Select(Json))
                + "],\"width\":" + w.Width + ",\"height\":" + w.Height + ",\"image_urls\":{\"large\":" + Json(prefix + "img/" + w.Id) + "}}").ToList();
            // No page parameter is read, so current is always 1 and only the first per_page
            // matches are sent, whereas a paged search API returns the page a client asks for.
            Write(res, "application/json", Encoding.UTF8.GetBytes("{\"status\":\"success\",\"count\":" + page.Count
                + ",\"pagination\":{\"current\":1,\"pages\":" + (found.Count + perPage - 1) / perPage + ",\"per_page\":" + perPage + ",\"total\":" + found.Count
                + "},\"response\":[" + string.Join(",", page) + "]}"));
        }

        private static string Json(string text)
        {
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private void Picture(string workId, HttpListenerResponse res)
        {
            Work work = works.FirstOrDefault(w => w.Id.ToString() == workId);
            ImageFormat format = work == null ? null : work.Format == "jpg" ? ImageFormat.Jpeg : work.Format == "png" ? ImageFormat.Png : work.Format == "gif" ? ImageFormat.Gif : null;
            if (format == null)
            {
                res.StatusCode = 404;
                return;
            }
            // libgdiplus draws text safely on one thread at a time only.
            lock (works)
            using (var bmp = new Bitmap(work.Width, work.Height))
            using (var stream = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.FromArgb(work.Id * 37 % 256, work.Id * 91 % 256, work.Id * 53 % 256));
                    g.DrawString(work.Title, SystemFonts.DefaultFont, Brushes.White, 4, 4);
                }
                bmp.Save(stream, format);
                Write(res, "image/" + (work.Format == "jpg" ? "jpeg" : work.Format), stream.ToArray());
            }
        }

        private static void Write(HttpListenerResponse res, string contentType, byte[] body)
        {
            res.ContentType = contentType;
            res.ContentLength64 = body.Length;
            res.OutputStream.Write(body, 0, body.Length);
        }
    }
}
