/*
 * Form-url-encoded content, as FormUrlEncodedContent makes it, but with no limit on the length of
 * a value, so that a long stack trace can be sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Puffin
{
    public class LongFormUrlEncodedContent : ByteArrayContent
    {
        public LongFormUrlEncodedContent(IEnumerable<KeyValuePair<string, string>> nameValueCollection)
            : base(Encode(nameValueCollection))
        {
            Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
        }

        private static byte[] Encode(IEnumerable<KeyValuePair<string, string>> nameValueCollection)
        {
            // WebUtility.UrlEncode writes UTF-8 escapes and '+' for a space, with no length limit.
            string form = String.Join("&", nameValueCollection.Select(pair =>
                WebUtility.UrlEncode(pair.Key) + "=" + WebUtility.UrlEncode(pair.Value)));
            return Encoding.ASCII.GetBytes(form);
        }
    }
}
