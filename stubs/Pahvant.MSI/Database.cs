// Stand-in for the MSI database library (not served by any registry), written from its caller in Setup
// (UpgradeManager): an MSI database opened read-only, its views and their records, over msi.dll.
using System;

namespace Pahvant.MSI
{
    public class Database : IDisposable
    {
        public enum OpenMode
        {
            ReadOnly
        }

        private IntPtr _handle;

        public Database(string path, OpenMode mode)
        {
            NativeMethods.EnsureWindows();
            // MSIDBOPEN_READONLY is the persist value 0.
            NativeMethods.Check(NativeMethods.MsiOpenDatabase(path, IntPtr.Zero, out _handle), "Opening MSI database " + path);
        }

        /// <summary>Prepares an MSI SQL query; run it with <see cref="View.Execute"/>.</summary>
        public View OpenView(string query)
        {
            if (_handle == IntPtr.Zero)
                throw new ObjectDisposedException(nameof(Database));
            NativeMethods.Check(NativeMethods.MsiDatabaseOpenView(_handle, query, out var view), "Opening MSI view");
            return new View(view);
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                NativeMethods.MsiCloseHandle(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }

    public class View : IDisposable
    {
        private IntPtr _handle;

        internal View(IntPtr handle)
        {
            _handle = handle;
        }

        public void Execute()
        {
            NativeMethods.Check(NativeMethods.MsiViewExecute(_handle, IntPtr.Zero), "Executing MSI view");
        }

        /// <summary>The next row, or null when there are no more.</summary>
        public Record Fetch()
        {
            var result = NativeMethods.MsiViewFetch(_handle, out var record);
            if (result == NativeMethods.ERROR_NO_MORE_ITEMS)
                return null;
            NativeMethods.Check(result, "Fetching MSI record");
            return new Record(record);
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                NativeMethods.MsiCloseHandle(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }

    public class Record
    {
        private readonly IntPtr _handle;

        internal Record(IntPtr handle)
        {
            _handle = handle;
        }

        ~Record()
        {
            NativeMethods.MsiCloseHandle(_handle);
        }

        /// <summary>The value of a field; fields are numbered from 1.</summary>
        public string GetString(int field)
        {
            return NativeMethods.GetString((buffer, length) => NativeMethods.MsiRecordGetString(_handle, (uint)field, buffer, ref length[0]), "Reading MSI record field " + field);
        }
    }
}
