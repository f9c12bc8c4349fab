/*
 * Immutable records for the paused re-login state and a message-view scroll request, whose target
 * kind defaults to the bottom.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.CodeDom;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Data;

public sealed record SoftReauthState(bool IsPaused, string? Reason, string? Username);
public sealed record DiscussScrollRequest(DiscussMessageItem? Message, bool ForceScroll, DiscussScrollTargetKind TargetKind = DiscussScrollTargetKind.Bottom);
