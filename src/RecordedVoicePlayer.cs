using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace RalriVo
{
    // 站点录音的 MP3 缓存到系统 Temp 下的独立目录，释放时清理。
    internal sealed class RecordedVoicePlayer : IDisposable
    {
        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        private static extern int mciSendString(string command, StringBuilder buffer, int length, IntPtr callback);

        private readonly Func<string, int> command;
        private readonly object gate = new object();
        /// <summary>
        /// Each instance has its own MCI alias, so one player's close never stops another player's
        /// clip.
        /// </summary>
        private readonly string alias = "qv" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Each instance has its own folder, and Dispose deletes only the files this instance
        /// wrote.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "mc-quiz-voice-" + Guid.NewGuid().ToString("N"));
        private readonly HashSet<string> ownedFiles = new HashSet<string>();
        private bool disposed;

        /// <summary>
        /// send replaces the MCI call, for example in tests. A return of 0 is treated as success.
        /// </summary>
        internal RecordedVoicePlayer(Func<string, int> send = null)
        {
            command = send ?? delegate(string text) { return mciSendString(text, null, 0, IntPtr.Zero); };
        }

        internal void Play(string key, Func<byte[]> fetch)
        {
            string path;
            using (SHA256 hash = SHA256.Create())
                path = Path.Combine(folder, BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-", "") + ".mp3");
            bool cached;
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("RecordedVoicePlayer");
                cached = ownedFiles.Contains(path);
            }
            if (!cached)
            {
                // The fetch runs outside the lock so a slow download does not block Dispose. The
                // lock is then rechecked, because another call may have written the file
                // meanwhile.
                byte[] bytes = fetch();
                // The accepted size is 256 bytes to 2 MiB (2097152 = 2×1024×1024).
                if (bytes == null || bytes.Length < 256 || bytes.Length > 2097152) throw new IOException("录音未取到");
                lock (gate)
                {
                    if (disposed) throw new ObjectDisposedException("RecordedVoicePlayer");
                    if (!ownedFiles.Contains(path))
                    {
                        Directory.CreateDirectory(folder);
                        File.WriteAllBytes(path, bytes);
                        ownedFiles.Add(path);
                    }
                }
            }
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("RecordedVoicePlayer");
                // The previous clip on this alias is closed first, and the result is ignored
                // because nothing may be open yet.
                command("close " + alias);
                if (command("open \"" + path + "\" type mpegvideo alias " + alias) != 0) throw new IOException("录音打开失败");
                if (command("play " + alias + " from 0") != 0)
                {
                    command("close " + alias);
                    throw new IOException("录音播放失败");
                }
            }
        }

        /// <summary>
        /// Safe to call more than once. Delete failures are swallowed, and the folder is removed
        /// non-recursively, so it stays whenever a file could not be deleted.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                command("close " + alias);
                foreach (string path in ownedFiles)
                {
                    try {
                        File.Delete(path);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
                try
                {
                    if (Directory.Exists(folder)) Directory.Delete(folder, false);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
