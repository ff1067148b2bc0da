using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web;
using ImageSearchAPILib;
using NUnit.Framework;

namespace PixivImageSearchAPI.Tests
{
    public class PixivImageSearchAPITests
    {
        // App.config points the plug-in at this port.
        private const int Port = 8643;
        /// <summary>
        /// Reassigned by Search_SignsInAgainAfterTheServerForgotTheSignIn, so StopServer stops
        /// whichever instance is current.
        /// </summary>
        private PixivServer.Server server;

        [OneTimeSetUp]
        public void StartServer()
        {
            // Under Mono, the first HttpUtility call on non-ASCII text (the plug-in's query) swaps in
            // System.Web's configuration system, which in a second AppDomain such as NUnit's reads
            // only machine.config; a host's own domain goes on reading its config. Make that swap
            // here and put the client system back, so this domain reads App.config as a host does.
            FieldInfo system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            object client = system.GetValue(null);
            // This runs in OneTimeSetUp, ahead of every test, so the swap has already happened
            // before the plug-in's first such call.
            HttpUtility.UrlEncode("猫");
            system.SetValue(null, client);

            server = new PixivServer.Server(Port, "user", "secret");
            server.Start();
        }

        [OneTimeTearDown]
        public void StopServer()
        {
            server.Stop();
        }

        // The host loads the plug-in's type and uses it only through the contract.
        private static IImageSearchAPI Create()
        {
            return (IImageSearchAPI)Activator.CreateInstance(typeof(PixivImageSearchAPI));
        }

        private static IImageSearchAPI Create(string password, decimal count)
        {
            IImageSearchAPI api = Create();
            // Params order is ID, password, count. The count must be a decimal, as the defaults
            // checked in Settings_NameVersionAndParams show.
            api.Params = new object[] { "user", password, count };
            return api;
        }

        // Runs one search and returns the pictures it delivered, or null when it raised SearchError.
        private static List<ImageLoadedEventArgs> Search(IImageSearchAPI api, string query)
        {
            var loaded = new List<ImageLoadedEventArgs>();
            bool failed = false;
            var done = new ManualResetEvent(false);
            // The lock lets handlers raised on several threads add to the list at the same time.
            ImageLoadedEventHandler onLoaded = (s, e) => { lock (loaded) loaded.Add(e); };
            EventHandler onFinished = (s, e) => done.Set();
            EventHandler onError = (s, e) => { failed = true; done.Set(); };
            api.ImageLoaded += onLoaded;
            api.SearchFinished += onFinished;
            api.SearchError += onError;
            api.Search(query);
            // The timeout turns a search that never reports into a failed test instead of a hung
            // run.
            Assert.IsTrue(done.WaitOne(TimeSpan.FromSeconds(60)), "the search never ended");
            // The handlers are removed so that a later search on the same plug-in cannot add to
            // this list or set this event.
            api.ImageLoaded -= onLoaded;
            api.SearchFinished -= onFinished;
            api.SearchError -= onError;
            if (failed)
            {
                // A failed search must have delivered no picture at all.
                Assert.IsEmpty(loaded);
                return null;
            }
            return loaded;
        }

        // The stand-in's works under a tag that still have a picture: file name -> work id.
        private static Dictionary<string, string> Works(string tag)
        {
            string data = Path.Combine(Path.GetDirectoryName(typeof(PixivServer.Server).Assembly.Location), "works.txt");
            return File.ReadAllLines(data).Where(l => !l.StartsWith("#")).Select(l => l.Split('\t'))
                .Where(f => f[5].Split(',').Contains(tag) && f[2] != "-").ToDictionary(f => f[1] + "." + f[2], f => f[0]);
        }

        [Test]
        public void Settings_NameVersionAndParams()
        {
            IImageSearchAPI api = Create();
            Assert.AreEqual("Pixiv", api.APIName);
            Assert.AreEqual(new Version(2, 0), api.Version);
            // The defaults are an empty ID, an empty password and a count of 100. A new instance's
            // Params equal them.
            Assert.AreEqual(new object[] { "", "", 100m }, api.DefaultParams);
            Assert.AreEqual(api.DefaultParams, api.Params);

            api.Params = new object[] { "user", "secret", 150m };
            Assert.AreEqual(new object[] { "user", "secret", 150m }, api.Params);
        }

        [Test]
        public void Search_DeliversEveryWorkOfTheTagButTheOneWithoutPicture()
        {
            IImageSearchAPI api = Create("secret", 100m);
            List<ImageLoadedEventArgs> loaded = Search(api, "猫");
            Dictionary<string, string> works = Works("猫");

            // Search_HonoursTheCount relies on this data holding more than 20 such works.
            Assert.AreEqual(23, works.Count);
            // Each index from 0 to n-1 appears once. Order is ignored, since pictures may arrive
            // in any order.
            CollectionAssert.AreEquivalent(Enumerable.Range(0, works.Count), loaded.Select(e => e.Index));
            CollectionAssert.AreEquivalent(works.Keys, loaded.Select(e => e.ImageData.FileName));
            foreach (ImageLoadedEventArgs e in loaded)
            {
                // SourceURL must point at the work's page by its id, not at the picture URL.
                StringAssert.EndsWith("illust_id=" + works[e.ImageData.FileName], e.ImageData.SourceURL);
                // ImageDatas holds the very object delivered with each index.
                Assert.AreSame(e.ImageData, api.ImageDatas[e.Index]);
            }
            Assert.AreEqual(works.Count, api.ImageDatas.Length);
        }

        [Test]
        public void Search_ANewSearchHoldsNoPictureOfTheOneStillRunning()
        {
            IImageSearchAPI api = Create("secret", 100m);
            Assert.IsNotNull(Search(api, "風景"));
            var finished = new CountdownEvent(2);
            EventHandler onFinished = (s, e) => finished.Signal();
            api.SearchFinished += onFinished;
            // The second Search starts while the first is likely still running. Both must raise
            // SearchFinished, yet ImageDatas must end with only 風景's pictures.
            api.Search("猫");
            api.Search("風景");
            Assert.IsTrue(finished.Wait(TimeSpan.FromSeconds(60)), "the searches never ended");
            CollectionAssert.AreEquivalent(Works("風景").Keys, api.ImageDatas.Select(d => d.FileName));
        }

        [Test]
        public void Search_HonoursTheCount()
        {
            // 23 works match, so a count of 20 must cut the delivery to exactly 20.
            Assert.AreEqual(20, Search(Create("secret", 20m), "猫").Count);
        }

        [Test]
        public void Search_WrongPasswordRaisesSearchError()
        {
            Assert.IsNull(Search(Create("wrong", 100m), "猫"));
        }

        [Test]
        public void Search_SignsInAgainAfterTheServerForgotTheSignIn()
        {
            IImageSearchAPI api = Create("secret", 100m);
            Assert.AreEqual(2, Search(api, "風景").Count);

            // The new instance has an empty session map. The plug-in's stored token and cookie are
            // now refused with 400.
            server.Stop();
            server = new PixivServer.Server(Port, "user", "secret");
            server.Start();

            // The search holding the stale sign-in must raise SearchError, and the next one must
            // sign in anew and succeed.
            Assert.IsNull(Search(api, "風景"));
            Assert.AreEqual(2, Search(api, "風景").Count);
        }
    }
}
