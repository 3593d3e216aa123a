/*
 * Carries React properties between instances in a WM_COPYDATA message: the properties travel as
 * UTF-8 JSON text in unmanaged memory, tagged REACT_PROPS.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Puffin.CS
{
    public static class ReactPropsMarshaller
    {
        public static void PackAsCopyDataStruct(JObject props, out WindowsAPI.COPYDATASTRUCT cds)
        {
            byte[] data = Encoding.UTF8.GetBytes(props.ToString(Formatting.None));
            cds.tag = new IntPtr((int)AppCommonDefines.COPYDATASTRUCT_TAG.REACT_PROPS);
            cds.cbData = data.Length;
            cds.lpData = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, cds.lpData, data.Length);
        }

        public static void FreeCopyDataStruct(ref WindowsAPI.COPYDATASTRUCT cds)
        {
            // Freeing a zero pointer does nothing, so a struct that was never packed is safe here.
            Marshal.FreeHGlobal(cds.lpData);
            cds.lpData = IntPtr.Zero;
            cds.cbData = 0;
        }

        public static void UnpackCopyDataStruct(ref WindowsAPI.COPYDATASTRUCT cds, out JObject props)
        {
            byte[] data = new byte[cds.cbData];
            Marshal.Copy(cds.lpData, data, 0, cds.cbData);
            props = JObject.Parse(Encoding.UTF8.GetString(data));
        }
    }
}
