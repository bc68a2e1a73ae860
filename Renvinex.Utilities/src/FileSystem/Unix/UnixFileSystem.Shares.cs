using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32.SafeHandles;
using Mono.Unix.Native;
using Renvinex.Utilities.Streams;

namespace Renvinex.Utilities.FileSystem.Unix
{
    public sealed partial class UnixFileSystem
    {
        /// <summary>
        /// The streams this process holds open, by file (device and inode, so that a file renamed while open stays
        /// held and a new file under its old name is not); a stream that was collected or whose handle was closed
        /// holds the file no more.
        /// </summary>
        private static readonly Dictionary<string, List<WeakReference<SharedFileStream>>> openStreams = new Dictionary<string, List<WeakReference<SharedFileStream>>>();

        /// <summary>
        /// A file stream that keeps the file share it was opened with: on Unix the operating system only takes an
        /// advisory lock for every share but None, so within this process an open is refused with an IOException as
        /// Windows refuses it, when it asks an access that an open stream of the file does not share, or shares less
        /// than an open stream's access.
        /// </summary>
        private sealed class SharedFileStream : SafeFileStream
        {
            private string fileKey;

            private SharedFileStream(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options)
                : base(path, mode, access, share, bufferSize, options)
            {
                Access = access;
                Share = share;
                Handle = SafeFileHandle;
            }

            private FileAccess Access { get; }

            private FileShare Share { get; }

            /// <summary>The handle, kept from the start so that a check never touches the stream another thread uses.</summary>
            private SafeFileHandle Handle { get; }

            public static SharedFileStream Open(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options)
            {
                lock (openStreams)
                {
                    List<WeakReference<SharedFileStream>> streams = null;
                    if (TryGetStat(path, out Stat existing) && openStreams.TryGetValue(FileKey(existing), out streams))
                    {
                        streams.RemoveAll(reference => !reference.TryGetTarget(out SharedFileStream open) || open.Handle.IsClosed);
                        foreach (WeakReference<SharedFileStream> reference in streams)
                        {
                            if (reference.TryGetTarget(out SharedFileStream open) && (!Allows(open.Share, access) || !Allows(share, open.Access)))
                            {
                                throw new IOException("The process cannot access the file '" + path + "' because it is being used by another process.");
                            }
                        }
                    }

                    var stream = new SharedFileStream(path, mode, access, share, bufferSize, options);
                    if (TryGetStat(stream.Handle, out Stat opened))
                    {
                        stream.fileKey = FileKey(opened);
                        if (!openStreams.TryGetValue(stream.fileKey, out streams))
                        {
                            openStreams[stream.fileKey] = streams = new List<WeakReference<SharedFileStream>>();
                        }

                        streams.Add(new WeakReference<SharedFileStream>(stream));
                    }

                    return stream;
                }
            }

            private static string FileKey(Stat stat)
            {
                return stat.st_dev + ":" + stat.st_ino;
            }

            private static bool Allows(FileShare share, FileAccess access)
            {
                return ((access & FileAccess.Read) == 0 || (share & FileShare.Read) != 0)
                       && ((access & FileAccess.Write) == 0 || (share & FileShare.Write) != 0);
            }

            protected override void Dispose(bool disposing)
            {
                try
                {
                    base.Dispose(disposing);
                }
                finally
                {
                    lock (openStreams)
                    {
                        if (fileKey != null && openStreams.TryGetValue(fileKey, out List<WeakReference<SharedFileStream>> streams))
                        {
                            streams.RemoveAll(reference => !reference.TryGetTarget(out SharedFileStream open) || open == this);
                            if (streams.Count == 0)
                            {
                                openStreams.Remove(fileKey);
                            }
                        }

                        fileKey = null;
                    }
                }
            }
        }
    }
}
