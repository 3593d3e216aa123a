using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Puffin.CS;
using Xunit;

namespace Puffin.Tests
{
    public class MessageFormatTests
    {
        [Fact]
        public void ReactPropsComeBackFromACopyDataStruct()
        {
            var props = new JObject
            {
                ["initialURL"] = "https://例え.jp/パス?q=ü",
                ["incognitoMode"] = true,
                ["devMode"] = true,
            };

            WindowsAPI.COPYDATASTRUCT cds;
            ReactPropsMarshaller.PackAsCopyDataStruct(props, out cds);
            JObject unpacked;
            try
            {
                Assert.Equal((int)AppCommonDefines.COPYDATASTRUCT_TAG.REACT_PROPS, cds.tag.ToInt32());
                ReactPropsMarshaller.UnpackCopyDataStruct(ref cds, out unpacked);
            }
            finally
            {
                ReactPropsMarshaller.FreeCopyDataStruct(ref cds);
            }

            Assert.True(JToken.DeepEquals(props, unpacked));
            Assert.Equal(IntPtr.Zero, cds.lpData);
        }

        [Fact]
        public async Task LongFormValueReadsBackUnchanged()
        {
            string value = String.Concat(Enumerable.Repeat("at Puffin.App & x=1 ü中 ", 5000)).Substring(0, 100000);
            var content = new LongFormUrlEncodedContent(new[]
            {
                new System.Collections.Generic.KeyValuePair<string, string>("stack", value),
                new System.Collections.Generic.KeyValuePair<string, string>("os", "Windows 10"),
            });

            string[] pairs = (await content.ReadAsStringAsync()).Split('&');
            Assert.Equal("application/x-www-form-urlencoded", content.Headers.ContentType.MediaType);
            Assert.Equal(new[] { "stack=", "os=" }, pairs.Select(pair => pair.Substring(0, pair.IndexOf('=') + 1)));
            Assert.Equal(value, WebUtility.UrlDecode(pairs[0].Substring("stack=".Length)));
            Assert.Equal("Windows 10", WebUtility.UrlDecode(pairs[1].Substring("os=".Length)));
        }
    }
}
