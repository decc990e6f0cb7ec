/*
 * Holds a fixed shelf of game entries and the current selection. It maps an install phase to a
 * GameDecision, turns the shelf into plain objects for the web page, and persists the selected id
 * as one small JSON file. ReleaseCatalog offers only the block-english entry and reads no file.
 * LoadIsolated adds the synthetic entry and restores the saved selection. GameActions bundles the
 * page's callbacks for one game.
 */
using System;
using System.IO;
using System.Text;
namespace Privovex.Launcher {
    internal sealed class GameDecision {
        /// <summary>
        /// Flags filled in by Decide or Stop; they describe what the primary action may do for the
        /// current phase.
        /// </summary>
        internal GameRoute Route; internal bool StartsFreshDownload, StartsGame, TouchesFiles, AllowsDirectoryChoice;
    }

    /// <summary>游戏清单、当前选择和运行决策。</summary>
    internal sealed class GameEntry {
        internal readonly string Id, Title, Kind, RoleLabel, DirectoryPrompt;
        internal readonly bool Synthetic;

        internal GameEntry(string id,string title,string kind,string roleLabel,
            string directoryPrompt,bool synthetic) {
            Id=id; Title=title; Kind=kind; RoleLabel=roleLabel;
            DirectoryPrompt=directoryPrompt; Synthetic=synthetic;
        }
    }

    internal sealed class GameLibrary {
        internal const string BlockEnglishId="block-english",SyntheticId="synthetic-shelf",
            SettingsFileName="library-shelf.json";
        internal const string BlockEnglishDirectoryPrompt=
            "选择方块英语的独立游戏目录；没有客户端也可以选择空文件夹。";
        private static readonly GameEntry BlockEnglish=new GameEntry(
            BlockEnglishId,"方块英语","Minecraft Java 版","我的 MC 角色",
            BlockEnglishDirectoryPrompt,false);
        private static readonly GameEntry Synthetic=new GameEntry(
            SyntheticId,"合成条目","合成条目，不是一款游戏","此条目没有角色","",true);
        private readonly GameEntry[] entries;
        /// <summary>
        /// Can name an id that is not on the shelf only through the constructor; Selected then
        /// falls back to the first entry.
        /// </summary>
        private string selectedId;

        private GameLibrary(GameEntry[] entries,string selectedId) {
            this.entries=entries; this.selectedId=selectedId;
        }

        /// <summary>
        /// Reads no settings file, so the selection always starts at block-english.
        /// </summary>
        internal static GameLibrary ReleaseCatalog() {
            return new GameLibrary(new[] { BlockEnglish },BlockEnglishId);
        }

        internal static GameLibrary LoadIsolated(string settingsDirectory) {
            var shelf=new[] { BlockEnglish,Synthetic }; var id=BlockEnglishId;
            string path=ShelfPath(settingsDirectory);
            // A missing file keeps the default. A present file is parsed by ReadSelected, which
            // never returns an id that is off the shelf.
            if(File.Exists(path)) id=ReadSelected(path,shelf);
            return new GameLibrary(shelf,id);
        }

        internal GameEntry Selected {
            get {
                // Linear lookup. If nothing matches, the first entry counts as selected, so
                // Selected is never null for a non-empty shelf.
                for(int i=0;i<entries.Length;i++)
                    if(entries[i].Id==selectedId) return entries[i];
                return entries[0];
            }
        }
        internal string SelectedId { get { return Selected.Id; } }
        internal GameEntry[] Entries { get { return entries; } }

        internal bool TrySelect(string id) {
            // Null, empty or unknown ids return false and leave the selection unchanged.
            if(string.IsNullOrEmpty(id)) return false;
            for(int i=0;i<entries.Length;i++) if(entries[i].Id==id) { selectedId=id; return true; }
            return false;
        }

        internal GameDecision Decide(InstallPhase phase) {
            // A synthetic entry stops everything. Ready starts the game without touching files.
            // Update touches files without starting. Any other phase, such as Missing or Prepared,
            // starts a fresh download.
            if(Selected.Synthetic)
                return Stop(GameRoute.SyntheticShelf,false);
            if(phase==InstallPhase.Ready)
                return new GameDecision { Route=GameRoute.ManagedGame,StartsFreshDownload=false,
                    StartsGame=true,TouchesFiles=false,AllowsDirectoryChoice=true };
            if(phase==InstallPhase.Update)
                return new GameDecision { Route=GameRoute.ManagedGame,StartsFreshDownload=false,
                    StartsGame=false,TouchesFiles=true,AllowsDirectoryChoice=true };
            return new GameDecision { Route=GameRoute.ManagedGame,StartsFreshDownload=true,
                StartsGame=false,TouchesFiles=true,AllowsDirectoryChoice=true };
        }

