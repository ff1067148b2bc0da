// Stand-in for the plug-in contract of the image search program that loads this plug-in; that
// program and its library can't be had. It holds only what the plug-in uses and the host calls.
using System;
using System.Drawing;

namespace ImageSearchAPILib
{
    public interface IImageSearchAPI
    {
        Version Version { get; }
        string APIName { get; }
        object[] Params { get; set; }
        object[] DefaultParams { get; }
        event EventHandler SearchError;
        event EventHandler SearchFinished;
        event ImageLoadedEventHandler ImageLoaded;
        ImageData[] ImageDatas { get; }
        void Search(string query);
    }

    public class ImageData
    {
        public Bitmap Bitmap { get; set; }
        public string FileName { get; set; }
        public string SourceURL { get; set; }
    }

    public delegate void ImageLoadedEventHandler(object sender, ImageLoadedEventArgs e);

    public class ImageLoadedEventArgs : EventArgs
    {
        public int Index { get; set; }
        public ImageData ImageData { get; set; }
    }
}
