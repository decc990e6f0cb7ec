/*
 * Declares two small reply shapes, one holding a sent message id and one holding a changed count,
 * plus three IOException types for friend-service failures. Two of them carry fixed messages, and
 * the retry-expired one takes its message from the caller.
 */
using System.IO;

namespace RalriVo {
	internal sealed class FriendChatSend {
		public long id { get; set; }
	}

	internal sealed class FriendChatSeen {
		public int changed { get; set; }
	}

	internal sealed class FriendServiceUnavailableException : IOException {
		internal FriendServiceUnavailableException() : base("好友服务暂未开放。") { }
	}

	internal sealed class FriendStateChangedException : IOException {
		internal FriendStateChangedException() : base("好友状态有变化，请核对列表。") { }
	}

	internal sealed class FriendChatRetryExpiredException : IOException {
		internal FriendChatRetryExpiredException(string message) : base(message) { }
	}
}
