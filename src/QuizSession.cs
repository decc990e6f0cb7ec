/*
 * Holds the quiz, launcher-state and exchange result shapes, and decides whether a game launch may
 * go ahead. LaunchAdmission turns a LauncherState into either a block message or no block, and
 * StartVerified runs the start delegate only after a freshly fetched state passes that check.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using System.Web.Script.Serialization;

namespace RalriVo
{
    /// <summary>
    /// A public English choice option.
    /// </summary>
    public sealed class QuizChoice
    {
        public string id;
        public string text;
    }

    public sealed class QuizEntryState
    {
        public int minimum_minutes;
        public bool locked;
    }

    public sealed class LauncherState
    {
        public int? remaining_seconds;
        public string[] quiz_types;
        public string level;
        public QuizEntryState entry;
        public CreditWallet credits;
        public int correct_credits;
        public int wrong_credits;
        public int credit_minutes;
    }

    internal static class LaunchAdmission
    {
        // Missing or malformed entry state blocks with the generic message.
        internal static string BlockReason(LauncherState state)
        {
            // A minimum outside 0 to 240 minutes is treated as bad data. This range also keeps
            // minimum_minutes * 60 at 14400 or less, so the product cannot overflow.
            if (state == null || state.entry == null
                || state.entry.minimum_minutes < 0 || state.entry.minimum_minutes > 240)
                return "暂时无法核实游戏时间，请稍后重试。游戏尚未启动。";
            // When no minimum is required, the launch is allowed even if remaining_seconds or the
            // lock flag is set.
            if (state.entry.minimum_minutes == 0) return null;
            if (!state.remaining_seconds.HasValue)
                return "暂时无法核实游戏时间，请稍后重试。游戏尚未启动。";
            // For example, with 1790 seconds left and a 30-minute minimum, 1790 is less than 1800,
            // so the launch is blocked and the message shows 29 minutes, since the division rounds
            // down. A negative balance is shown as 0, and a locked entry blocks whatever the
            // balance is.
            if (state.entry.locked || state.remaining_seconds.Value < state.entry.minimum_minutes * 60)
                return "今日剩余 " + Math.Max(0, state.remaining_seconds.Value) / 60
                    + " 分钟，进游戏需要满 " + state.entry.minimum_minutes + " 分钟。先答题攒积分，再用积分换时间。";
            return null;
        }

        internal static void EnsureAllowed(LauncherState state)
        {
            string reason = BlockReason(state);
            if (reason != null) throw new IOException(reason);
        }

        /// <summary>
        /// Checks a freshly fetched state before starting and returns the
        /// start result unchanged.
        /// </summary>
        internal static T StartVerified<T>(Func<LauncherState> fetch, Func<T> start)
        {
            // The fetch happens on every call, so the decision never rests on a cached state. A
            // block throws IOException before start is ever called.
            EnsureAllowed(fetch());
            return start();
        }
    }

    public sealed class QuizQuestion
    {
        public string token;
        public string type;
        public string prompt;
        public string hint;
        public QuizChoice[] choices;
    }

    public sealed class QuizAnswerResult
    {
        public bool correct;
        public string word;
        public string meaning;
        public string example;
        public bool awarded;
        public int seconds;
        public int credits;
        public QuizEntryState entry;
    }

    public sealed class ExchangeResult
    {
        public int minutes;
        public int? remaining_seconds;
        public QuizEntryState entry;
    }

}
