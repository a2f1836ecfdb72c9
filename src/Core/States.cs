namespace Handoff.Core;

/// <summary>Whether Windows will let another device reach us at all. A firewall that silently drops
/// the pairing connection looks exactly like "no PC found", so we say which it is rather than letting
/// the user chase a discovery problem that was never one.</summary>
public enum FirewallState { Allowed, Missing, Blocked, Off, NotNeeded, Unknown }

/// <summary>Where a transfer under our control currently stands.</summary>
public enum XferState
{
	/// <summary>
	/// Values are numbered from zero in declaration order, so inserting a member shifts every later
	/// number that has been stored or compared.
	/// </summary>
	Preparing,
	Connecting,
	Verifying,
	Waiting,        // asked; the sender is making up its mind
	Running,
	Paused,
	Reconnecting,
	Done,
	Declined,
	Cancelled,
	Failed,
}
