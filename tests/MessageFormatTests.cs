/*
 * Checks three message formats of the shell. Props are packed into a COPYDATASTRUCT and read back,
 * a long value is sent through LongFormUrlEncodedContent and decoded again, and private native
 * callbacks of PuffinClient are reached by reflection and called as native code would call them.
 * Non-ASCII text and handles wider than 32 bits are used so that lost characters or truncated
 * values make the checks fail.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Puffin.CS;
using ReactNative.Bridge;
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
                // Freeing runs in finally so the unmanaged block is released even when the tag
                // check or the unpack throws.
                ReactPropsMarshaller.FreeCopyDataStruct(ref cds);
            }

            Assert.True(JToken.DeepEquals(props, unpacked));
            // Freeing must also clear the data pointer, so a second free finds nothing to release.
            Assert.Equal(IntPtr.Zero, cds.lpData);
        }

        [Fact]
        public async Task LongFormValueReadsBackUnchanged()
        {
            // 100000 characters with spaces, ampersands, equals signs and non-ASCII letters, all
            // of which must be escaped to survive the form encoding.
            string value = String.Concat(Enumerable.Repeat("at Puffin.App & x=1 ü中 ", 5000)).Substring(0, 100000);
            var content = new LongFormUrlEncodedContent(new[]
            {
                new System.Collections.Generic.KeyValuePair<string, string>("stack", value),
                new System.Collections.Generic.KeyValuePair<string, string>("os", "Windows 10"),
            });

            string[] pairs = (await content.ReadAsStringAsync()).Split('&');
            Assert.Equal("application/x-www-form-urlencoded", content.Headers.ContentType.MediaType);
            // Both keys must come out, in the order they were given, each followed by its '='.
            Assert.Equal(new[] { "stack=", "os=" }, pairs.Select(pair => pair.Substring(0, pair.IndexOf('=') + 1)));
            Assert.Equal(value, WebUtility.UrlDecode(pairs[0].Substring("stack=".Length)));
            Assert.Equal("Windows 10", WebUtility.UrlDecode(pairs[1].Substring("os=".Length)));
        }

        /// <summary>
        /// As puffin_api.dll calls PuffinClient: through the callbacks that PuffinClient hands it.
        /// </summary>
        [Fact]
        public void NativeCallbacksKeepWideOriginsAndHandlesAbove32Bits()
        {
            const BindingFlags privateStatic = BindingFlags.NonPublic | BindingFlags.Static;
            Type enumPermissionType = typeof(PuffinClient).Assembly.GetType("Puffin.PuffinAPI+PuffinClientCallbackEnumPermission");
            Delegate enumPermission = Delegate.CreateDelegate(enumPermissionType, typeof(PuffinClient).GetMethod("EnumPermissionCallback", privateStatic));
            var permissions = new JArray();
            // The GCHandle stands for the JArray on the native side; the callback is expected to
            // add one entry to the list behind it.
            GCHandle list = GCHandle.Alloc(permissions);
            IntPtr origin = Marshal.StringToHGlobalUni("https://例え.jp");
            try
            {
                // Called as native code calls it, with the origin as the library's wide string.
                var call = new DynamicMethod("CallEnumPermission", null, new[] { typeof(IntPtr), typeof(IntPtr), typeof(IntPtr) }, typeof(MessageFormatTests).Module);
                ILGenerator il = call.GetILGenerator();
                // Arguments are pushed in call order, an int 3, the origin pointer, an int 1 and
                // the list handle, and the function pointer goes last, as calli requires.
                il.Emit(OpCodes.Ldc_I4_3);
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Ldc_I4_1);
                il.Emit(OpCodes.Ldarg_2);
                il.Emit(OpCodes.Ldarg_0);
                il.EmitCalli(OpCodes.Calli, CallingConvention.Winapi, null, new[] { typeof(int), typeof(IntPtr), typeof(int), typeof(IntPtr) });
                il.Emit(OpCodes.Ret);
                // The delegate is turned into a native function pointer so the call goes through
                // the same marshalling as a call from the library.
                call.Invoke(null, new object[] { Marshal.GetFunctionPointerForDelegate(enumPermission), origin, GCHandle.ToIntPtr(list) });
            }
            finally
            {
                Marshal.FreeHGlobal(origin);
                list.Free();
            }
            Assert.Equal("https://例え.jp", (string)permissions.Single()["origin"]);

            object pageCallbacks = typeof(PuffinClient).GetField("s_pageCallbacks", privateStatic).GetValue(null);
            var onShowAskSavePasswordDialog = (Delegate)pageCallbacks.GetType().GetField("onShowAskSavePasswordDialog").GetValue(pageCallbacks);
            var client = new PuffinClient(new ReactContext());
            var events = new StringWriter();
            TextWriter console = Console.Out;
            client.OnResume();
            Console.SetOut(events);
            try
            {
                // 0x123456789 is 4886718345 and 0x987654321 is 40926266145 in decimal; both need
                // more than 32 bits, so a truncated handle would print other numbers.
                onShowAskSavePasswordDialog.DynamicInvoke(new IntPtr(0x123456789), new IntPtr(0x987654321));
            }
            finally
            {
                Console.SetOut(console);
                // OnDestroy runs in finally so the client is shut down however the invoke ends.
                client.OnDestroy();
            }
            Assert.Equal("onPageShowAskSavePasswordDialog {\"pageId\":\"4886718345\",\"handleId\":\"40926266145\"}", events.ToString().Trim());
            // FromPageId must turn the decimal text back into the same 64-bit handle that was
            // passed in.
            Assert.Equal(new IntPtr(0x123456789), typeof(PuffinClient).GetMethod("FromPageId", privateStatic).Invoke(null, new object[] { "4886718345" }));
        }
    }
}
