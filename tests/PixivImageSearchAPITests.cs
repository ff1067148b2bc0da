using System;
using ImageSearchAPILib;
using NUnit.Framework;

namespace PixivImageSearchAPI.Tests
{
    public class PixivImageSearchAPITests
    {
        // The host loads the plug-in's type and uses it only through the contract.
        private static IImageSearchAPI Create()
        {
            return (IImageSearchAPI)Activator.CreateInstance(typeof(PixivImageSearchAPI));
        }

        [Test]
        public void Settings_NameVersionAndParams()
        {
            IImageSearchAPI api = Create();
            Assert.AreEqual("Pixiv", api.APIName);
            Assert.AreEqual(new Version(2, 0), api.Version);
            Assert.AreEqual(new object[] { "", "", 100m }, api.DefaultParams);
            Assert.AreEqual(api.DefaultParams, api.Params);

            api.Params = new object[] { "user", "secret", 150m };
            Assert.AreEqual(new object[] { "user", "secret", 150m }, api.Params);
        }
    }
}
