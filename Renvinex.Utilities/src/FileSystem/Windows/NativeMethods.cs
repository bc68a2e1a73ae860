/*
 * Declares the Win32 and NT imports behind the Windows file system code, plus managed wrappers
 * that turn failed calls into Win32Exception, HRESULTs or status values. Structs and classes
 * mirror native layouts and go to the imports by value, by reference or as raw buffers.
 * SafeFindHandle and SafeFindVolumeHandle close their search handles when disposed. The
 * end-of-file setter and the size query check the operating system first and use RandomAccess off
 * Windows, so they also work elsewhere. Reparse data is written and read through
 * REPARSE_GUID_DATA_BUFFER's byte layout, and privilege, rename and delete-on-close helpers act on
 * an already open token or file handle.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Renvinex.Utilities.FileSystem.Windows
{
    /// <summary>
    /// The Win32 and NT calls of <see cref="WindowsFileSystem"/> and the uncached file stream
    /// (kernel32, ntdll, advapi32). Windows only, but for the file size and end of file that the uncached file
    /// stream also asks elsewhere.
    /// </summary>
    public static class NativeMethods
    {
        private const string Kernel32 = "kernel32.dll";
        private const string NtDll = "ntdll.dll";
        private const string AdvApi32 = "advapi32.dll";

        /// <summary>
        /// Creation disposition passed to CreateFileRaw, which takes a raw uint, so the volume and
        /// metadata helpers can ask to open existing objects only.
        /// </summary>
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_READ_ATTRIBUTES = 0x80;
        /// <summary>
        /// Needed so CreateFileRaw can open directories as well as files.
        /// </summary>
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        /// <summary>
        /// Create option that makes NtCreateFile read the object name as a binary file id relative
        /// to RootDirectory rather than as a path.
        /// </summary>
        private const uint FILE_OPEN_BY_FILE_ID = 0x00002000;
        private const uint OBJ_CASE_INSENSITIVE = 0x40;
        private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
        private const uint FSCTL_SET_REPARSE_POINT = 0x000900A4;
        private const uint FSCTL_GET_REPARSE_POINT = 0x000900A8;
        private const uint FSCTL_DELETE_REPARSE_POINT = 0x000900AC;
        private const int FileFsSectorSizeInformation = 11;
        /// <summary>
        /// Size of the output buffer GetReparsePoint hands to FSCTL_GET_REPARSE_POINT; FromBytes
        /// then reads only the bytes the call reports as returned.
        /// </summary>
        private const int MaximumReparseDataBufferSize = 16 * 1024;

        #region Types

        /// <summary>
        /// Only Success is named; NtCreateFileByID returns other NTSTATUS values as unnamed members
        /// of this enum.
        /// </summary>
        public enum NtStatus : uint
        {
            Success = 0
        }

        [Flags]
        public enum MoveFileFlags : uint
        {
            MOVEFILE_REPLACE_EXISTING = 0x1,
            MOVEFILE_COPY_ALLOWED = 0x2,
            MOVEFILE_DELAY_UNTIL_REBOOT = 0x4,
            MOVEFILE_WRITE_THROUGH = 0x8
        }

        /// <summary>Flags of SetSystemFileCacheSize.</summary>
        public static class FileCacheFlags
        {
            public const uint FILE_CACHE_MAX_HARD_ENABLE = 0x1;
            public const uint FILE_CACHE_MAX_HARD_DISABLE = 0x2;
            public const uint FILE_CACHE_MIN_HARD_ENABLE = 0x4;
            public const uint FILE_CACHE_MIN_HARD_DISABLE = 0x8;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class WIN32_FIND_DATA
        {
            public uint dwFileAttributes;
            public uint ftCreationTime_dwLowDateTime;
            public uint ftCreationTime_dwHighDateTime;
            public uint ftLastAccessTime_dwLowDateTime;
            public uint ftLastAccessTime_dwHighDateTime;
            public uint ftLastWriteTime_dwLowDateTime;
            public uint ftLastWriteTime_dwHighDateTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            /// <summary>
            /// The fixed sizes make the marshaler copy inline character arrays of exactly the
            /// native length, keeping later fields at their native offsets.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WIN32_FIND_STREAM_DATA
        {
            public long StreamSize;
            /// <summary>
            /// Filled by FindFirstStream and FindNextStream; HasNamedDataStream compares this name
            /// in the ":name:$DATA" form.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 296)]
            public string cStreamName;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BY_HANDLE_FILE_INFORMATION
        {
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint dwVolumeSerialNumber;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint nNumberOfLinks;
            public uint nFileIndexHigh;
            public uint nFileIndexLow;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FILE_FS_SECTOR_SIZE_INFORMATION
        {
            public uint LogicalBytesPerSector;
            public uint PhysicalBytesPerSectorForAtomicity;
            public uint PhysicalBytesPerSectorForPerformance;
            public uint FileSystemEffectivePhysicalBytesPerSectorForAtomicity;
            public uint Flags;
            public uint ByteOffsetForSectorAlignment;
            public uint ByteOffsetForPartitionAlignment;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct STORAGE_ACCESS_ALIGNMENT_DESCRIPTOR
        {
            public uint Version;
            public uint Size;
            public uint BytesPerCacheLine;
            public uint BytesOffsetForCacheAlignment;
            public uint BytesPerLogicalSector;
            public uint BytesPerPhysicalSector;
            public uint BytesOffsetForSectorAlignment;
        }

        /// <summary>
        /// The query input of DeviceIoControlGetAlignment; AdditionalParameters stands for the
        /// one-byte array that ends the native struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct STORAGE_PROPERTY_QUERY
        {
            public int PropertyId;
            public int QueryType;
            public byte AdditionalParameters;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FILE_END_OF_FILE_INFO
        {
            public long EndOfFile;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FILE_BASIC_INFO
        {
            public long CreationTime;
            public long LastAccessTime;
            public long LastWriteTime;
            public long ChangeTime;
            public uint FileAttributes;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FILE_DISPOSITION_INFO
        {
            [MarshalAs(UnmanagedType.U1)]
            public bool DeleteFile;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct IO_STATUS_BLOCK
        {
            public IntPtr Status;
            public IntPtr Information;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct OBJECT_ATTRIBUTES
        {
            /// <summary>
            /// Must be set to the struct's own size before the struct goes to NtCreateFile, as
            /// NtCreateFileByID does.
            /// </summary>
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TOKEN_PRIVILEGES
        {
            public uint PrivilegeCount;
            public LUID Luid;
            public uint Attributes;
        }

        /// <summary>
        /// A reparse point with a GUID: its tag, GUID and data.
        /// </summary>
        public sealed class REPARSE_GUID_DATA_BUFFER
        {
            /// <summary>Tag (4), data length (2), reserved (2) and GUID (16).</summary>
            public const int HeaderSize = 24;

            public REPARSE_GUID_DATA_BUFFER(uint reparseTag, Guid reparseGuid, byte[] reparseBuffer)
            {
                ReparseTag = reparseTag;
                ReparseGuid = reparseGuid;
                ReparseBuffer = reparseBuffer ?? new byte[0];
            }

            public uint ReparseTag { get; }

            public Guid ReparseGuid { get; }

            public byte[] ReparseBuffer { get; }

            /// <summary>
            /// Layout: tag at 0, 16-bit data length at 4, two reserved bytes at 6 left zero, GUID
            /// at 8 and data from 24. With 10 data bytes and withData true the result is 34 bytes;
            /// with withData false it is the 24-byte header with length 0, as DeleteReparsePoint
            /// sends.
            /// </summary>
            internal byte[] ToBytes(bool withData)
            {
                int dataLength = withData ? ReparseBuffer.Length : 0;
                var bytes = new byte[HeaderSize + dataLength];
                BitConverter.GetBytes(ReparseTag).CopyTo(bytes, 0);
                // The field holds 16 bits, so the cast keeps only the low 16 bits of a longer
                // buffer's length, while Array.Copy still copies every byte.
                BitConverter.GetBytes((ushort)dataLength).CopyTo(bytes, 4);
                ReparseGuid.ToByteArray().CopyTo(bytes, 8);
                Array.Copy(ReparseBuffer, 0, bytes, HeaderSize, dataLength);
                return bytes;
            }

            /// <summary>
            /// length is the byte count the device call returned. The data length is the smaller of
            /// the stored field and what follows the header: with 30 bytes returned and a field of
            /// 10, 6 bytes are copied. Fewer than 24 bytes gives a negative count, which Math.Max
            /// turns into an empty array.
            /// </summary>
            internal static REPARSE_GUID_DATA_BUFFER FromBytes(byte[] bytes, int length)
            {
                uint tag = BitConverter.ToUInt32(bytes, 0);
                int dataLength = Math.Min(BitConverter.ToUInt16(bytes, 4), length - HeaderSize);
                var guidBytes = new byte[16];
                Array.Copy(bytes, 8, guidBytes, 0, 16);
                var data = new byte[Math.Max(0, dataLength)];
                Array.Copy(bytes, HeaderSize, data, 0, data.Length);
                return new REPARSE_GUID_DATA_BUFFER(tag, new Guid(guidBytes), data);
            }
        }

        /// <summary>
        /// The base class counts both 0 and -1 (INVALID_HANDLE_VALUE) as invalid, so a failed
        /// FindFirstFile or FindFirstStream shows up as IsInvalid rather than a usable handle.
        /// </summary>
        public sealed class SafeFindHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public SafeFindHandle() : base(true)
            {
            }

            /// <summary>
            /// Search handles must be closed with FindClose rather than CloseHandle; SafeHandle
            /// runs this once when disposed or finalized.
            /// </summary>
            protected override bool ReleaseHandle() => FindClose(handle);
        }

        public sealed class SafeFindVolumeHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public SafeFindVolumeHandle() : base(true)
            {
            }

            /// <summary>
            /// Volume search handles have their own closing call, FindVolumeClose.
            /// </summary>
            protected override bool ReleaseHandle() => FindVolumeCloseNative(handle);
        }

        #endregion

        #region Imports

        [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "FindFirstFileW")]
        public static extern SafeFindHandle FindFirstFile(string fileName, [In, Out] WIN32_FIND_DATA findData);

        [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "FindNextFileW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool FindNextFile(SafeFindHandle findHandle, [In, Out] WIN32_FIND_DATA findData);

        [DllImport(Kernel32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool FindClose(IntPtr findHandle);

        [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "FindFirstStreamW")]
        private static extern SafeFindHandle FindFirstStream(string fileName, int infoLevel, out WIN32_FIND_STREAM_DATA findStreamData, uint flags);

        [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "FindNextStreamW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool FindNextStream(SafeFindHandle findHandle, out WIN32_FIND_STREAM_DATA findStreamData);

        [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetFileAttributesW")]
        private static extern uint GetFileAttributes(string fileName);

        [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetFileAttributesW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetFileAttributes(string fileName, FileAttributes attributes);

        [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateHardLinkW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CreateHardLink(string fileName, string existingFileName, IntPtr securityAttributes);

        [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileW")]
        public static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, FileShare shareMode, IntPtr securityAttributes,
            FileMode creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        /// <summary>
        /// Same entry point as CreateFile, but with a raw uint disposition so the OPEN_EXISTING
        /// constant can be passed.
        /// </summary>
        [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileW")]
        private static extern SafeFileHandle CreateFileRaw(string fileName, uint desiredAccess, FileShare shareMode, IntPtr securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateDirectoryW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CreateDirectory(string pathName, IntPtr securityAttributes);

        [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "RemoveDirectoryW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool RemoveDirectory(string pathName);

        [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "DeleteFileW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeleteFile(string fileName);

        [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "MoveFileExW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool MoveFileEx(string existingFileName, string newFileName, MoveFileFlags flags);

        [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetFullPathNameW")]
        private static extern uint GetFullPathNameNative(string fileName, uint bufferLength, StringBuilder buffer, IntPtr filePart);

        [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetVolumePathNameW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetVolumePathName(string fileName, StringBuilder volumePathName, uint bufferLength);

        [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "FindFirstVolumeW")]
        public static extern SafeFindVolumeHandle FindFirstVolume(StringBuilder volumeName, uint bufferLength);

        [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "FindNextVolumeW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool FindNextVolume(SafeFindVolumeHandle findVolume, StringBuilder volumeName, uint bufferLength);

        [DllImport(Kernel32, SetLastError = true, EntryPoint = "FindVolumeClose")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool FindVolumeCloseNative(IntPtr findVolume);

        [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetVolumeNameForVolumeMountPointW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetVolumeNameForVolumeMountPoint(string volumeMountPoint, StringBuilder volumeName, uint bufferLength);

        [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryDosDeviceW")]
        public static extern uint QueryDosDevice(string deviceName, StringBuilder targetPath, uint max);

        [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetVolumeInformationW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, uint volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemNameBuffer, uint fileSystemNameSize);

        [DllImport(Kernel32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetFileInformationByHandle(SafeFileHandle file, out BY_HANDLE_FILE_INFORMATION fileInformation);

        /// <summary>
        /// Four overloads of one entry point, one per payload shape; the integer class number must
        /// match the struct or buffer passed, and size must be its byte size.
        /// </summary>
        [DllImport(Kernel32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetFileInformationByHandle(SafeFileHandle file, int fileInformationClass, ref FILE_END_OF_FILE_INFO info, uint size);

        [DllImport(Kernel32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetFileInformationByHandle(SafeFileHandle file, int fileInformationClass, ref FILE_BASIC_INFO info, uint size);

        [DllImport(Kernel32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetFileInformationByHandle(SafeFileHandle file, int fileInformationClass, ref FILE_DISPOSITION_INFO info, uint size);

        [DllImport(Kernel32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetFileInformationByHandle(SafeFileHandle file, int fileInformationClass, IntPtr info, uint size);

        [DllImport(Kernel32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetFileSizeEx(SafeFileHandle file, out long fileSize);

        [DllImport(Kernel32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetFilePointerEx(SafeFileHandle file, long distanceToMove, out long newFilePointer, uint moveMethod);

        [DllImport(Kernel32, EntryPoint = "SetFileValidData", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetFileValidDataNative(SafeFileHandle file, long validDataLength);

        [DllImport(Kernel32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetSystemFileCacheSize(IntPtr minimumFileCacheSize, IntPtr maximumFileCacheSize, uint flags);

        [DllImport(Kernel32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, byte[] inBuffer, int inBufferSize,
            byte[] outBuffer, int outBufferSize, out int bytesReturned, IntPtr overlapped);

        [DllImport(Kernel32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, ref STORAGE_PROPERTY_QUERY inBuffer, int inBufferSize,
            out STORAGE_ACCESS_ALIGNMENT_DESCRIPTOR outBuffer, int outBufferSize, out int bytesReturned, IntPtr overlapped);

        [DllImport(Kernel32)]
        private static extern IntPtr GetCurrentProcess();

        [DllImport(NtDll)]
        private static extern uint NtQueryVolumeInformationFile(SafeFileHandle file, out IO_STATUS_BLOCK ioStatusBlock,
            out FILE_FS_SECTOR_SIZE_INFORMATION information, uint length, int fsInformationClass);

        [DllImport(NtDll)]
        private static extern NtStatus NtCreateFile(out SafeFileHandle file, uint desiredAccess, ref OBJECT_ATTRIBUTES objectAttributes,
            out IO_STATUS_BLOCK ioStatusBlock, IntPtr allocationSize, uint fileAttributes, FileShare shareAccess,
            uint createDisposition, uint createOptions, IntPtr eaBuffer, uint eaLength);

        [DllImport(AdvApi32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out SafeAccessTokenHandle tokenHandle);

        [DllImport(AdvApi32, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LookupPrivilegeValueW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out LUID luid);

        [DllImport(AdvApi32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool AdjustTokenPrivileges(SafeAccessTokenHandle tokenHandle, [MarshalAs(UnmanagedType.Bool)] bool disableAllPrivileges,
            ref TOKEN_PRIVILEGES newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);

        #endregion

        #region Helpers

        /// <summary>The HRESULT of a Win32 error code.</summary>
        public static int MakeHRFromErrorCode(int errorCode)
        {
            // Puts a Win32 code into the HRESULT form with failure bit and Win32 facility: error 5
            // becomes 0x80070005. Codes above 0xFFFF would OR into the facility bits.
            return unchecked((int)0x80070000 | errorCode);
        }

        /// <summary>The system's text for a Win32 error, with the path it concerns.</summary>
        public static string GetMessage(int errorCode, string path)
        {
            // Win32Exception looks up the system text for the code; with path "C:\x" the result is
            // that text followed by " : 'C:\x'".
            string message = new Win32Exception(errorCode).Message;
            return string.IsNullOrEmpty(path) ? message : message + " : '" + path + "'";
        }

        /// <summary>The attributes of a file or directory, or null if it cannot be queried.</summary>
        public static FileAttributes? NtQueryAttributesFile(string path)
        {
            // GetFileAttributes returns 0xFFFFFFFF (INVALID_FILE_ATTRIBUTES) on failure, which is
            // mapped to null instead of throwing.
            uint attributes = GetFileAttributes(path);
            return attributes == uint.MaxValue ? null : (FileAttributes)attributes;
        }

        /// <summary>
        /// Resolves a path against the current directory. A result that does not fit the
        /// 260-character buffer makes the call return the size it needs, counting the terminator,
        /// and the call is repeated once with a buffer that large.
        /// </summary>
        public static string GetFullPathName(string path)
        {
            var buffer = new StringBuilder(260);
            uint length = GetFullPathNameNative(path, (uint)buffer.Capacity, buffer, IntPtr.Zero);
            if (length > buffer.Capacity)
            {
                buffer = new StringBuilder((int)length);
                length = GetFullPathNameNative(path, (uint)buffer.Capacity, buffer, IntPtr.Zero);
            }
            // Zero means the call failed; the parameterless Win32Exception takes the last Win32
            // error, which SetLastError keeps for it.
            if (length == 0)
            {
                throw new Win32Exception();
            }
            return buffer.ToString();
        }

        /// <summary>Opens a volume (e.g. "C:") for device queries.</summary>
        public static SafeFileHandle GetVolumeHandle(string root)
        {
            // "C:\" becomes "\\.\C:": the trailing backslash is trimmed, since with it the path
            // names the root directory instead of the volume device. Desired access 0 opens the
            // volume for device queries without read or write rights.
            return CreateFileRaw(@"\\.\" + root.TrimEnd('\\'), 0, FileShare.ReadWrite, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero);
        }

        /// <summary>Opens a file or directory for reading its attributes only.</summary>
        public static SafeFileHandle GetHandleForMeta(string path)
        {
            // Sharing read, write and delete keeps this attributes-only handle from blocking other
            // openers of the same file.
            return CreateFileRaw(path, FILE_READ_ATTRIBUTES, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero);
        }

        /// <summary>The sector sizes of the volume of an open file; returns the NTSTATUS (0 = success).</summary>
        public static uint QuerySectorInformationFile(SafeFileHandle handle, out FILE_FS_SECTOR_SIZE_INFORMATION information)
        {
            // The IO_STATUS_BLOCK is discarded, and the NTSTATUS comes back unchanged for the
            // caller to check.
            return NtQueryVolumeInformationFile(handle, out _, out information, (uint)Marshal.SizeOf<FILE_FS_SECTOR_SIZE_INFORMATION>(), FileFsSectorSizeInformation);
        }

        /// <summary>The access alignment of a volume (IOCTL_STORAGE_QUERY_PROPERTY, StorageAccessAlignmentProperty).</summary>
        public static bool DeviceIoControlGetAlignment(SafeFileHandle volume, out STORAGE_ACCESS_ALIGNMENT_DESCRIPTOR alignment)
        {
            // PropertyId 6 with QueryType 0 is a standard query for the alignment property named
            // in the summary; the call's bool result is returned, leaving alignment unset on
            // failure.
            var query = new STORAGE_PROPERTY_QUERY { PropertyId = 6, QueryType = 0 };
            return DeviceIoControl(volume, IOCTL_STORAGE_QUERY_PROPERTY, ref query, Marshal.SizeOf<STORAGE_PROPERTY_QUERY>(),
                out alignment, Marshal.SizeOf<STORAGE_ACCESS_ALIGNMENT_DESCRIPTOR>(), out _, IntPtr.Zero);
        }

        /// <summary>Opens a file by its 64-bit id, relative to an open handle of its volume.</summary>
        public static NtStatus NtCreateFileByID(out SafeFileHandle handle, uint access, SafeFileHandle rootHandle, ulong fileId,
            out IO_STATUS_BLOCK ioStatus, IntPtr allocationSize, uint fileAttributes, FileShare share, uint createDisposition, uint options)
        {
            // Both native buffers are freed in finally after NtCreateFile returns, since the
            // UNICODE_STRING points into idBuffer and the call reads them both.
            IntPtr idBuffer = Marshal.AllocHGlobal(8);
            IntPtr name = Marshal.AllocHGlobal(Marshal.SizeOf<UNICODE_STRING>());
            bool addedRef = false;
            try
            {
                Marshal.WriteInt64(idBuffer, unchecked((long)fileId));
                // The "name" is the 8 raw bytes of the id, not text; Length 8 is its byte count.
                // fDeleteOld is false because the memory is freshly allocated and holds no earlier
                // structure.
                Marshal.StructureToPtr(new UNICODE_STRING { Length = 8, MaximumLength = 8, Buffer = idBuffer }, name, false);
                // Holds a reference on the root handle so it cannot be closed and its value reused
                // while the raw value sits in OBJECT_ATTRIBUTES; it is released in finally only if
                // the reference was taken.
                rootHandle.DangerousAddRef(ref addedRef);
                var attributes = new OBJECT_ATTRIBUTES
                {
                    Length = Marshal.SizeOf<OBJECT_ATTRIBUTES>(),
                    RootDirectory = rootHandle.DangerousGetHandle(),
                    ObjectName = name,
                    Attributes = OBJ_CASE_INSENSITIVE
                };
                // FILE_OPEN_BY_FILE_ID is always added to the caller's options so the id is read
                // relative to RootDirectory.
                return NtCreateFile(out handle, access, ref attributes, out ioStatus, allocationSize, fileAttributes, share,
                    createDisposition, options | FILE_OPEN_BY_FILE_ID, IntPtr.Zero, 0);
            }
            finally
            {
                if (addedRef)
                {
                    rootHandle.DangerousRelease();
                }
                Marshal.FreeHGlobal(name);
                Marshal.FreeHGlobal(idBuffer);
            }
        }

        /// <summary>Sets the end of the file; off Windows through the portable call.</summary>
        public static bool SetFileInformationByHandle(SafeFileHandle handle, FILE_END_OF_FILE_INFO info)
        {
            // Off Windows the length is set by RandomAccess.SetLength, and only an IOException
            // becomes false; any other exception still reaches the caller.
            if (!OperatingSystem.IsWindows())
            {
                try
                {
                    RandomAccess.SetLength(handle, info.EndOfFile);
                    return true;
                }
                catch (IOException)
                {
                    return false;
                }
            }

            // The class number 6 has to match FILE_END_OF_FILE_INFO, passed by reference with its
            // own size.
            return SetFileInformationByHandle(handle, 6, ref info, (uint)Marshal.SizeOf<FILE_END_OF_FILE_INFO>());
        }

        /// <summary>Sets the valid data length (Windows only: other systems have none to set, and false is given).</summary>
        public static bool SetFileValidData(SafeFileHandle file, long validDataLength)
        {
            // The && stops the native call from being reached off Windows, where false is returned
            // at once.
            return OperatingSystem.IsWindows() && SetFileValidDataNative(file, validDataLength);
        }

        public static bool SetFileInformationByHandle(SafeFileHandle handle, FILE_BASIC_INFO info)
        {
            // The class number 0 matches FILE_BASIC_INFO; failure comes back as false, not an
            // exception.
            return SetFileInformationByHandle(handle, 0, ref info, (uint)Marshal.SizeOf<FILE_BASIC_INFO>());
        }

        /// <summary>Renames the file of an open handle (FileRenameInfo).</summary>
        public static void SetFileRenameOnClose(SafeFileHandle handle, string newPath, bool replaceIfExists)
        {
            // FILE_RENAME_INFO: ReplaceIfExists (padded to a pointer), RootDirectory, FileNameLength, FileName
            int nameOffset = IntPtr.Size * 2 + 4;
            // Name length in bytes for UTF-16, without terminator, as FileNameLength expects.
            int nameBytes = newPath.Length * 2;
            // Two more bytes hold the terminating null. On 64-bit the name starts at 20, so "C:\a"
            // (4 chars, 8 bytes) needs 20 + 8 + 2 = 30 bytes.
            int size = nameOffset + nameBytes + 2;
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // Zeroes the whole buffer, so the padding, a null RootDirectory and the terminator
                // are all zero before the set fields are written.
                for (int i = 0; i < size; i++)
                {
                    Marshal.WriteByte(buffer, i, 0);
                }
                Marshal.WriteByte(buffer, 0, (byte)(replaceIfExists ? 1 : 0));
                // FileNameLength sits after the flag padded to a pointer and the RootDirectory
                // pointer, at twice the pointer size.
                Marshal.WriteInt32(buffer, IntPtr.Size * 2, nameBytes);
                Marshal.Copy(newPath.ToCharArray(), 0, buffer + nameOffset, newPath.Length);
                // Class 3 is the rename class named in the summary; failure throws with the last
                // Win32 error.
                if (!SetFileInformationByHandle(handle, 3, buffer, (uint)size))
                {
                    throw new Win32Exception();
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>Marks the file of an open handle to be deleted when its last handle closes (FileDispositionInfo).</summary>
        public static void SetFileDeleteOnClose(SafeFileHandle handle, bool delete)
        {
            var info = new FILE_DISPOSITION_INFO { DeleteFile = delete };
            // Passing false clears an earlier delete mark; failure throws with the last Win32
            // error.
            if (!SetFileInformationByHandle(handle, 4, ref info, (uint)Marshal.SizeOf<FILE_DISPOSITION_INFO>()))
            {
                throw new Win32Exception();
            }
        }

        public static long GetFileSize(SafeFileHandle handle)
        {
            // Off Windows the size comes from RandomAccess.GetLength; on Windows a failed
            // GetFileSizeEx throws.
            if (!OperatingSystem.IsWindows())
            {
                return RandomAccess.GetLength(handle);
            }

            if (!GetFileSizeEx(handle, out long size))
            {
                throw new Win32Exception();
            }
            return size;
        }

        /// <summary>Moves the file pointer; the new position, or -1 with the Win32 error.</summary>
        public static long SetFilePointer(SafeFileHandle handle, long offset, SeekOrigin origin, out int error)
        {
            // SeekOrigin Begin, Current and End (0, 1, 2) have the same values as FILE_BEGIN,
            // FILE_CURRENT and FILE_END, so the cast needs no mapping.
            if (SetFilePointerEx(handle, offset, out long position, (uint)origin))
            {
                error = 0;
                return position;
            }
            // The error is read right after the failed call, before any other call can overwrite
            // it.
            error = Marshal.GetLastWin32Error();
            return -1;
        }

        /// <summary>Closes a volume search handle.</summary>
        public static void FindVolumeClose(SafeFindVolumeHandle handle)
        {
            // Dispose makes the handle run FindVolumeCloseNative through ReleaseHandle; SafeHandle
            // releases the handle only once, even if disposed again.
            handle.Dispose();
        }

        /// <summary>
        /// Whether a file has the named data stream (":name:$DATA"); with shouldRemove given, only a
        /// stream it accepts counts.
        /// </summary>
        public static bool HasNamedDataStream(string filePath, string streamName, Func<WIN32_FIND_STREAM_DATA, bool> shouldRemove)
        {
            // The using block closes the search handle on every path, including the early returns
            // inside the loop.
            using (var handle = FindFirstStream(filePath, 0, out WIN32_FIND_STREAM_DATA data, 0))
            {
                // No stream found, or a file that cannot be opened, shows up as an invalid handle
                // and counts as no match.
                if (handle.IsInvalid)
                {
                    return false;
                }
                // A do-while, because FindFirstStream already filled data with the first stream,
                // which must be checked before FindNextStream overwrites it.
                do
                {
                    // Names compare case-insensitively, and the stream must also pass shouldRemove
                    // when one is given; without one, a name match alone is enough.
                    if (string.Equals(data.cStreamName, streamName, StringComparison.OrdinalIgnoreCase) &&
                        (shouldRemove == null || shouldRemove(data)))
                    {
                        return true;
                    }
                }
                while (FindNextStream(handle, out data));
            }
            return false;
        }

        /// <summary>Enables a privilege (e.g. "SeManageVolumePrivilege") for this process.</summary>
        /// <exception cref="Win32Exception">The privilege could not be enabled.</exception>
        public static void GrantPrivilegeToCurrentProcess(string privilege)
        {
            // Token access rights, the enabled flag and the error code that AdjustTokenPrivileges
            // uses to report a partial grant.
            const uint TOKEN_ADJUST_PRIVILEGES = 0x20;
            const uint TOKEN_QUERY = 0x8;
            const uint SE_PRIVILEGE_ENABLED = 0x2;
            const int ERROR_NOT_ALL_ASSIGNED = 1300;

            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out SafeAccessTokenHandle token))
            {
                throw new Win32Exception();
            }
            using (token)
            {
                // A null system name looks up the privilege on the local machine.
                if (!LookupPrivilegeValue(null, privilege, out LUID luid))
                {
                    throw new Win32Exception();
                }
                var privileges = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
                // AdjustTokenPrivileges returns true even when the token lacks the privilege,
                // reporting that case only as ERROR_NOT_ALL_ASSIGNED through the last error, so
                // both must be checked.
                if (!AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero) ||
                    Marshal.GetLastWin32Error() == ERROR_NOT_ALL_ASSIGNED)
                {
                    throw new Win32Exception();
                }
            }
        }

        public static void SetReparsePoint(SafeFileHandle handle, REPARSE_GUID_DATA_BUFFER reparseData)
        {
            // Serializes header and data through ToBytes and sends the whole array.
            byte[] bytes = reparseData.ToBytes(true);
            SetReparsePoint(handle, bytes.Length, bytes);
        }

        public static void SetReparsePoint(SafeFileHandle handle, int length, byte[] rawReparseData)
        {
            // The caller gives the byte count, so length may be less than the array's size;
            // failure throws with the last Win32 error.
            if (!DeviceIoControl(handle, FSCTL_SET_REPARSE_POINT, rawReparseData, length, null, 0, out _, IntPtr.Zero))
            {
                throw new Win32Exception();
            }
        }

        public static REPARSE_GUID_DATA_BUFFER GetReparsePoint(SafeFileHandle handle)
        {
            // Fills a fixed 16 KB buffer; returned tells FromBytes how many bytes are valid.
            var buffer = new byte[MaximumReparseDataBufferSize];
            if (!DeviceIoControl(handle, FSCTL_GET_REPARSE_POINT, null, 0, buffer, buffer.Length, out int returned, IntPtr.Zero))
            {
                throw new Win32Exception();
            }
            return REPARSE_GUID_DATA_BUFFER.FromBytes(buffer, returned);
        }

        public static void DeleteReparsePoint(SafeFileHandle handle, uint reparseTag, Guid reparseGuid)
        {
            // Deletion needs only the 24-byte header carrying tag and GUID with data length 0, so
            // ToBytes(false) leaves the data out.
            byte[] header = new REPARSE_GUID_DATA_BUFFER(reparseTag, reparseGuid, null).ToBytes(false);
            if (!DeviceIoControl(handle, FSCTL_DELETE_REPARSE_POINT, header, header.Length, null, 0, out _, IntPtr.Zero))
            {
                throw new Win32Exception();
            }
        }

        #endregion
    }

    /// <summary>File system flags of GetVolumeInformation.</summary>
    public static class ProtocolDefines
    {
        public const uint FILE_SUPPORTS_ENCRYPTION = 0x00020000;
        public const uint FILE_NAMED_STREAMS = 0x00040000;
    }

    /// <summary>What a volume's file system supports.</summary>
    public class VolumeInformation
    {
        public VolumeInformation(bool supportsEncryption, bool supportsNamedStreams)
        {
            SupportsEncryption = supportsEncryption;
            SupportsNamedStreams = supportsNamedStreams;
        }

        public bool SupportsEncryption { get; }

        public bool SupportsNamedStreams { get; }
    }
}
