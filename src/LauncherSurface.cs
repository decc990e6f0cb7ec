namespace RalriVo
{
    internal enum ReleaseOrigin { Lan, Public, GameInstall, SplitInstall }
    internal enum SiteLoginAction { Login, Link, Enroll, Enter, Platform }
    internal enum StudyPage { Practice, Exam }
    internal enum ChromeGlyph { None, Play, Download, Settings, Chevron, Back, Folder, Clock, Forward, Close, Refresh, Player, Chat, PlayerAdd, Search }
    internal enum ChromeTone { Primary, Quiet, Text, Token, GameTile, Danger }
    /// <summary>
    /// Values are separate bits so alerts combine, e.g. Highlight | Sound = 5; None (0) means no
    /// alert, and new members need the next power of two.
    /// </summary>
    [System.Flags]
    internal enum FriendAlert { None = 0, Highlight = 1, Flash = 2, Sound = 4 }
    internal enum FriendAlertWindow { Foreground, Taskbar, Tray }
    internal enum FriendAction { Find, Request, Accept, Decline, Cancel, Remove }
    internal static class WebsiteNavigation
    {
        internal const string PracticeUrl = "https://wordsite.example/learning/word-practice/";
        internal const string ExamUrl = "https://wordsite.example/learning/word-exam/";
        internal const string PointsShopUrl = "https://wordsite.example/learning/points-shop/";
    }
}
