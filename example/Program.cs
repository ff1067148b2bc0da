// Does the part of the image search program that loads the plug-in: creates it, takes its
// settings, searches and saves the pictures.
// Usage: ImageSearchExample QUERY [ID PASSWORD COUNT]
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ImageSearchAPILib;

namespace ImageSearchExample
{
    /// <summary>
    /// One argument opens the plug-in's settings window, and four give the ID, password and count
    /// directly. Any other number of arguments prints the usage and exits with 2.
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length != 1 && args.Length != 4)
            {
                Console.WriteLine("Usage: ImageSearchExample QUERY [ID PASSWORD COUNT]");
                return 2;
            }
            IImageSearchAPI api = new PixivImageSearchAPI.PixivImageSearchAPI();
            Console.WriteLine(api.APIName + " " + api.Version);

            if (args.Length == 4)
            {
                // The count goes in as a decimal, the same type as the plug-in's default count.
                // decimal.Parse throws if the fourth argument is not a number.
                api.Params = new object[] { args[1], args[2], decimal.Parse(args[3]) };
            }
            else
            {
                // The host's settings dialog: the plug-in's own control in a window.
                using (Form form = new Form { Text = api.APIName, AutoSize = true })
                {
                    // The cast works only because the plug-in class is itself a Control.
                    // ShowDialog blocks until the window closes, so Params are read only after the
                    // user's edits.
                    form.Controls.Add((Control)api);
                    form.ShowDialog();
                }
            }
            object[] settings = api.Params;
            Console.WriteLine("ID " + settings[0] + ", count " + settings[2]);

            // Every picture is saved in this folder under the plug-in's file name. A picture with
            // the same name as an earlier one overwrites it.
            string output = Path.GetFullPath("output");
            Directory.CreateDirectory(output);
            int exitCode = 1;
            // Results arrive through events, so Main blocks on this event. Either SearchFinished
            // or SearchError sets it. exitCode stays 1 unless SearchFinished ran.
            ManualResetEvent done = new ManualResetEvent(false);
            api.ImageLoaded += (sender, e) =>
            {
                ImageData image = e.ImageData;
                Console.WriteLine(e.Index + " " + image.FileName + " " + image.SourceURL + " " + image.Bitmap.Width + "x" + image.Bitmap.Height);
                image.Bitmap.Save(Path.Combine(output, image.FileName));
            };
            api.SearchFinished += (sender, e) =>
            {
                Console.WriteLine(api.ImageDatas.Length + " pictures, saved in " + output);
                exitCode = 0;
                done.Set();
            };
            api.SearchError += (sender, e) =>
            {
                Console.WriteLine("Search error: sign-in, search or reading failed");
                done.Set();
            };
            api.Search(args[0]);
            done.WaitOne();
            return exitCode;
        }
    }
}
