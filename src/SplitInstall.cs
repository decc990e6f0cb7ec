using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace RalriVo {
    // A first install that cannot go on now. The message is shown to the player; downloaded files are kept.
    internal sealed class FirstInstallUnavailable:IOException { internal FirstInstallUnavailable(string message):base(message){} }
}

namespace RalriVo.FirstInstall {
    // The official sources of a split first install. The plan (game-install-files-sources.json) is not signed itself:
    // the signed contract binds the release identity, a sequence and the SHA-256 of the exact plan bytes.
    //   plan:     {"schema":1,"vanilla":[{"path","url","size","sha1"},...],"runtime":{"url","size","sha256"}}
    //   contract: {"schema":1,"version","gameVersion","protocol","sequence","planSha256"}
    internal sealed class SplitSourcePlan {
        private const int MaxFiles=20000;
        private static readonly JavaScriptSerializer Json=new JavaScriptSerializer{ MaxJsonLength=8*1024*1024, RecursionLimit=16 };
        internal readonly string PlanDigest; internal readonly int Sequence; internal readonly IReadOnlyDictionary<string,SourceFile> Vanilla; internal readonly SourceFile Runtime;
        private SplitSourcePlan(string digest,int sequence,Dictionary<string,SourceFile> vanilla,SourceFile runtime) { PlanDigest=digest; Sequence=sequence; Vanilla=vanilla; Runtime=runtime; }
        internal static SplitSourcePlan Verify(byte[] planBytes,byte[] contract,byte[] contractSignature,string key,string version,string gameVersion,int protocol,int minimumSequence) {
            // An empty signature array gets past this check. Only null is refused here.
            if(planBytes==null||planBytes.Length==0||contract==null||contract.Length==0||contractSignature==null) throw new InvalidDataException("首装来源清单格式不正确。");
            // Nothing is parsed before the contract's signature is checked.
            if(!LauncherCore.Verify(contract,contractSignature,key)) throw new InvalidDataException("首装来源签名不正确，已停止下载。");
            // The digest is 64 lowercase hex characters. The string comparison is ordinal, so the
            // contract must use lowercase too.
            string digest; using(SHA256 hash=SHA256.Create()) digest=BitConverter.ToString(hash.ComputeHash(planBytes)).Replace("-","").ToLowerInvariant();
            Dictionary<string,object> terms=Read(contract,"schema","version","gameVersion","protocol","sequence","planSha256");
            if(Number(terms["schema"])!=1) throw new InvalidDataException("首装来源清单格式不支持。");
            // A mismatched release is reported to the player as unavailable, not as a format
            // error.
            if(terms["version"] as string!=version||terms["gameVersion"] as string!=gameVersion||Number(terms["protocol"])!=protocol) throw new FirstInstallUnavailable("首装来源与当前游戏版本不一致，请稍后再试。");
            long sequence=Number(terms["sequence"]);
            // A sequence below the minimum is refused as expired. The upper bound allows the int
            // cast in the constructor call.
            if(sequence<minimumSequence||sequence>int.MaxValue) throw new FirstInstallUnavailable("首装来源已过期，请稍后再试。");
            // The plan bytes are parsed only after their digest matches the signed contract.
            if(terms["planSha256"] as string!=digest) throw new InvalidDataException("首装来源清单与签名不一致。");
            Dictionary<string,object> plan=Read(planBytes,"schema","vanilla","runtime");
            IList listed=plan["vanilla"] as IList;
            // Between 1 and 20000 files are accepted.
            if(Number(plan["schema"])!=1||listed==null||listed.Count==0||listed.Count>MaxFiles) throw new InvalidDataException("首装来源清单格式不支持。");
            Dictionary<string,SourceFile> vanilla=new Dictionary<string,SourceFile>(StringComparer.Ordinal);
            foreach(object item in listed) {
                Dictionary<string,object> file=Fields(item,"path","url","size","sha1"); string path=file["path"] as string;
                // Paths are compared ordinally, so paths that differ only in case count as
                // different files.
                if(path==null||vanilla.ContainsKey(path)) throw new InvalidDataException("首装来源清单有重复或无效的文件。");
                vanilla.Add(path,SourceFile.Mojang(path,file["url"] as string,Number(file["size"]),file["sha1"] as string));
            }
            Dictionary<string,object> java=Fields(plan["runtime"],"url","size","sha256"); SourceFile runtime=SourceFile.Temurin25();
            // The plan cannot pick its own Java. Its runtime entry must match the built-in
            // Temurin25 source exactly.
            if(java["url"] as string!=runtime.Url.OriginalString||Number(java["size"])!=runtime.Size||java["sha256"] as string!=runtime.Digest) throw new InvalidDataException("首装来源的 Java 不是固定版本。");
            return new SplitSourcePlan(digest,(int)sequence,vanilla,runtime);
        }
        private static Dictionary<string,object> Read(byte[] bytes,params string[] keys) {
            object document;
            // The strict decoder throws on invalid UTF-8, and that error derives from
            // ArgumentException, so it is caught below.
            try { document=Json.DeserializeObject(new UTF8Encoding(false,true).GetString(bytes)); }
            catch(ArgumentException) { throw new InvalidDataException("首装来源清单格式不正确。"); }
            catch(InvalidOperationException) { throw new InvalidDataException("首装来源清单格式不正确。"); }
            return Fields(document,keys);
        }
        // Every object has exactly the named fields; anything unknown is refused rather than ignored.
        private static Dictionary<string,object> Fields(object value,params string[] keys) {
            Dictionary<string,object> fields=value as Dictionary<string,object>;
            if(fields==null||fields.Count!=keys.Length||!keys.All(fields.ContainsKey)) throw new InvalidDataException("首装来源清单格式不支持。");
            return fields;
        }
        private static long Number(object value) {
            // Only integers are accepted. Numbers given as strings or decimals are refused.
            if(value is int) return (int)value; if(value is long) return (long)value;
            throw new InvalidDataException("首装来源清单格式不支持。");
        }
    }

