// Stand-in for the MSI database library (not served by any registry), written from its caller in Setup
// (UpgradeManager): the Windows Installer functions of msi.dll that it needs. Windows Installer exists
// only on Windows; elsewhere every call throws PlatformNotSupportedException.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Pahvant.MSI
{
    /// <summary>
    /// Declares the string-taking msi.dll functions in their Unicode (W) forms, and Check turns any
    /// non-zero status into a Win32Exception. GetString first calls with a 257-character buffer; on
    /// ERROR_MORE_DATA it retries once, with the size Windows Installer reported plus one for the
    /// terminator.
    /// </summary>
    internal static class NativeMethods
    {
        public const uint ERROR_SUCCESS = 0;
        public const uint ERROR_MORE_DATA = 234;
        public const uint ERROR_NO_MORE_ITEMS = 259;

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiOpenDatabaseW")]
        public static extern uint MsiOpenDatabase(string databasePath, IntPtr persist, out IntPtr database);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiDatabaseOpenViewW")]
        public static extern uint MsiDatabaseOpenView(IntPtr database, string query, out IntPtr view);

        [DllImport("msi.dll")]
        public static extern uint MsiViewExecute(IntPtr view, IntPtr record);

        [DllImport("msi.dll")]
        public static extern uint MsiViewFetch(IntPtr view, out IntPtr record);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiRecordGetStringW")]
        public static extern uint MsiRecordGetString(IntPtr record, uint field, StringBuilder value, ref uint length);

        [DllImport("msi.dll")]
        public static extern uint MsiCloseHandle(IntPtr handle);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiQueryProductStateW")]
        public static extern int MsiQueryProductState(string productCode);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiGetProductInfoW")]
        public static extern uint MsiGetProductInfo(string productCode, string property, StringBuilder value, ref uint length);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiEnumRelatedProductsW")]
        public static extern uint MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint index, StringBuilder productCode);

        public static void EnsureWindows()
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("Windows Installer (msi.dll) is only available on Windows.");
        }

        public static void Check(uint result, string operation)
        {
            if (result != ERROR_SUCCESS)
                throw new Win32Exception((int)result, operation + " failed with Windows Installer error " + result + ".");
        }

        /// <summary>Calls a Windows Installer function that fills a string buffer, growing the buffer when asked.</summary>
        public static string GetString(Func<StringBuilder, uint[], uint> call, string operation)
        {
            var length = new uint[] { 256 };
            var buffer = new StringBuilder((int)length[0] + 1);
            length[0] = (uint)buffer.Capacity;
            var result = call(buffer, length);
            if (result == ERROR_MORE_DATA)
            {
                buffer = new StringBuilder((int)length[0] + 1);
                length[0] = (uint)buffer.Capacity;
                result = call(buffer, length);
            }
            Check(result, operation);
            return buffer.ToString();
        }
    }
}
