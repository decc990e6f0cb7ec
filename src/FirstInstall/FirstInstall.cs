/*
 * Downloads a fixed set of files from pinned HTTPS sources into a local staging directory and
 * checks each one against a pinned size and digest. SourceFile only builds records whose path,
 * URL, size and digest pass strict checks. OfficialHttp opens GET requests, ranged when resuming,
 * and first resolves one checked redirect for the runtime archive. SourceCache.Stage checks the
 * reply headers before writing any byte, streams the body into a .part file, hashes it and renames
 * it to .blob. Partial files resume from their current length. Every cache path must be a
 * directory on a local drive with no reparse points, and every opened file must be a plain file
 * with a single link.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace RalriVo.FirstInstall {
    /// <summary>
    /// Describes one downloadable file by its absolute URL, expected byte size and lowercase hex
    /// digest. Instances come only from the Mojang and Temurin25 factories or from
    /// OfficialClientBackup, so each one has passed the constructor checks.
    /// </summary>
    internal sealed class SourceFile {
        /// <summary>
        /// Upper bound on any pinned size: 2^31 bytes, which is 2 GiB.
        /// </summary>
        internal const long MaxSize = 2147483648L;
        private const string Meta = "https://piston-meta.mojang.com/v1/packages/";
        private const string Data = "https://piston-data.mojang.com/v1/objects/";
        private const string BackupData = "https://launcher.mojang.com/v1/objects/";
        private const string Library = "https://libraries.minecraft.net/";
        private const string Assets = "https://resources.download.minecraft.net/";
        private const string Runtime = "https://github.com/adoptium/temurin25-binaries/releases/download/jdk-25.0.5.1%2B2/OpenJDK25U-jre_x64_windows_hotspot_25.0.5.1_2.zip";
        /// <summary>
        /// An allowed path segment starts with a letter, digit or underscore, followed by up to 95
        /// letters, digits, underscores, plus signs, dots or hyphens. Segments are therefore at
        /// most 96 characters and cannot be empty or contain slashes, backslashes or colons.
        /// </summary>
        private static readonly Regex Segment = new Regex(@"\A[A-Za-z0-9_][A-Za-z0-9_+.\-]{0,95}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches Windows reserved device names case-insensitively, either alone or with any
        /// extension, for example nul or com1.txt.
        /// </summary>
        private static readonly Regex Device = new Regex(@"\A(?:con|prn|aux|nul|com[1-9]|lpt[1-9])(?:\..*)?\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        internal readonly Uri Url; internal readonly string Algorithm, Digest; internal readonly long Size; internal readonly bool IsTemurin;
        /// <summary>
        /// Cache file stem built from the algorithm and the digest, so two records with the same
        /// content share one cached file.
        /// </summary>
        internal string Key { get { return Algorithm + "-" + Digest; } }
        private SourceFile(string url,long size,string algorithm,string digest,bool java) {
            // A sha1 digest must be 40 lowercase hex characters and any other algorithm needs 64.
            // An uppercase digest fails here, which keeps the lowercase comparison in Matches
            // exact.
            if(size<0||size>MaxSize||digest==null||!Regex.IsMatch(digest,algorithm=="sha1"?@"\A[0-9a-f]{40}\z":@"\A[0-9a-f]{64}\z")) throw new InvalidDataException("Unsupported file size or digest in the verified plan.");
            Url=new Uri(url,UriKind.Absolute); Size=size; Algorithm=algorithm; Digest=digest; IsTemurin=java;
        }
        internal static SourceFile Mojang(string path,string url,long size,string sha1) {
            if(path==null||path.Length>512||sha1==null||!Regex.IsMatch(sha1,@"\A[0-9a-f]{40}\z")) throw new InvalidDataException("Unsupported Mojang file record.");
            // Each slash-separated segment must match Segment, must not end with a dot and must
            // not be a device name. This rejects '..', empty segments from doubled slashes, and
            // leading or trailing slashes.
            foreach(string segment in path.Split('/')) if(!Segment.IsMatch(segment)||segment.EndsWith(".",StringComparison.Ordinal)||Device.IsMatch(segment)) throw new InvalidDataException("The plan contains an unsupported file path.");
            string expected;
            // The expected URL is rebuilt from the path and the digest rather than taken from the
            // caller. For example, an asset at game/assets/objects/ab/ab12... must come from the
            // assets host under ab/ab12...
            if(path=="game/versions/26.3/26.3.jar") expected=Data+sha1+"/client.jar";
            else if(path=="game/versions/26.3/26.3.json") expected=Meta+sha1+"/26.3.json";
            else if(path=="game/assets/indexes/34.json") expected=Meta+sha1+"/34.json";
            else if(path=="game/assets/objects/"+sha1.Substring(0,2)+"/"+sha1) expected=Assets+sha1.Substring(0,2)+"/"+sha1;
            else if(path.StartsWith("game/libraries/",StringComparison.Ordinal)&&path.EndsWith(".jar",StringComparison.Ordinal)&&path.IndexOf('/',"game/libraries/".Length)>0) expected=Library+path.Substring("game/libraries/".Length);
            else if(path.StartsWith("game/assets/log_configs/",StringComparison.Ordinal)&&path.EndsWith(".xml",StringComparison.Ordinal)&&path.IndexOf('/',"game/assets/log_configs/".Length)<0) expected=Data+sha1+"/"+Path.GetFileName(path);
            else throw new InvalidDataException("The plan contains an unsupported Mojang route.");
            // The given URL must equal the rebuilt one exactly, and a size of zero is accepted
            // only for asset objects.
            if(!string.Equals(url,expected,StringComparison.Ordinal)||(size==0&&!expected.StartsWith(Assets,StringComparison.Ordinal))) throw new InvalidDataException("The file does not match its official HTTPS source.");
            return new SourceFile(expected,size,"sha1",sha1,false);
        }
        /// <summary>
        /// Returns a second source for the same client jar on the backup host, with the same size
        /// and digest. Returns null when this record is not a sha1 client.jar on the data host.
        /// </summary>
        internal SourceFile OfficialClientBackup() {
            string suffix=Digest+"/client.jar";
            return IsTemurin||Algorithm!="sha1"||Url.AbsoluteUri!=Data+suffix?null:new SourceFile(BackupData+suffix,Size,Algorithm,Digest,false);
        }
        internal static SourceFile Temurin25() {
            // The runtime archive is pinned by SHA-256 and exact size. IsTemurin makes Open send a
            // HEAD request first.
            return new SourceFile(Runtime,58599439L,"sha256","3260a1b9899f30ac80d737daafc053042c525249f52d066101fbf81d78d73f25",true);
        }
    }

    /// <summary>
    /// Bundles a response's status, headers and body with an optional owner, so a single Dispose
    /// releases both.
    /// </summary>
    internal sealed class BinaryReply:IDisposable {
        internal readonly int Status; internal readonly WebHeaderCollection Headers; internal readonly Stream Body; private readonly IDisposable lifetime;
        internal BinaryReply(int status,WebHeaderCollection headers,Stream body,IDisposable scope=null) { Status=status; Headers=headers; Body=body; lifetime=scope; }
        /// <summary>
        /// The finally releases the owner even when closing the body throws.
        /// </summary>
        public void Dispose() { try { Body.Dispose(); } finally { if(lifetime!=null) lifetime.Dispose(); } }
    }

    internal static class OfficialHttp {
        /// <summary>
        /// Accepts only an absolute HTTPS URL on the default port and the one fixed release-assets
        /// host, with no user info or fragment, a non-root path and at most 8192 characters.
        /// </summary>
        internal static bool AllowedJavaRedirect(Uri target) {
            return target!=null&&target.IsAbsoluteUri&&target.Scheme==Uri.UriSchemeHttps&&target.IsDefaultPort&&target.UserInfo.Length==0&&target.Fragment.Length==0&&target.Host=="release-assets.githubusercontent.com"&&target.AbsolutePath.Length>1&&target.AbsoluteUri.Length<=8192;
        }
        /// <summary>
        /// Opens a GET for the file, as a range from offset to the last pinned byte when offset is
        /// positive. The caller owns the returned reply.
        /// </summary>
        internal static BinaryReply Open(SourceFile file,long offset,CancellationToken cancel) {
            Uri target=file.Url;
            // For the runtime archive, a HEAD reply of 200 keeps the original URL. Any other
            // status must be 301, 302, 303, 307 or 308 with exactly one Location that passes
            // AllowedJavaRedirect, and that location becomes the GET target. Only one hop is
            // taken.
            if(file.IsTemurin) {
                HttpWebRequest probe=Request(target,"HEAD");
                // Registering Abort lets cancellation interrupt the blocking HEAD. The
                // registration and the response are both released when the block ends.
                using(CancellationTokenRegistration ignored=cancel.Register(probe.Abort)) using(HttpWebResponse head=Receive(probe,cancel)) {
                    int status=(int)head.StatusCode;
                    if(status!=200) {
                        string[] location=head.Headers.GetValues("Location");
                        Uri next;
                        if(status!=301&&status!=302&&status!=303&&status!=307&&status!=308||location==null||location.Length!=1||!Uri.TryCreate(location[0],UriKind.Absolute,out next)||!AllowedJavaRedirect(next)) throw new InvalidDataException("Temurin did not return an approved download location.");
                        target=next;
                    }
                }
            }
            HttpWebRequest request=Request(target,"GET");
            // For a 1000-byte file resumed at 400, this requests bytes 400 through 999.
            if(offset>0) request.AddRange(offset,file.Size-1);
            // RequestLifetime keeps the cancellation registration armed while the body is read and
            // is handed to BinaryReply so it is disposed along with the reply.
            RequestLifetime lifetime=new RequestLifetime(cancel.Register(request.Abort));
            // If receiving fails, no reply exists to own the lifetime, so it is disposed here
            // before rethrowing.
            try { lifetime.Response=Receive(request,cancel); return new BinaryReply((int)lifetime.Response.StatusCode,lifetime.Response.Headers,lifetime.Response.GetResponseStream(),lifetime); }
            catch { lifetime.Dispose(); throw; }
        }
        /// <summary>
        /// Times a download of the first min(64 KiB, Size) bytes and returns the elapsed Stopwatch
        /// ticks. Returns null for the runtime archive, for a zero size, for a body that is not
        /// exactly count bytes long, or on any I/O, HTTP, header or cancellation failure.
        /// </summary>
        internal static long? MeasureClientPrefix(SourceFile source,CancellationToken token) {
            int count=(int)Math.Min(64L*1024,source.Size); if(count<=0||source.IsTemurin) return null;
            // The 1800 ms timeouts override the 20 s defaults set by Request, so a slow source
            // gives null instead of blocking.
            Stopwatch timer=Stopwatch.StartNew(); HttpWebRequest request=Request(source.Url,"GET"); request.Timeout=request.ReadWriteTimeout=1800;
            request.AddRange(0,count-1);
            try {
                using(token.Register(request.Abort))
                using(HttpWebResponse response=Receive(request,token))
                using(BinaryReply reply=new BinaryReply((int)response.StatusCode,response.Headers,response.GetResponseStream())) {
                    // The headers must describe exactly bytes 0 through count-1 of the pinned size
                    // before the body is read.
                    SourceCache.ValidateRangeSample(reply,count,source.Size);
                    byte[] block=new byte[8192]; int remaining=count;
                    while(remaining>0) { token.ThrowIfCancellationRequested(); int read=reply.Body.Read(block,0,Math.Min(block.Length,remaining)); if(read==0) return null; remaining-=read; }
                    // One extra read must reach end of stream, so a body longer than the range
                    // gives null. Cancellation after reading also gives null.
                    return reply.Body.ReadByte()==-1&&!token.IsCancellationRequested?timer.ElapsedTicks:(long?)null;
                }
            } catch(IOException) { return null; } catch(WebException) { return null; } catch(InvalidDataException) { return null; } catch(OperationCanceledException) { return null; }
        }
        /// <summary>
        /// Shared request setup. It raises the connection limit to at least 8 and disables
        /// decompression while asking for identity encoding, so byte counts match the pinned size.
        /// It also sets 20 s timeouts and turns off default credentials.
        /// </summary>
        private static HttpWebRequest Request(Uri url,string method) {
            HttpWebRequest request=LauncherHttp.CreateRequest(url);
            request.Method=method; request.ServicePoint.ConnectionLimit=Math.Max(8,request.ServicePoint.ConnectionLimit);
            request.AutomaticDecompression=DecompressionMethods.None; request.Timeout=20000; request.ReadWriteTimeout=20000;
            request.Headers[HttpRequestHeader.AcceptEncoding]="identity"; request.UserAgent="WindowsFirstInstall/1.0"; request.UseDefaultCredentials=false; return request;
        }
        /// <summary>
        /// Converts every WebException into an IOException carrying the HTTP status or the failure
        /// status, after closing any error response. If cancellation caused the failure,
        /// OperationCanceledException is thrown instead.
        /// </summary>
        private static HttpWebResponse Receive(HttpWebRequest request,CancellationToken cancel) {
            cancel.ThrowIfCancellationRequested();
            try { return (HttpWebResponse)request.GetResponse(); }
            catch(WebException error) { HttpWebResponse response=error.Response as HttpWebResponse; int code=response==null?0:(int)response.StatusCode; if(error.Response!=null) error.Response.Close(); cancel.ThrowIfCancellationRequested(); throw new IOException(code==0?"Official source request failed: "+error.Status:"Official source returned HTTP "+code); }
        }
        /// <summary>
        /// Response is assigned after construction, so Dispose closes it only if it was received
        /// and then always disposes the registration.
        /// </summary>
        private sealed class RequestLifetime:IDisposable {
            internal HttpWebResponse Response; private readonly CancellationTokenRegistration registration; internal RequestLifetime(CancellationTokenRegistration registration) { this.registration=registration; }
            public void Dispose() { try { if(Response!=null) Response.Close(); } finally { registration.Dispose(); } }
        }
    }

    /// <summary>
    /// Thrown when the body ends before the pinned size. The .part file keeps the bytes already
    /// written, so a later Stage resumes from there.
    /// </summary>
    internal sealed class DownloadInterrupted:IOException { internal DownloadInterrupted():base("The download ended early. The saved part can be resumed."){} }

    /// <summary>
    /// Staging directory named mc-source- plus 16 hex characters and recognised by a .fixture
    /// marker file with exact contents. Downloads stay as &lt;Key&gt;.part until verified and are
    /// then renamed to &lt;Key&gt;.blob.
    /// </summary>
    internal sealed class SourceCache {
        internal readonly string Root; private const int Block=64*1024; private static readonly byte[] Marker=System.Text.Encoding.ASCII.GetBytes("windows-first-install-source-cache-v1\n");
        /// <summary>
        /// Follows the Win32 BY_HANDLE_FILE_INFORMATION layout. Only Attributes and Links are read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct ByHandleFileInformation { internal uint Attributes,CreatedLow,CreatedHigh,AccessedLow,AccessedHigh,WrittenLow,WrittenHigh,VolumeSerialNumber,SizeHigh,SizeLow,Links,FileIndexHigh,FileIndexLow; }
        [DllImport("kernel32.dll",SetLastError=true)] private static extern bool GetFileInformationByHandle(SafeFileHandle handle,out ByHandleFileInformation info);
        private SourceCache(string root) { Root=root; }
        internal static SourceCache Create(string localParent) {
            string parent=CheckedDirectory(localParent); string root=Path.Combine(parent,"mc-source-"+Guid.NewGuid().ToString("N").Substring(0,16));
            return CreateAt(root);
        }
        /// <summary>
        /// The directory name uses the first 16 characters of the 64-character plan digest, so
        /// repeating the same plan reopens the same directory and resumes its partial files.
        /// </summary>
        internal static SourceCache OpenForPlan(string parent,string planDigest) {
            if(planDigest==null||!Regex.IsMatch(planDigest,@"\A[0-9a-f]{64}\z")) throw new InvalidDataException("Invalid plan identifier.");
            string root=Path.Combine(CheckedDirectory(parent),"mc-source-"+planDigest.Substring(0,16));
            return Directory.Exists(root)?Open(root):CreateAt(root);
        }
        private static SourceCache CreateAt(string root) {
            // An existing directory is refused. The marker is written with CreateNew and flushed
            // to disk before Open checks it.
            if(Directory.Exists(root)) throw new IOException("The private staging path already exists.");
            Directory.CreateDirectory(root); using(FileStream fixture=OpenFile(Path.Combine(root,".fixture"),FileMode.CreateNew,FileAccess.Write,FileShare.None)) { fixture.Write(Marker,0,Marker.Length); fixture.Flush(true); }
            return Open(root);
        }
        internal static SourceCache Open(string root) {
            // Checks the directory chain, the name pattern and the marker, so folders this class
            // did not set up are refused.
            root=CheckedDirectory(root); if(!Regex.IsMatch(Path.GetFileName(root),@"\Amc-source-[0-9a-f]{16}\z")) throw new InvalidDataException("Not an isolated source cache."); SourceCache cache=new SourceCache(root); cache.CheckMarker(); return cache;
        }
        private void CheckMarker() {
            // The marker must match byte for byte and in length. Stage calls this again on every
            // use.
            CheckedDirectory(Root); using(FileStream fixture=OpenFile(Path.Combine(Root,".fixture"),FileMode.Open,FileAccess.Read,FileShare.Read)) { if(fixture.Length!=Marker.Length) throw new InvalidDataException("Invalid cache marker."); foreach(byte expected in Marker) if(fixture.ReadByte()!=expected) throw new InvalidDataException("Invalid cache marker."); }
        }
        internal string PartialPath(SourceFile file) { return Path.Combine(Root,file.Key+".part"); }
        internal string ReadyPath(SourceFile file) { return Path.Combine(Root,file.Key+".blob"); }
        internal long Stage(SourceFile file,CancellationToken cancel,Action<long> progress=null) { return Stage(file,OfficialHttp.Open,cancel,progress); }
        /// <summary>
        /// Brings one file to the ready state and returns the bytes downloaded in this call, or 0
        /// when a verified .blob already exists. The open parameter lets a different transfer
        /// source be supplied.
        /// </summary>
        internal long Stage(SourceFile file,Func<SourceFile,long,CancellationToken,BinaryReply> open,CancellationToken cancel,Action<long> progress=null) {
            cancel.ThrowIfCancellationRequested(); if(file==null||open==null) throw new ArgumentNullException(); CheckMarker();
            // An exclusive handle on .transfer-lock serializes Stage calls for this cache. A
            // concurrent second call fails to open the lock instead of waiting.
            using(OpenFile(Path.Combine(Root,".transfer-lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)) {
                // An existing .blob is rechecked and never overwritten.
                string part=PartialPath(file),ready=ReadyPath(file); if(Present(ready)) { if(!Matches(file,ready,cancel)) throw new InvalidDataException("A cached file failed verification; it was not overwritten."); return 0; }
                bool hadPartial=Present(part); long offset=0;
                // The resume offset is the current .part length. For example, a 1000-byte file
                // with 400 bytes saved resumes at 400.
                if(hadPartial) { using(FileStream checkpoint=OpenFile(part,FileMode.Open,FileAccess.Read,FileShare.Read)) offset=checkpoint.Length; }
                // A part longer than the pinned size cannot be resumed, so it is deleted.
                if(offset>file.Size) { File.Delete(part); throw new InvalidDataException("The temporary download exceeded its pinned size and was discarded."); }
                // A part already at full size skips the network and goes straight to hashing.
                if(!hadPartial||offset!=file.Size) {
                    using(BinaryReply reply=open(file,offset,cancel)) {
                        Validate(reply,offset,file.Size);
                        // A fresh part uses CreateNew, so it fails if a file appeared in the
                        // meantime. On resume the length is checked again so the file cannot have
                        // changed since it was measured.
                        using(FileStream output=OpenFile(part,hadPartial?FileMode.Open:FileMode.CreateNew,FileAccess.Write,FileShare.Read)) {
                            if(output.Length!=offset) throw new IOException("The saved download changed before resuming.");
                            output.Position=offset; Copy(reply.Body,output,offset,file.Size,cancel,progress);
                        }
                    }
                }
                // A complete part that fails the size or digest check is deleted, so the next call
                // restarts from 0.
                if(!Matches(file,part,cancel)) { File.Delete(part); throw new InvalidDataException("The downloaded file failed its pinned checksum and was discarded."); }
                // Continuing the example, a file resumed at 400 returns 600.
                cancel.ThrowIfCancellationRequested(); File.Move(part,ready); return file.Size-offset;
            }
        }
        private static void Validate(BinaryReply reply,long offset,long size) {
            string encoding=Header(reply.Headers,"Content-Encoding",false);
            // A full download needs status 200 and a resume needs 206. Chunked transfer and any
            // encoding other than identity are refused.
            if(reply.Status!=(offset==0?200:206)||Header(reply.Headers,"Transfer-Encoding",false)!=null||(encoding!=null&&!string.Equals(encoding,"identity",StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("The official reply did not match the requested range and encoding.");
            long advertised;
            if(!long.TryParse(Header(reply.Headers,"Content-Length",true),NumberStyles.None,CultureInfo.InvariantCulture,out advertised)||advertised!=size-offset) throw new InvalidDataException("The official reply did not match the pinned length.");
            // A resume needs exactly bytes offset-(size-1)/size, such as bytes 400-999/1000. A
            // full download must have no Content-Range at all.
            string expected=offset==0?null:string.Format(CultureInfo.InvariantCulture,"bytes {0}-{1}/{2}",offset,size-1,size);
            if(!string.Equals(Header(reply.Headers,"Content-Range",offset!=0),expected,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The official reply did not match the pinned byte range.");
        }
        /// <summary>
        /// The speed sample needs status 206, Content-Length equal to count and a Content-Range of
        /// bytes 0-(count-1)/size.
        /// </summary>
        internal static void ValidateRangeSample(BinaryReply reply,int count,long size) {
            string encoding=Header(reply.Headers,"Content-Encoding",false); string expected=string.Format(CultureInfo.InvariantCulture,"bytes 0-{0}/{1}",count-1,size);
            if(reply.Status!=206||Header(reply.Headers,"Transfer-Encoding",false)!=null||(encoding!=null&&!string.Equals(encoding,"identity",StringComparison.OrdinalIgnoreCase))||Header(reply.Headers,"Content-Length",true)!=count.ToString(CultureInfo.InvariantCulture)||!string.Equals(Header(reply.Headers,"Content-Range",true),expected,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The official source did not provide the bounded test range.");
        }
        private static string Header(WebHeaderCollection headers,string name,bool required) {
            // Returns the single trimmed value of a header. Absence is allowed only when the
            // header is not required, and repeated headers or a comma in the value count as
            // ambiguous.
            string[] values=headers.GetValues(name); if(values==null&&!required) return null; if(values==null||values.Length!=1||values[0].IndexOf(',')>=0) throw new InvalidDataException("Missing or ambiguous download header: "+name); return values[0].Trim(new char[]{' ','\t'});
        }
        private static void Copy(Stream body,FileStream output,long offset,long size,CancellationToken cancel,Action<long> progress) {
            // Each read asks for one byte more than remains, so an oversized body is detected
            // rather than silently cut. At position 999 of 1000, it asks for 2 bytes.
            long position=offset; byte[] block=new byte[Block];
            // The finally flushes to disk on every exit, so the saved part length matches what a
            // later resume measures.
            try {
                while(true) {
                    // When the token is set, a read failure is reported as cancellation, since
                    // Abort causes that failure.
                    cancel.ThrowIfCancellationRequested(); int read; try { read=body.Read(block,0,(int)Math.Min(Block,size-position+1)); } catch(IOException) { cancel.ThrowIfCancellationRequested(); throw; } catch(WebException) { cancel.ThrowIfCancellationRequested(); throw; }
                    if(read==0) { if(position!=size) throw new DownloadInterrupted(); return; }
                    // Extra bytes make the part shrink back to its starting length, so only this
                    // reply's bytes are dropped.
                    if(read<0||read>size-position) { output.SetLength(offset); throw new InvalidDataException("The body exceeded its advertised length; new bytes were discarded."); }
                    // progress receives the absolute position, which includes the resumed offset.
                    output.Write(block,0,read); position+=read; if(progress!=null) progress(position);
                }
            } finally { output.Flush(true); }
        }
        /// <summary>
        /// A length other than Size fails before hashing, and reading past Size also fails if the
        /// file grows meanwhile. The digest is compared as lowercase hex.
        /// </summary>
        private static bool Matches(SourceFile file,string name,CancellationToken cancel) {
            using(FileStream input=OpenFile(name,FileMode.Open,FileAccess.Read,FileShare.Read)) using(HashAlgorithm hash=file.Algorithm=="sha1"?(HashAlgorithm)SHA1.Create():SHA256.Create()) {
                if(input.Length!=file.Size) return false; byte[] block=new byte[Block]; long read=0; int count;
                while(true) { cancel.ThrowIfCancellationRequested(); count=input.Read(block,0,block.Length); if(count==0) break; read+=count; if(read>file.Size) return false; hash.TransformBlock(block,0,count,block,0); }
                hash.TransformFinalBlock(block,0,0); return read==file.Size&&BitConverter.ToString(hash.Hash).Replace("-","").ToLowerInvariant()==file.Digest;
            }
        }
        private static string CheckedDirectory(string path) {
            string full=Path.GetFullPath(path);
            // Requires a drive-letter path under 140 characters, which rules out UNC paths.
            if(!Regex.IsMatch(full,@"\A[A-Za-z]:\\")||full.Length>=140) throw new InvalidDataException("Use a short isolated directory on a local Windows drive.");
            // Walks every ancestor up to the root and rejects any entry that is not a directory or
            // is a reparse point.
            for(DirectoryInfo cursor=new DirectoryInfo(full);cursor!=null;cursor=cursor.Parent) { FileAttributes attributes=File.GetAttributes(cursor.FullName); if((attributes&FileAttributes.Directory)==0||(attributes&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Indirect staging folders are not accepted."); }
            return full;
        }
        /// <summary>
        /// Returns false when the path is missing. A directory, device or reparse point throws
        /// instead of being treated as absent.
        /// </summary>
        private static bool Present(string path) { try { CheckFileAttributes(File.GetAttributes(path)); return true; } catch(FileNotFoundException) { return false; } }
        private static void CheckFileAttributes(FileAttributes attributes) { if((attributes&(FileAttributes.Directory|FileAttributes.Device|FileAttributes.ReparsePoint))!=0) throw new InvalidDataException("Indirect or non-file staging entries are not accepted."); }
        private static FileStream OpenFile(string path,FileMode mode,FileAccess access,FileShare share) {
            // Modes other than CreateNew are checked with Present before opening. CreateNew fails
            // on any existing entry anyway.
            if(mode!=FileMode.CreateNew) Present(path); FileStream stream=new FileStream(path,mode,access,share,Block);
            // The opened handle itself must not be a directory, device or reparse point and must
            // have exactly one link. If it fails, the stream is disposed before rethrowing.
            try { ByHandleFileInformation file; if(!GetFileInformationByHandle(stream.SafeFileHandle,out file)) throw new IOException("Cannot verify Windows staging file information."); CheckFileAttributes((FileAttributes)file.Attributes); if(file.Links!=1) throw new InvalidDataException("Hard-linked staging files are not accepted."); return stream; }
            catch { stream.Dispose(); throw; }
        }
    }
}