    // A split first install checked by LauncherCore.VerifySplitInstall: the signed layout, its plan and the layout's raw SHA-256.
    internal sealed class SplitInstallJob {
        internal readonly Release Layout; internal readonly SplitSourcePlan Plan; internal readonly string LayoutDigest;
        internal SplitInstallJob(Release current,Release layout,SplitSourcePlan plan,string layoutDigest) { Layout=layout; Plan=plan; LayoutDigest=layoutDigest; }
    }

    // The official files of one plan, downloaded and verified into that plan's private cache.
    internal sealed class PreparedSourceBatch {
        internal readonly IReadOnlyDictionary<string,string> Blobs; internal readonly SourceCache[] Caches;
        private PreparedSourceBatch(Dictionary<string,string> blobs,SourceCache[] caches) { Blobs=blobs; Caches=caches; }
        // sourceMode is the setting 首次安装下载源: 0 自动, 1 官方主源, 2 官方备用（仅游戏本体）.
        internal static PreparedSourceBatch Download(string work,string planDigest,IEnumerable<SourceFile> sources,Func<SourceFile,long,CancellationToken,BinaryReply> open,Action<long,long> progress,CancellationToken token,int sourceMode) {
            SourceCache cache=SourceCache.OpenForPlan(work,planDigest);
            // Files with the same digest share one blob.
            Dictionary<string,SourceFile> files=new Dictionary<string,SourceFile>(StringComparer.Ordinal);
            // When two sources share a Key, the first one listed is used.
            foreach(SourceFile file in sources) if(!files.ContainsKey(file.Key)) files.Add(file.Key,file);
            Dictionary<string,string> blobs=new Dictionary<string,string>(StringComparer.Ordinal);
            // The total counts each distinct file once.
            long total=files.Values.Sum(f=>f.Size),done=0;
            foreach(SourceFile file in files.Values) {
                token.ThrowIfCancellationRequested();
                // Progress inside a file is offset by the bytes already finished. With files of
                // 100 and 50, position 20 of the second reports 120/150.
                long before=done; Action<long> report=delegate(long position) { if(progress!=null) progress(before+position,total); };
                SourceFile[] routes=Routes(file,cache,open,sourceMode,token);
                for(int attempt=0;;attempt++) {
                    // A failure moves on to the next route only while one remains and no
                    // cancellation is pending. The last route's error propagates.
                    try { cache.Stage(routes[attempt],open??OfficialHttp.Open,token,report); break; }
                    catch(Exception error) when(attempt+1<routes.Length&&!token.IsCancellationRequested&&(error is IOException||error is WebException||error is InvalidDataException)) { /* the other official source continues the same file */ }
                }
                done+=file.Size; blobs.Add(file.Key,cache.ReadyPath(file));
                if(progress!=null) progress(done,total);
            }
            return new PreparedSourceBatch(blobs,new[]{cache});
        }
        // Only the client jar has a second source; both carry the same pinned bytes, so either may resume the other's part.
        // 自动 measures both official sources, except for a file already cached or a given opener.
        private static SourceFile[] Routes(SourceFile file,SourceCache cache,Func<SourceFile,long,CancellationToken,BinaryReply> open,int sourceMode,CancellationToken token) {
            SourceFile backup=file.OfficialClientBackup();
            if(backup==null||sourceMode==1) return new[]{file};
            if(sourceMode==2) return new[]{backup};
            // Measuring is skipped when a custom opener is given or the file is already cached.
            // The main source goes first in that case.
            if(open!=null||File.Exists(cache.ReadyPath(file))) return new[]{file,backup};
            long? main=OfficialHttp.MeasureClientPrefix(file,token),spare=OfficialHttp.MeasureClientPrefix(backup,token);
            // The backup goes first only when its measurement succeeded and is smaller than the
            // main one, or when the main one could not be measured.
            return spare!=null&&(main==null||spare<main)?new[]{backup,file}:new[]{file,backup};
        }
    }
}
