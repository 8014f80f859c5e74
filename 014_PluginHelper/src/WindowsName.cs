/*
 * Resolves a string SID to an account name through advapi32. GetName converts the text SID to a
 * binary one and calls LookupAccountSid once with zero sizes to learn the buffer lengths. It then
 * allocates buffers of those sizes, calls LookupAccountSid again, frees the SID and joins the two
 * parts. Failures in the conversion or in the second lookup are rethrown as a plain Exception
 * carrying the Win32 message.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;


namespace PluginHelper
{

	public class WindowsName
	{

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool LookupAccountSid(
            [In, MarshalAs(UnmanagedType.LPTStr)] string systemName,
            [In] IntPtr sid,
            [Out, MarshalAs(UnmanagedType.LPTStr)] StringBuilder name,
            ref int cbName,
            StringBuilder referencedDomainName,
            ref int cbReferencedDomainName,
            out int use);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool LookupAccountName(
            [In, MarshalAs(UnmanagedType.LPTStr)] string systemName,
            [In, MarshalAs(UnmanagedType.LPTStr)] string accountName,
            [In] IntPtr sid,
            ref int cbSid,
            StringBuilder referencedDomainName,
            ref int cbReferencedDomainName,
            out int use);

        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool ConvertSidToStringSid(
            [In] IntPtr sid,
            [In, Out, MarshalAs(UnmanagedType.LPTStr)] ref string pStringSid);

        [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool ConvertStringSidToSid(
            [In, MarshalAs(UnmanagedType.LPTStr)] string pStringSid,
            ref IntPtr sid);

        public static string GetName(string sid)
        {
            IntPtr pSid = IntPtr.Zero; // 8 bytes on x86_64 architecture
            int capacity = 0;
            int domainCapacity = 0;
            StringBuilder name = new StringBuilder();
            StringBuilder referencedDomainName = new StringBuilder();
            int sidUse;

            if (!ConvertStringSidToSid(sid, ref pSid))
            {
                // The error code is read at once, before FreeHGlobal or any other call can
                // overwrite it.
                int lastWin32Err = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(pSid);
                throw new Exception(new Win32Exception(lastWin32Err).Message);

            }
            
            // Sizing call: with zero capacities it writes the needed lengths, in characters, into
            // capacity and domainCapacity, and its return value is not checked.
            LookupAccountSid(null, pSid, referencedDomainName, ref capacity, name, ref domainCapacity, out sidUse);

            // The variables are crossed against the API's parameters. referencedDomainName, sized
            // by capacity, receives the account name, and name receives the domain, so the
            // returned string reads domain\account.
            name = new StringBuilder(domainCapacity);
            referencedDomainName = new StringBuilder(capacity);
            
            if (!LookupAccountSid(null, pSid, referencedDomainName, ref capacity, name, ref domainCapacity, out sidUse))
            {
                int lastWin32Err = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(pSid);
                throw new Exception(new Win32Exception(lastWin32Err).Message);
            }

            Marshal.FreeHGlobal(pSid);

            return name.ToString() + "\\" + referencedDomainName.ToString();
        }
    }
}
