/*
 * Tracks the unread count of each friend thread between board observations and raises an alert
 * only when a poll finds some count higher than last time. Flags combine to highlight, taskbar
 * flash and sound.
 */
using System;
using System.Collections.Generic;

namespace RalriVo
{
    /// <summary>
    /// 记住每个好友会话上次的未读数；只有轮询发现未读增加时才提醒。
    /// 重置后的第一次观察只做记录。
    /// </summary>
    internal sealed class FriendUnreadAlerts
    {
        /// <summary>
        /// Null after Reset and before the first board, so the next observation only records the
        /// counts.
        /// </summary>
        private Dictionary<string, int> unread;

        internal void Reset()
        {
            unread = null;
        }

        internal FriendAlert Observe(FriendBoard board, bool fromPoll, FriendAlertWindow window, string visibleThread, bool sound)
        {
            if (board == null || board.contacts == null) return FriendAlert.None;
            Dictionary<string, int> previous = unread;
            Dictionary<string, int> current = new Dictionary<string, int>(StringComparer.Ordinal);
            bool rose = false;
            foreach (FriendContact contact in board.contacts)
            {
                if (contact == null || string.IsNullOrEmpty(contact.thread)) continue;
                current[contact.thread] = contact.unread;
                // 学生正在前台看的会话不算新提醒。
                if (previous == null || (window == FriendAlertWindow.Foreground && contact.thread == visibleThread)) continue;
                int before;
                // A thread absent last time starts from 0, so a new thread with one unread message
                // counts as a rise.
                if (!previous.TryGetValue(contact.thread, out before)) before = 0;
                if (contact.unread > before) rose = true;
            }
            // The baseline is replaced even for non-poll observations, which update the counts but
            // raise no alert.
            unread = current;
            if (!fromPoll || !rose) return FriendAlert.None;
            FriendAlert alert = FriendAlert.Highlight;
            if (window == FriendAlertWindow.Taskbar) alert |= FriendAlert.Flash;
            if (sound) alert |= FriendAlert.Sound;
            return alert;
        }
    }
}
