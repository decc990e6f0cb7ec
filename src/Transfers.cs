/*
 * Holds the data shapes for review planning, the daily review calendar, the friend list, friend
 * requests and chat pages. Most of them are plain fields. FriendContact also decides what is shown
 * for a contact, preferring a site profile that passes SiteProfile checks, then a checked
 * site_name, then the account identifier.
 */
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RalriVo
{
    public sealed class ReviewPlan
    {
        public bool enabled;
        public int[] interval_days;
        public int retry_minutes;
        public int new_per_day;
        public int reviews_per_day;
    }

    public sealed class ReviewRecord
    {
        public string word;
        public string[] meanings;
        public int stage;
        public double due;
        public double last_at;
        public int last_result;
        public int lapses;
    }

    public sealed class ReviewPlanView
    {
        public int revision;
        public ReviewPlan student;
        public ReviewPlan teacher;
        /// <summary>
        /// Holds the student plan, the teacher plan and an effective plan together, with
        /// effective_source and teacher_override alongside them. This class does not compute which
        /// plan applies.
        /// </summary>
        public ReviewPlan effective;
        public bool teacher_override;
        public string effective_source;
        public int tracked;
        public int due;
        public ReviewRecord[] records;
        public int records_limit;
        public DailyReviewCalendar calendar;
    }

    public sealed class DailyReviewCounts
    {
        /// <summary>
        /// The @ prefix lets a C# keyword serve as the field name, so the member is called new.
        /// </summary>
        public int @new;
        public int review;
        public int done;
        public int relearn;
        public int total;
        public int extra;
    }

    public sealed class DailyReviewWord
    {
        public string item;
        public string word;
        public string meaning;
        public string kind;
        public string status;
        public int? stage;
        public double? next_due;
        public bool? last_result;
    }

    public sealed class DailyReviewDay
    {
        public string date;
        public bool forecast;
        public bool frozen;
        public bool revised;
        public DailyReviewWord[] rows;
        public DailyReviewCounts counts;
    }

    public sealed class DailyReviewCalendar
    {
        public string today;
        public bool enabled;
        public double as_of;
        public int assignment_count;
        public string forecast_note;
        public string frozen_note;
        public DailyReviewDay[] days;
    }

    public sealed class FriendContact
    {
        public string account;
        public string state;
        public int unread;
        public string thread;
        public string relation;
        public string site_name;
        public bool? online;
        public SiteProfile site_profile;

        /// <summary>
        /// Reports online status only when the state is "friend". For requests in either direction
        /// it returns null whatever the server sent.
        /// </summary>
        internal bool? Online { get { return state == "friend" ? online : null; } }
        /// <summary>
        /// When a relation is present, the key is "relation/" followed by that relation. Otherwise
        /// the bare account is used.
        /// </summary>
        internal string ActionKey { get { return relation != null ? "relation/" + relation : account; } }
        /// <summary>
        /// Checks the profile again on every read, so a malformed profile counts as absent and is
        /// never displayed.
        /// </summary>
        internal SiteProfile VerifiedProfile { get { return SiteProfile.Safe(site_profile); } }
        internal string DisplayName
        {
            get
            {
                var profile = VerifiedProfile;
                if (profile != null) return profile.name;
                // A site_name that fails the same name rules as profiles is not shown. The account
                // identifier is shown instead.
                return SiteProfile.IsSafeName(site_name) ? site_name : account;
            }
        }
        public override string ToString()
        {
            // Any state other than "incoming" or "outgoing", including null, is labelled as a
            // friend.
            string status = state == "incoming" ? "发来邀请" : state == "outgoing" ? "等待接受" : "好友";
            return status + "  ·  " + DisplayName;
        }
    }

    public sealed class FriendBoard
    {
        public FriendContact[] contacts;
        public int unread;
        public string my_friend_code;
    }

    public sealed class FriendChange
    {
        public string state;
        public SiteFriendMatch match;
    }

    public sealed class SiteFriendMatch
    {
        public string name;
        public string code;
    }

    internal sealed class FriendMessage
    {
        /// <summary>
        /// Unlike the field-based classes above, these members are properties.
        /// </summary>
        public long id { get; set; } public bool incoming { get; set; }
        public string body { get; set; } public double created { get; set; }
        public bool read { get; set; }
    }

    internal sealed class FriendChatPage
    {
        public FriendMessage[] items { get; set; }
        public bool more { get; set; }
    }
}
