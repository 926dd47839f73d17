/*
 * A named ring buffer of length-prefixed byte messages lives in a memory-mapped file under the
 * temp directory, so any process that knows the name can open it. Writers first queue on a
 * process-local monitor and then take a one-byte range lock on the .lock file. One reader advances
 * the read position. The write and read positions only grow and are never wrapped; Copy reduces
 * them modulo capacity into the data area after the 24-byte header, splitting any message that
 * crosses the end. Add publishes a message by storing the new write position last, and Peek polls
 * that position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace Cube.KFCLib
{
    /// <summary>
    /// 具名的循環訊息佇列, 放在共享記憶體 (暫存目錄 CCycleQueueSM 下同名的記憶體對應檔), 可跨行程使用;
    /// 每個佇列一個讀取行程; 寫入鎖住同名的 .lock 檔 (跨行程的檔案鎖, 行程內共用一個). 佇列滿時新的訊息丟棄.
    /// 檔頭: [0] 容量 int, [8] 寫入位置 long, [16] 讀取位置 long; 訊息: 長度 int + 內容
    /// </summary>
    public class CCycleQueueSM : IDisposable
    {
        const int HeaderSize = 24;
        /// <summary>
        /// 1 &lt;&lt; 20 = 1,048,576 bytes of data area for a newly sized file.
        /// </summary>
        const int DefaultCapacity = 1 << 20;
        /// <summary>Peek 等待訊息的時間 (毫秒)</summary>
        public const int PeekWaitMs = 100;

        readonly MemoryMappedFile Map_;
        readonly MemoryMappedViewAccessor View_;
        /// <summary>
        /// Taken from the header, not DefaultCapacity, so a file that already exists keeps the
        /// capacity stored in it.
        /// </summary>
        readonly int Capacity_;
        /// <summary>同名佇列的寫入鎖檔, 行程內共用 (關閉同一檔案的其他 handle 會解除行程的檔案鎖)</summary>
        static readonly Dictionary<string, FileStream> WriteLocks_ = new Dictionary<string, FileStream>();
        /// <summary>
        /// Serves both as the cross-process range lock and as the monitor object in Add.
        /// </summary>
        readonly FileStream WriteLock_;

        CCycleQueueSM(string path, bool create)
        {
            // FileShare.ReadWrite lets other instances and processes open and map the same file at
            // the same time.
            using (FileStream fs = new FileStream(path, create ? FileMode.OpenOrCreate : FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                // A file shorter than the header is treated as new: it is sized to header plus
                // default capacity, and the capacity is written at offset 0, where the freshly
                // opened stream is positioned.
                if (fs.Length < HeaderSize)
                {
                    fs.SetLength(HeaderSize + DefaultCapacity);
                    fs.Write(BitConverter.GetBytes(DefaultCapacity), 0, 4);
                }
                // Capacity 0 maps the whole current file length.
                Map_ = MemoryMappedFile.CreateFromFile(fs, null, 0, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, true);
            }
            View_ = Map_.CreateViewAccessor();
            // Read back after mapping, so Create on an existing file uses the stored value.
            Capacity_ = View_.ReadInt32(0);
            // The static dictionary is locked because instances may be constructed on several
            // threads.
            lock (WriteLocks_)
            {
                // The first instance on a path creates the .lock stream, and later instances reuse
                // it; Dispose does not close it.
                if (!WriteLocks_.TryGetValue(path, out WriteLock_))
                    WriteLocks_.Add(path, WriteLock_ = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite));
            }
        }

        /// <summary>
        /// The name becomes the file name as given; the directory is created on every call if it is
        /// missing.
        /// </summary>
        static string PathOf(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "CCycleQueueSM");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        /// <summary>建立佇列 (已存在時沿用)</summary>
        public static CCycleQueueSM Create(string name)
        {
            return new CCycleQueueSM(PathOf(name), true);
        }

        /// <summary>開啟已存在的佇列; 不存在時傳回 null</summary>
        public static CCycleQueueSM Open(string name)
        {
            string path = PathOf(name);
            // Open never creates anything; a missing file yields null.
            return File.Exists(path) ? new CCycleQueueSM(path, false) : null;
        }

        /// <summary>
        /// Releases only the view and the map.
        /// </summary>
        public void Dispose()
        {
            View_.Dispose();
            Map_.Dispose();
        }

        /// <summary>丟棄還沒讀取的訊息</summary>
        public void Clear()
        {
            // Sets the read position equal to the write position, so everything already written is
            // skipped; the write lock is not taken.
            View_.Write(16, View_.ReadInt64(8));
        }

        /// <summary>加入一則訊息</summary>
        public void Add(byte[] msg)
        {
            // Threads of this process wait on the monitor, while other processes are held off by
            // the byte-range lock below.
            lock (WriteLock_)
            {
                while (true)
                {
                    try
                    {
                        // Lock throws IOException while another process holds byte 0, and the loop
                        // retries every 1 ms with no timeout.
                        WriteLock_.Lock(0, 1);
                        break;
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(1);
                    }
                }
                try
                {
                    long w = View_.ReadInt64(8);
                    // A message is dropped silently when the bytes in use plus a 4-byte prefix
                    // plus the body exceed capacity. Example: capacity 100, w=90, r=20, body 30
                    // gives 90+34-20=104>100, so it is dropped.
                    if (w + 4 + msg.Length - View_.ReadInt64(16) > Capacity_)
                        return;
                    // The prefix uses BitConverter byte order, and Peek decodes it the same way.
                    Copy(w, BitConverter.GetBytes(msg.Length), true);
                    Copy(w + 4, msg, true);
                    // The message bytes must be visible before the new write position that Peek
                    // waits on.
                    Thread.MemoryBarrier();
                    View_.Write(8, w + 4 + msg.Length);
                }
                finally
                {
                    // Runs on the full-buffer return too, so the range lock is always released.
                    WriteLock_.Unlock(0, 1);
                }
            }
        }

        /// <summary>取出下一則訊息, 最多等 PeekWaitMs; 沒有訊息時傳回 null</summary>
        public byte[] Peek()
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(PeekWaitMs);
            // The read position is read once; only this reader moves it.
            long r = View_.ReadInt64(16);
            // Positions only grow, so a write position greater than r means at least one complete
            // message is waiting.
            while (View_.ReadInt64(8) <= r)
            {
                if (DateTime.UtcNow >= until)
                    return null;
                Thread.Sleep(1);
            }
            // Keeps the reads of the message bytes after the read of the write position.
            Thread.MemoryBarrier();
            byte[] len = new byte[4];
            Copy(r, len, false);
            byte[] msg = new byte[BitConverter.ToInt32(len, 0)];
            Copy(r + 4, msg, false);
            // Advancing the read position is what gives writers their space back.
            View_.Write(16, r + 4 + msg.Length);
            return msg;
        }

        /// <summary>在循環區讀寫 (超過尾端時接回開頭)</summary>
        void Copy(long pos, byte[] buf, bool write)
        {
            // Example with capacity 100: pos 295 and 10 bytes gives offset 95 and first 5, so 5
            // bytes go at the end and the other 5 at the start of the data area; pos 290 gives
            // first 10 and a zero-length second copy.
            int offset = (int)(pos % Capacity_);
            int first = Math.Min(buf.Length, Capacity_ - offset);
            if (write)
            {
                View_.WriteArray(HeaderSize + offset, buf, 0, first);
                View_.WriteArray(HeaderSize, buf, first, buf.Length - first);
            }
            else
            {
                View_.ReadArray(HeaderSize + offset, buf, 0, first);
                View_.ReadArray(HeaderSize, buf, first, buf.Length - first);
            }
        }
    }
}
