/*
 * Implements an image-search plugin control: the user types an account name, password and result
 * count into the designer-built fields, and Search does all the network work on a background task.
 * That task logs in through Login only when no token or session id is cached, downloads a JSON
 * result list with both sent as headers, deserializes it into PixivJsonData, and then downloads
 * each listed image in parallel, naming it with GetFileFormat. Each finished image is appended to
 * the current search's list and announced through ImageLoaded under one lock. SearchError is
 * raised on a failed login, download or parse, and SearchFinished follows the parallel loop. The
 * cached token and session id are shared by all searches and are cleared when the search request
 * fails, so the next search logs in again.
 */
using System;
using System.IO;
using System.Web;
using System.Text;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PixivImageSearchAPI
{
    public partial class PixivImageSearchAPI : UserControl, ImageSearchAPILib.IImageSearchAPI
    {
        /// <summary>
        /// Both fields are written and read on the background task started by Search, not on the UI
        /// thread; a null in either one makes the next search call Login.
        /// </summary>
        private string token;   // OAuth認証用のアクセストークン。有効期間が1時間なので、ログイン時にキャッシュしておいて使用時に期限切れの場合は都度ログインしてトークンを再取得します
        private string sessid;  // OAuth認証用のSessionId。これも上記のトークンと同様を仕様で処理します

        public PixivImageSearchAPI()
        {
            // The controls must exist before Params is set, because its setter writes straight
            // into them.
            InitializeComponent();
            // Starts the control with an empty account, an empty password and a count of 100.
            Params = DefaultParams;
        }

        public Version Version
        {
            get
            {
                return new Version(2, 0);
            }
        }


        public string APIName
        {
            get
            {
                return "Pixiv";
            }
        }

        /// <summary>
        /// The order is fixed: index 0 is the account, 1 the password, 2 the count as a decimal.
        /// The setter casts each element, so a shorter array or a count boxed as int throws; a
        /// count outside the designer's 20 to 200 range makes NumericUpDown throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public object[] Params
        {
            get
            {
                return new object[] { textBox_id.Text, textBox_pass.Text, numericUpDown_count.Value };
            }
            set
            {
                textBox_id.Text = (string)value[0];
                textBox_pass.Text = (string)value[1];
                numericUpDown_count.Value = (decimal)value[2];
            }
        }

        /// <summary>
        /// A new array is built on each call, so a caller that changes it cannot alter the
        /// defaults; 100m is a decimal to match the cast in the Params setter.
        /// </summary>
        public object[] DefaultParams
        {
            get
            {
                return new object[]
        {
            "",   // "ID"
            "",   // "PASSWORD"
            100m  // "取得数(最大200)"
        };
            }
        }

        /// <summary>
        /// Every event starts with an empty delegate, so it can be raised without a null check when
        /// no handler is attached. All three are raised on worker threads, so handlers that touch
        /// controls must marshal to the UI thread themselves.
        /// </summary>
        public event EventHandler SearchError = delegate { };


        public event EventHandler SearchFinished = delegate { };



        public event ImageSearchAPILib.ImageLoadedEventHandler ImageLoaded = delegate { };

        // 検索結果のImageDataをリストとして保持するジェネリックリスト
        private List<ImageSearchAPILib.ImageData> images = new List<ImageSearchAPILib.ImageData>();
        // ImageLoaded is raised under this lock, so its handlers never run at the same time, even
        // for two searches.
        private readonly object loadedLock = new object();

        // 一時的に追加していく検索結果を返すプロパティ。配列に変換して相互運用する
        public ImageSearchAPILib.ImageData[] ImageDatas
        {
            get
            {
                // This returns a copy, so a caller holding the array does not see items added
                // later by the running search. Workers add to the list under its own lock, which is
                // not held while ImageLoaded runs.
                List<ImageSearchAPILib.ImageData> current = images;
                // The list captured in the local is locked, not the field, because Search may swap
                // the field for a new list between the read and the lock.
                lock (current)
                {
                    return current.ToArray();
                }
            }
        }


        /// <summary>
        /// Old results are replaced by an empty list on the calling thread before the worker starts,
        /// so ImageDatas is empty straight away. The workers of an earlier search that is still
        /// running go on adding to that search's own list.
        /// </summary>
        public void Search(string query)
        {
            // 前回の検索結果を消去します
            List<ImageSearchAPILib.ImageData> results = images = new List<ImageSearchAPILib.ImageData>();
            // Search returns at once; the lambda reads the text boxes and the count control when
            // it runs, not when Search is called.
            Task.Factory.StartNew(() =>
                        {
                            // 検索キーワードをURLエンコードします
                            string encoded_query = HttpUtility.UrlEncode(query);

                            // アカウント認証を行っていない場合はログインしてトークンを取得します(ここで取得したトークンの有効期限は1時間です。)
                            if (token == null || sessid == null)
                            {
                                // The bool result of Login is not used; the null check below
                                // decides, because Login can return true and still leave either
                                // value null.
                                Login(textBox_id.Text,
                                textBox_pass.Text, out token, out sessid);
                            }

                                    // ログインに失敗した場合にエラーを起こす
                                    if (token == null || sessid == null)
                                {
                                    // A failed login ends the task without raising SearchFinished.
                                    SearchError(this, EventArgs.Empty);
                                    return;
                                }

                                    // APIを叩くURLを確定します
                                    StringBuilder builder = new StringBuilder();
                                // An AppSettings entry replaces the built-in search URL; the
                                // fallback is used only when the key is absent.
                                builder.Append(System.Configuration.ConfigurationManager.AppSettings["PixivSearchURL"] ?? "https://public-api.secure.pixiv.net/v1/search/works.json");
                                // For the query "blue sky" and a count of 100 the URL ends in
                                // "?mode=tag&image_sizes=large&q=blue+sky&per_page=100", since
                                // UrlEncode turns a space into "+".
                                builder.Append("?mode=tag&image_sizes=large&q=");
                                builder.Append(encoded_query);
                                builder.Append("&per_page=");
                                // The control shows no decimal places and steps by 50, so the int
                                // cast leaves the whole count unchanged.
                                builder.Append((int)numericUpDown_count.Value);

                                        // 検索結果(JSON)をダウンロードします
                                        string jsonData = null;
                                using (WebClient wc = new WebClient())
                                {
                                    wc.Encoding = UTF8Encoding.UTF8;
                                    // The cached token goes in a Bearer Authorization header and
                                    // the session id in a PHPSESSID cookie, the same pair Login
                                    // extracted.
                                    wc.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                                    wc.Headers[HttpRequestHeader.Cookie] = "PHPSESSID=" + sessid;

                                    try
                                    {

                                        // Any failure here, network error or non-success status,
                                        // lands in the catch below.
                                        jsonData = wc.DownloadString(builder.ToString());
                                    }
                                    catch (Exception ex)
                                    {
                                        SearchError(this, EventArgs.Empty);
                                        // Clearing both values makes the next Search log in again,
                                        // which also covers a token that has outlived its hour.
                                        token = null;         // アクセス失敗していた場合は一度null
                                        sessid = null;        // に戻してあげてトークンを再取得させる
                                        return;
                                    }
                                }

                                        // 検索結果(JSON)をデシリアライズします
                                        PixivJsonData data;
                            try
                            {
                                var ser =
                                new System.Runtime.Serialization.Json.DataContractJsonSerializer(
                               typeof(PixivJsonData));
                                // The string is turned back into UTF-16 bytes, which the JSON
                                // serializer detects and reads as well as UTF-8.
                                var stream = new System.IO.MemoryStream(Encoding.Unicode.GetBytes(jsonData));
                                data = (PixivJsonData)ser.ReadObject(stream);
                            }
                            catch (Exception ex)
                            {
                                // A parse failure keeps the cached token and session id, unlike a
                                // failed download.
                                SearchError(this, EventArgs.Empty);
                                return;
                            }

                            // 並列して各項目を処理します。
                            Parallel.For(0, data.count, (i) =>
                            {
                                // Parallel.For runs indexes 0 to data.count minus 1 on pool
                                // threads and returns only when all have finished. Any exception
                                // inside this try, such as a missing URL, a failed download or
                                // data that GDI+ cannot decode, drops only that item and raises no
                                // event.
                                try
                                {
                                    PixivJsonData.Response response
                                                                = data.response[i];

                                                                // The large URL is the size the search asked for
                                                                // through image_sizes=large.
                                                                string imageURL = response.image_urls.large;

                                                                Bitmap bmp = null;
                                    using (WebClient wc = new WebClient())
                                    {
                                        wc.Encoding = UTF8Encoding.UTF8;
                                        // The image request repeats the login credentials and adds
                                        // a fixed Referer header.
                                        wc.Headers[HttpRequestHeader.Referer] =
                                        "http://spapi.pixiv.net/";
                                        wc.Headers[HttpRequestHeader.ContentType] =
                                        "application/x-www-form-urlencoded";
                                        wc.Headers[HttpRequestHeader.Authorization] =
                                        "Bearer " + token;
                                        wc.Headers[HttpRequestHeader.Cookie] =
                                        "PHPSESSID=" + sessid;

                                        // GDI+ reads the bitmap's source stream for the bitmap's
                                        // whole lifetime, so it gets a copy that is never closed.
                                        using (Stream stream = wc.OpenRead(imageURL))
                                        {
                                            MemoryStream memory = new MemoryStream();
                                            stream.CopyTo(memory);
                                            bmp = new Bitmap(memory);
                                        }
                                    }

                                    // The extension comes from the decoded data, not the URL: a
                                    // JPEG titled "Sky" becomes "Sky.jpg", and an unmatched format
                                    // leaves "Sky." with an empty extension.
                                    string format = GetFileFormat(bmp);

                                    // SourceURL is built from the numeric work id, so two works
                                    // with the same title still link to different pages.
                                    ImageSearchAPILib.ImageData imageData = new ImageSearchAPILib.ImageData()
                                    {
                                        Bitmap = bmp,
                                        FileName = response.title + "." + format,
                                        SourceURL = "http://www.pixiv.net/member_illust.php?mode=medium&illust_id=" + response.id
                                    };

                                    // Adding and raising under one lock makes Index the exact
                                    // position of this item in this search's results. It also means
                                    // ImageLoaded handlers never run at the same time. Indexes follow
                                    // the order downloads finish, not the order of the search results.
                                    lock (loadedLock)
                                    {
                                        lock (results)
                                        {
                                            results.Add(imageData);
                                        }
                                        // Count is read while loadedLock is still held, so the
                                        // third image to finish always gets Index 2, even though
                                        // its position in the result list may be different.
                                        ImageLoaded(this, new ImageSearchAPILib.ImageLoadedEventArgs() { Index = results.Count - 1, ImageData = imageData });
                                    }
                                }
                                catch (Exception ex)
                                {
                                }
                            });

                            // Raised once the parallel loop has returned, even when no image
                            // loaded.
                            SearchFinished(this, EventArgs.Empty);
                        });
        }

        /// <summary>
        /// POSTs the form-encoded credentials to the auth URL, reads the body as ASCII, takes the
        /// access token from the body and the PHPSESSID from the Set-Cookie header. Any exception
        /// yields false with both outputs null; success yields true, but either output can still be
        /// null when its pattern finds no match.
        /// </summary>
        private static bool Login(string username, string pass, out string token,
    out string sessid)
        {
            try
            {
                System.Net.HttpWebRequest req = (HttpWebRequest)WebRequest.Create(
            System.Configuration.ConfigurationManager.AppSettings["PixivAuthURL"] ?? "https://oauth.secure.pixiv.net/auth/token");

                // メソッドにPOSTを指定
                req.Method = "POST";

                // ContentTypeを"application/x-www-form-urlencoded"にする
                req.ContentType = "application/x-www-form-urlencoded";

                // 送信するPOSTデータ
                string postData = "username=" + HttpUtility.UrlEncode(username) +
            "&password=" + HttpUtility.UrlEncode(pass) +
            "&grant_type=password&client_id=" +
            "YOUR_CLIENT_ID&client_secret=" +
            "YOUR_CLIENT_SECRET";

                // POST送信する文字列をバイト型配列に変換
                byte[] postDataBytes = System.Text.Encoding.ASCII.GetBytes(postData);

                // 送信するデータを書き込むためのStreamを取得
                using (Stream reqStream = req.GetRequestStream())
                {
                    // 送信するデータを書き込む
                    reqStream.Write(postDataBytes, 0, postDataBytes.Length);
                }

                //HttpWebResponseの取得
                System.Net.WebResponse res = req.GetResponse();

                //StreamReaderの作成
                System.IO.StreamReader sr =
            new System.IO.StreamReader(res.GetResponseStream(),
            System.Text.Encoding.ASCII);

                //コンテンツを取得
                string response = sr.ReadToEnd();
                // Headers returns null when the response sets no cookie; Regex.Matches then throws
                // ArgumentNullException, which the catch turns into a failed login.
                string header = res.Headers["Set-Cookie"];

                //閉じる
                sr.Close();

                // These stay null unless a pattern matches, which is why Search checks the outputs
                // rather than the return value.
                string _token = null, _sessid = null;

                //正規表現で取得
                System.Text.RegularExpressions.Regex r1 = new System.Text.RegularExpressions.Regex
                (@"access_token\"":\""(.*?)\"",",
                (System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.Singleline));

                // The lazy group stops at the first quote followed by a comma, so a body holding
                // "access_token":"abc", yields abc.
                System.Text.RegularExpressions.MatchCollection m1 =
            r1.Matches(response);
                // If the body matches more than once, the last match wins.
                foreach (System.Text.RegularExpressions.Match mx in m1)
                {
                    _token = mx.Groups[1].Value;
                }

                //Cookieを取得
                System.Text.RegularExpressions.Regex r2 = new System.Text.RegularExpressions.Regex
                ("PHPSESSID=(.*?);", (System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.Singleline));

                // For a header containing "PHPSESSID=xyz; path=/" the lazy group captures xyz; a
                // value not followed by a semicolon is not matched.
                System.Text.RegularExpressions.MatchCollection m2 =
            r2.Matches(header);
                foreach (System.Text.RegularExpressions.Match mx in m2)
                {
                    _sessid = mx.Groups[1].Value;
                }

                token = _token;
                sessid = _sessid;
                return true;
            }
            catch
            {
                // Reached for network errors, for an error status (GetResponse throws
                // WebException) and for a missing Set-Cookie header.
                token = null;
                sessid = null;
                return false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // components is null unless designer-added components created it, so the check avoids
            // a NullReferenceException.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        // 画像形式の情報を取得します。取得に失敗した場合はからっぽの文字列型インスタンスを返します。
        private static string GetFileFormat(Image img)
        {
            // The bitmap's RawFormat GUID is compared with each installed decoder's FormatID to
            // find the format it was decoded from.
            try
            {
                foreach (ImageCodecInfo ici in ImageCodecInfo.GetImageDecoders())
                {
                    if (ici.FormatID == img.RawFormat.Guid)
                    {
                        // The five common descriptions map to short lowercase extensions; any
                        // other decoder's description is returned unchanged and becomes the
                        // extension as is.
                        if (ici.FormatDescription == "BMP") return "bmp";
                        else if (ici.FormatDescription == "JPEG") return "jpg";
                        else if (ici.FormatDescription == "GIF") return "gif";
                        else if (ici.FormatDescription == "TIFF") return "tif";
                        else if (ici.FormatDescription == "PNG") return "png";
                        else return ici.FormatDescription;
                    }
                }
                // No installed decoder matched the format GUID.
                return string.Empty;
            }
            catch
            {
                // Any exception while enumerating decoders or reading RawFormat gives an empty
                // extension rather than failing the item.
                return string.Empty;
            }
        }

        // APIのjson形式を処理するのに使用するクラス
        public class PixivJsonData
        {
            /// <summary>
            /// count sets how many indexes the parallel loop visits, so it is expected to match the
            /// number of entries in response.
            /// </summary>
            public int count { get; set; }
            public Pagination pagination { get; set; }
            /// <summary>
            /// Indexed by position in the parallel loop; an index past its end throws inside that
            /// item's try and skips only that item.
            /// </summary>
            public List<Response> response { get; set; }
            public string status { get; set; }

            public class Pagination
            {
                public int current { get; set; }
                public object next { get; set; }
                public int pages { get; set; }
                public int per_page { get; set; }
                public object previous { get; set; }
                public int total { get; set; }
            }

            public class ImageUrls
            {
                /// <summary>
                /// The only image URL this control downloads.
                /// </summary>
                public string large { get; set; }
                public string px_128x128 { get; set; }
                public string px_480mw { get; set; }
                public string medium { get; set; }
                public string small { get; set; }
            }

            public class FavoritedCount
            {
                /// <summary>
                /// The @ prefix lets the C# keywords private and public be used as property names,
                /// so the serializer maps them to JSON keys named private and public.
                /// </summary>
                public int @private { get; set; }
                public int @public { get; set; }
            }

            public class Stats
            {
                public int commented_count { get; set; }
                public FavoritedCount favorited_count { get; set; }
                public int score { get; set; }
                public int scored_count { get; set; }
                public int views_count { get; set; }
            }

            public class ProfileImageUrls
            {
                public string px_50x50 { get; set; }
            }

            public class User
            {
                public string account { get; set; }
                public int id { get; set; }
                public bool is_follower { get; set; }
                public bool is_following { get; set; }
                public bool is_friend { get; set; }
                public object is_premium { get; set; }
                public string name { get; set; }
                public object profile { get; set; }
                public ProfileImageUrls profile_image_urls { get; set; }
                public object stats { get; set; }
            }

            /// <summary>
            /// Of these members, the search code reads only id, title and image_urls.
            /// </summary>
            public class Response
            {
                public string age_limit { get; set; }
                public string book_style { get; set; }
                public string caption { get; set; }
                public object content_type { get; set; }
                public string created_time { get; set; }
                public int favorite_id { get; set; }
                public int height { get; set; }
                public int id { get; set; }
                public ImageUrls image_urls { get; set; }
                public bool is_liked { get; set; }
                public bool is_manga { get; set; }
                public object metadata { get; set; }
                public int page_count { get; set; }
                public int publicity { get; set; }
                public string reuploaded_time { get; set; }
                public Stats stats { get; set; }
                public List<string> tags { get; set; }
                public string title { get; set; }
                public List<string> tools { get; set; }
                public string type { get; set; }
                public User user { get; set; }
                public int width { get; set; }
            }
        }
    }
}