        internal object[] WebGames() {
            var result=new object[entries.Length];
            for(int i=0;i<entries.Length;i++){
                GameEntry item=entries[i];
                // Anonymous objects for JSON serialization. The selected flag compares against the
                // resolved SelectedId, so a fallback entry is still marked selected.
                result[i]=new { id=item.Id,name=item.Title,synthetic=item.Synthetic,
                    selected=item.Id==SelectedId,kind=item.Kind };
            }
            return result;
        }

        internal void Save(string settingsDirectory) {
            string finalPath=ShelfPath(settingsDirectory);
            Directory.CreateDirectory(Path.GetDirectoryName(finalPath));
            // Built by concatenation without escaping. SelectedId always comes from an entry's
            // constant id, and ReadSelected expects exactly this layout.
            string text="{\"selectedGameId\":\""+SelectedId+"\"}";
            var encoding=new UTF8Encoding(false); string temp=finalPath+".tmp";
            // The text goes to a temp file first and is then swapped in. Replace is used when the
            // target exists, and Move is used otherwise, because Move fails on an existing
            // destination.
            File.WriteAllText(temp,text,encoding);
            if(File.Exists(finalPath)) File.Replace(temp,finalPath,null);
            else File.Move(temp,finalPath);
        }

        private static GameDecision Stop(GameRoute route,bool allowDirectory) {
            return new GameDecision { Route=route,StartsFreshDownload=false,StartsGame=false,
                TouchesFiles=false,AllowsDirectoryChoice=allowDirectory };
        }

        /// <summary>
        /// Resolves the settings file and checks that it lies inside the directory. The trailing
        /// separator on the boundary keeps a sibling such as "C:\sx" from matching root "C:\s".
        /// Blank input throws ArgumentException.
        /// </summary>
        private static string ShelfPath(string settingsDirectory) {
            if(string.IsNullOrWhiteSpace(settingsDirectory))
                throw new ArgumentException("需要单独的设置目录。");
            string root=Path.GetFullPath(settingsDirectory);
            string path=Path.GetFullPath(Path.Combine(root,SettingsFileName));
            string boundary=root.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+
                Path.DirectorySeparatorChar;
            if(!path.StartsWith(boundary,StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("设置文件必须留在单独目录里。");
            return path;
        }

        private static string ReadSelected(string path,GameEntry[] shelf) {
            try {
                var info=new FileInfo(path);
                // Only files of 1 to 128 bytes are read; anything else, like every other failure,
                // falls back to block-english.
                if(info.Length<1 || info.Length>128) return BlockEnglishId;
                string value=File.ReadAllText(path,Encoding.UTF8).Trim();
                const string header="{\"selectedGameId\":\"",tail="\"}";
                // The match is exact apart from outer whitespace. For example,
                // {"selectedGameId":"synthetic-shelf"} yields "synthetic-shelf", while a space
                // after the colon fails the header check.
                if(!value.StartsWith(header,StringComparison.Ordinal) ||
                    !value.EndsWith(tail,StringComparison.Ordinal)) return BlockEnglishId;
                string id=value.Substring(header.Length,value.Length-header.Length-tail.Length);
                // An id that is not on the shelf falls through to the default below.
                for(int i=0;i<shelf.Length;i++) if(shelf[i].Id==id) return id;
            } catch(IOException) { }
            catch(UnauthorizedAccessException) { }
            return BlockEnglishId;
        }
    }

    /// <summary>方块英语的回调和页面动作。</summary>
    internal sealed class GameActions {
        internal readonly Func<InstallPhase> ReadPhase;
        internal readonly Func<InstallPhase,bool> IsPrimaryEnabled;
        internal readonly Func<InstallPhase,string> PrimaryCaption;
        internal readonly Func<System.Threading.Tasks.Task> Install,Play,Verify,Close;
        internal readonly Action ChooseDirectory;

        /// <summary>
        /// Verify, Close and ChooseDirectory default to null, so callers must check them before
        /// invoking.
        /// </summary>
        internal GameActions(Func<InstallPhase> readPhase,
                Func<InstallPhase,bool> isPrimaryEnabled,
                Func<InstallPhase,string> primaryCaption,
                Func<System.Threading.Tasks.Task> install,
                Func<System.Threading.Tasks.Task> play,
                Func<System.Threading.Tasks.Task> verify=null,
                Func<System.Threading.Tasks.Task> close=null,
                Action chooseDirectory=null) {
            ReadPhase=readPhase; IsPrimaryEnabled=isPrimaryEnabled;
            PrimaryCaption=primaryCaption; Install=install; Play=play;
            Verify=verify; Close=close; ChooseDirectory=chooseDirectory;
        }
    }
}
