/*
 * Runs a background loop that serves one client at a time on a named pipe that only the current
 * Windows user can open. For each connection it reads one size-capped line, picks a command in a
 * fixed order (sign-in change, ping, apply progress, open pull view, then focus as the fallback),
 * writes back one reply line and disposes that pipe instance. Task handlers run on the thread that
 * owns the marshal control, through BeginInvoke with a 2500 ms wait. Sign-in changes are only
 * queued and never awaited. Dispose cancels the shared token, which ends pending waits and the
 * loop.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EVTAREL.Scheduler.Services
{
	/// <summary>
	/// Handler delegates are fixed at construction. Only the cancellation source, loop task and
	/// disposed flag change, through Start and Dispose.
	/// </summary>
	public sealed class SchedulerFocusIpcServer : IDisposable
	{
		/// <summary>
		/// Taken from SuiteAuthCoordinator, so clients and this server resolve the same name.
		/// </summary>
		public static string PipeName => SuiteAuthCoordinator.SchedulerIpcPipeName;

		/// <summary>Bound untrusted pipe reads.</summary>
		private const int MaxRequestChars = 16 * 1024;
		/// <summary>
		/// Applied after base64 decoding and trimming, so a 2500-character note is cut to its first
		/// 2000 characters.
		/// </summary>
		private const int MaxApplyNoteChars = 2000;

		/// <summary>
		/// In every handler tuple, Item1 selects the OK or ERR reply and Item2 becomes the reply
		/// text.
		/// </summary>
		private readonly Func<string, string, string, Tuple<bool, string>> _focusTaskHandler;
		private readonly Action<bool> _authChangedHandler;
		private readonly Func<string, string, string, Tuple<bool, string>> _pingTaskHandler;
		/// <summary>
		/// Parameter order matches the out parameters of TryParseApplyProgressCommand: project,
		/// task id, WBS, percent, note, text2 flag, caller, submission, project id.
		/// </summary>
		private readonly Func<string, string, string, int, string, bool, string, int, int, Tuple<bool, string>> _applyProgressHandler;
		private readonly Func<string, string, Tuple<bool, string>> _openPullProgressHandler;
		private readonly Control _marshalControl;
		private CancellationTokenSource _cts;
		/// <summary>
		/// A non-null task marks the server as started. Start checks it so only one loop ever runs.
		/// </summary>
		private Task _loopTask;
		private bool _disposed;

		public SchedulerFocusIpcServer(
			Control marshalControl,
			Func<string, string, string, Tuple<bool, string>> focusTaskHandler,
			Action<bool> authChangedHandler = null,
			Func<string, string, string, Tuple<bool, string>> pingTaskHandler = null,
			Func<string, string, string, int, string, bool, string, int, int, Tuple<bool, string>> applyProgressHandler = null,
			Func<string, string, Tuple<bool, string>> openPullProgressHandler = null)
		{
			_marshalControl = marshalControl ?? throw new ArgumentNullException(nameof(marshalControl));
			// Only the focus handler is required. When an optional handler is missing, its command
			// gets an ERR reply instead of throwing.
			_focusTaskHandler = focusTaskHandler ?? throw new ArgumentNullException(nameof(focusTaskHandler));
			_authChangedHandler = authChangedHandler;
			_pingTaskHandler = pingTaskHandler;
			_applyProgressHandler = applyProgressHandler;
			_openPullProgressHandler = openPullProgressHandler;
		}

		public void Start()
		{
			if (_disposed || _loopTask != null)
				return;
			_cts = new CancellationTokenSource();
			var ct = _cts.Token;
			// The token is also passed to Task.Run, so a cancellation before scheduling means the
			// loop never starts.
			_loopTask = Task.Run(() => RunLoopAsync(ct), ct);
		}

		/// <summary>
		/// Expects prefix|project|taskId|wbs; extra fields are ignored. The command succeeds when
		/// either the task id or the WBS is non-blank, so "prefix|a||1.2" is accepted with an empty
		/// task id.
		/// </summary>
		public static bool TryParseFocusCommand(string line, out string projectFile, out string taskId, out string wbs)
		{
			projectFile = string.Empty;
			taskId = string.Empty;
			wbs = string.Empty;
			if (string.IsNullOrWhiteSpace(line))
				return false;
			// Splitting on '|' means no field can contain a pipe character.
			var parts = line.Trim().Split('|');
			if (parts.Length < 4 || !string.Equals(parts[0], SuiteAuthCoordinator.SchedulerFocusProtocolPrefix, StringComparison.OrdinalIgnoreCase))
				return false;
			projectFile = (parts[1] ?? string.Empty).Trim();
			taskId = (parts[2] ?? string.Empty).Trim();
			wbs = (parts[3] ?? string.Empty).Trim();
			return !string.IsNullOrWhiteSpace(taskId) || !string.IsNullOrWhiteSpace(wbs);
		}

		/// <summary>
		/// Same layout and success rule as the focus command; only the prefix tells the two apart.
		/// </summary>
		public static bool TryParsePingTaskCommand(string line, out string projectFile, out string taskId, out string wbs)
		{
			projectFile = string.Empty;
			taskId = string.Empty;
			wbs = string.Empty;
			if (string.IsNullOrWhiteSpace(line))
				return false;
			var parts = line.Trim().Split('|');
			if (parts.Length < 4 || !string.Equals(parts[0], SuiteAuthCoordinator.SchedulerPingTaskProtocolPrefix, StringComparison.OrdinalIgnoreCase))
				return false;
			projectFile = (parts[1] ?? string.Empty).Trim();
			taskId = (parts[2] ?? string.Empty).Trim();
			wbs = (parts[3] ?? string.Empty).Trim();
			return !string.IsNullOrWhiteSpace(taskId) || !string.IsNullOrWhiteSpace(wbs);
		}

		/// <summary>v10: SCHEDULER_APPLY|proj|taskId|wbs|pct|base64(note)|updateText2(1/0)|callerUsername|submission|projectId</summary>
		public static bool TryParseApplyProgressCommand(
			string line,
			out string projectFile,
			out string taskId,
			out string wbs,
			out int percentComplete,
			out string noteText,
			out bool updateText2,
			out string callerUsername,
			out int submissionId,
			out int projectId)
		{
			projectFile = string.Empty;
			taskId = string.Empty;
			wbs = string.Empty;
			percentComplete = 0;
			noteText = string.Empty;
			// Defaults to true, so an empty flag field still updates the second text field.
			updateText2 = true;
			callerUsername = string.Empty;
			submissionId = 0;
			projectId = 0;
			if (string.IsNullOrWhiteSpace(line))
				return false;
			var parts = line.Trim().Split('|');
			// Requires exactly ten fields, so a line with nine or eleven fields is rejected
			// outright.
			if (parts.Length != 10 || !string.Equals(parts[0], SuiteAuthCoordinator.SchedulerApplyUpdateProtocolPrefix, StringComparison.OrdinalIgnoreCase))
				return false;

			projectFile = (parts[1] ?? string.Empty).Trim();
			taskId = (parts[2] ?? string.Empty).Trim();
			wbs = (parts[3] ?? string.Empty).Trim();
			if (!int.TryParse((parts[4] ?? string.Empty).Trim(), out percentComplete))
				return false;
			// A non-integer percentage rejects the whole command, while out-of-range values are
			// clamped: 150 becomes 100 and -5 becomes 0.
			percentComplete = Math.Max(0, Math.Min(100, percentComplete));

			if (parts.Length > 5 && !string.IsNullOrWhiteSpace(parts[5]))
			{
				try
				{
					// Invalid base64 or invalid text does not reject the command; the catch just
					// leaves the note empty.
					var raw = Convert.FromBase64String(parts[5].Trim());
					var decoded = Encoding.UTF8.GetString(raw).Trim();
					noteText = decoded.Length > MaxApplyNoteChars
						? decoded.Substring(0, MaxApplyNoteChars)
						: decoded;
				}
				catch
				{
					noteText = string.Empty;
				}
			}

			if (parts.Length > 6)
			{
				var t2 = (parts[6] ?? string.Empty).Trim();
				// Only "0" or "false" (in any case) turn the flag off. Values such as "1", "no" or
				// an empty field leave it on.
				updateText2 = !string.Equals(t2, "0", StringComparison.Ordinal) &&
					!string.Equals(t2, "false", StringComparison.OrdinalIgnoreCase);
			}

			callerUsername = (parts[7] ?? string.Empty).Trim();
			// The caller name must be non-blank and the submission id positive, while a project id
			// of zero is still allowed.
			if (string.IsNullOrWhiteSpace(callerUsername) ||
				!int.TryParse(parts[8], out submissionId) || submissionId <= 0 ||
				!int.TryParse(parts[9], out projectId) || projectId < 0)
				return false;

			// The task id must parse as a positive integer, and the WBS must be non-blank and not
			// "NA" in any case. For example, task "12" with WBS "1.3" passes, but WBS "na" fails.
			return int.TryParse(taskId, out var tid) && tid > 0 &&
			       !string.IsNullOrWhiteSpace(wbs) &&
			       !string.Equals(wbs, "NA", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>SCHEDULER_OPEN_PULL|proj|taskId — returns true when line matches protocol.</summary>
		public static bool TryParseOpenPullProgressCommand(string line, out string projectFile, out string taskId)
		{
			projectFile = string.Empty;
			taskId = string.Empty;
			if (string.IsNullOrWhiteSpace(line))
				return false;
			var parts = line.Trim().Split('|');
			// Only the prefix and a project field are required. The task id is optional, and a
			// blank project still counts as a match.
			if (parts.Length < 2 || !string.Equals(parts[0], SuiteAuthCoordinator.SchedulerOpenPullProtocolPrefix, StringComparison.OrdinalIgnoreCase))
				return false;
			projectFile = (parts[1] ?? string.Empty).Trim();
			taskId = parts.Length > 2 ? (parts[2] ?? string.Empty).Trim() : string.Empty;
			return true;
		}

		private async Task RunLoopAsync(CancellationToken ct)
		{
			while (!ct.IsCancellationRequested && !_disposed)
			{
				NamedPipeServerStream pipe = null;
				try
				{
					// The security object is rebuilt for every instance, granting access only to
					// the current user's SID.
					var pipeSecurity = CreatePipeSecurity();
					// Allows up to four instances of this name with 1024-byte buffers, although
					// this loop holds only one at a time.
					pipe = new NamedPipeServerStream(
						PipeName,
						PipeDirection.InOut,
						4,
						PipeTransmissionMode.Byte,
						PipeOptions.Asynchronous,
						1024,
						1024,
						pipeSecurity);
					// A cancellation from Dispose throws OperationCanceledException here, which
					// ends the loop.
					await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
					if (ct.IsCancellationRequested)
						break;

					// leaveOpen keeps the pipe alive until the finally block. The writer emits no
					// byte-order mark, and AutoFlush sends the reply as soon as it is written.
					using (var reader = new StreamReader(pipe, Encoding.UTF8, true, 1024, leaveOpen: true))
					using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true })
					{
						var line = await ReadLineBoundedAsync(reader, MaxRequestChars, ct).ConfigureAwait(false);
						// An over-long line gets the error reply. The continue still runs the
						// finally block, which disposes the pipe.
						if (!line.Item1)
						{
							await writer.WriteLineAsync(SuiteAuthCoordinator.SchedulerFocusResultError).ConfigureAwait(false);
							continue;
						}
						var raw = (line.Item2 ?? string.Empty).Trim();
						var response = string.Empty;
						// Compared against the whole trimmed line. The acknowledgement goes out
						// right away because NotifyAuthChanged only queues the handler.
						if (string.Equals(raw, SuiteAuthCoordinator.SchedulerAuthSignedInCommand, StringComparison.OrdinalIgnoreCase) ||
							string.Equals(raw, SuiteAuthCoordinator.SchedulerAuthSignedOutCommand, StringComparison.OrdinalIgnoreCase))
						{
							var signedIn = string.Equals(raw, SuiteAuthCoordinator.SchedulerAuthSignedInCommand, StringComparison.OrdinalIgnoreCase);
							NotifyAuthChanged(signedIn);
							response = signedIn
								? SuiteAuthCoordinator.SchedulerAuthSignedInAck
								: SuiteAuthCoordinator.SchedulerAuthSignedOutAck;
						}
						else if (TryParsePingTaskCommand(line.Item2, out var pingProj, out var pingTaskId, out var pingWbs))
						{
							if (_pingTaskHandler == null)
								response = "ERR|IPC handler not configured.";
							else
							{
								var pingResult = await InvokeOnUiThreadAsync(() => _pingTaskHandler(pingProj, pingTaskId, pingWbs), ct).ConfigureAwait(false);
								response = pingResult.Item1
									? "OK|" + pingResult.Item2
									: "ERR|" + Sanitize(pingResult.Item2);
							}
						}
						else if (TryParseApplyProgressCommand(line.Item2, out var applyProj, out var applyTaskId, out var applyWbs, out var applyPct, out var applyNote, out var applyText2, out var applyCallerUser, out var applySubmission, out var applyProjectId))
						{
							if (_applyProgressHandler == null)
								response = "ERR: Apply handler not configured.";
							else
							{
								// With waitForStartedMutation, an update that has already started
								// on the interface thread when the timer expires is awaited for
								// its real result, instead of being reported as a timeout.
								var applyResult = await InvokeOnUiThreadAsync(
									() => _applyProgressHandler(
										applyProj,
										applyTaskId,
										applyWbs,
										applyPct,
										applyNote,
										applyText2,
										applyCallerUser,
										applySubmission,
										applyProjectId),
									ct,
									waitForStartedMutation: true).ConfigureAwait(false);
								// OK_SAVED, rather than OK, marks a successful progress update to
								// the client; the handler's message is "subId|pct|taskName|file".
								response = applyResult.Item1
									? "OK_SAVED|" + applyResult.Item2
									: "ERR|" + Sanitize(applyResult.Item2);
							}
						}
						else if (TryParseOpenPullProgressCommand(line.Item2, out var pullProj, out var pullTaskId))
						{
							if (_openPullProgressHandler == null)
								response = "ERR|IPC handler not configured.";
							else
							{
								var pullResult = await InvokeOnUiThreadAsync(
									() => _openPullProgressHandler(pullProj, pullTaskId),
									ct).ConfigureAwait(false);
								response = pullResult.Item1
									? "OK|" + Sanitize(pullResult.Item2)
									: "ERR|" + Sanitize(pullResult.Item2);
							}
						}
						else if (!TryParseFocusCommand(line.Item2, out var projectFile, out var taskId, out var wbs))
							response = "ERR|Invalid scheduler focus payload.";
						else
						{
							// Focus is tried last, so any line that no earlier parser accepted and
							// that lacks the focus layout gets the invalid-payload error.
							var result = await InvokeFocusHandlerAsync(projectFile, taskId, wbs, ct).ConfigureAwait(false);
							var safeResultMessage = Sanitize(result.Item2);
							response = result.Item1
								? "OK|" + safeResultMessage
								: "ERR|" + safeResultMessage;
						}

						// Exactly one reply line is sent per connection before the pipe is
						// disposed.
						await writer.WriteLineAsync(response ?? string.Empty).ConfigureAwait(false);
					}
				}
				catch (OperationCanceledException)
				{
					break;
				}
				catch
				{
					try
					{
						// Other failures, such as a client disconnecting early, pause 150 ms
						// before a new instance is created. A cancellation during the pause ends
						// the loop.
						await Task.Delay(150, ct).ConfigureAwait(false);
					}
					catch
					{
						break;
					}
				}
				finally
				{
					if (pipe != null)
					{
						// Runs on every path, including continue and break, so each iteration
						// releases its instance before creating the next.
						try { pipe.Dispose(); } catch { }
					}
				}
			}
		}

		/// <summary>
		/// Returns before the handler runs. The notice is dropped if the control has no handle, and
		/// handler exceptions are swallowed.
		/// </summary>
		private void NotifyAuthChanged(bool signedIn)
		{
			if (_authChangedHandler == null)
				return;
			try
			{
				if (_marshalControl.IsDisposed || !_marshalControl.IsHandleCreated)
					return;
				_marshalControl.BeginInvoke(new Action(() =>
				{
					try
					{
						_authChangedHandler(signedIn);
					}
					catch (Exception)
					{
						// Auth refresh is best-effort from IPC thread.
					}
				}));
			}
			catch
			{
				// Ignore marshal failures.
			}
		}

		/// <summary>
		/// Passes false, so a focus that has already started but not finished within the timeout is
		/// reported as a timeout.
		/// </summary>
		private Task<Tuple<bool, string>> InvokeFocusHandlerAsync(string projectFile, string taskId, string wbs, CancellationToken ct)
		{
			return InvokeOnUiThreadAsync(() => _focusTaskHandler(projectFile, taskId, wbs), ct, false);
		}

		/// <summary>
		/// The UI callback and this awaiting thread race on dispatchState with Interlocked. The UI
		/// side moves it from queued to started, and the timeout moves it from queued to timed out;
		/// whichever moves first decides whether the handler runs.
		/// </summary>
		private async Task<Tuple<bool, string>> InvokeOnUiThreadAsync(Func<Tuple<bool, string>> handler, CancellationToken ct, bool waitForStartedMutation = false)
		{
			const int dispatchQueued = 0;
			const int dispatchStarted = 1;
			const int dispatchTimedOut = 2;
			// Asynchronous continuations stop TrySetResult on the interface thread from running
			// the pipe loop inline on that thread.
			var tcs = new TaskCompletionSource<Tuple<bool, string>>(TaskCreationOptions.RunContinuationsAsynchronously);
			var dispatchState = dispatchQueued;
			// Skip queued work if client already cancelled (avoids stuck UI thread).
			void DispatchOnUi()
			{
				// Skipping here keeps cancelled requests from calling the handler. The cancelled
				// task then surfaces as an OperationCanceledException in the loop.
				if (ct.IsCancellationRequested)
				{
					tcs.TrySetCanceled();
					return;
				}
				if (Interlocked.CompareExchange(ref dispatchState, dispatchStarted, dispatchQueued) != dispatchQueued)
				{
					tcs.TrySetCanceled();
					return;
				}
				try
				{
					tcs.TrySetResult(handler());
				}
				catch (Exception ex)
				{
					// Handler exceptions become a failure tuple, so the awaiting side always gets
					// a reply message.
					tcs.TrySetResult(Tuple.Create(false, "Native IPC handler error: " + ex.Message));
				}
			}

			try
			{
				// BeginInvoke needs a created window handle, so without one the request fails
				// immediately.
				if (_marshalControl.IsDisposed || !_marshalControl.IsHandleCreated)
					return Tuple.Create(false, "Scheduler UI thread is not ready for native IPC.");
				_marshalControl.BeginInvoke((Action)DispatchOnUi);
			}
			catch (Exception ex)
			{
				return Tuple.Create(false, "Failed to queue scheduler UI action: " + ex.Message);
			}

			// A cancelled token also completes this delay early and leads to the same timeout
			// path.
			var marshalTask = Task.Delay(2500, ct);
			var completed = await Task.WhenAny(tcs.Task, marshalTask).ConfigureAwait(false);
			if (completed == tcs.Task)
				return await tcs.Task.ConfigureAwait(false);

			// If the callback has not started yet, marking the state as timed out makes the later
			// callback cancel instead of running. For example, a request still queued at 2500 ms
			// never runs.
			var previousState = Interlocked.CompareExchange(ref dispatchState, dispatchTimedOut, dispatchQueued);
			if (previousState == dispatchStarted && waitForStartedMutation)
				return await tcs.Task.ConfigureAwait(false);

			return Tuple.Create(false, "Scheduler UI thread did not respond within 2500 ms (project may be busy, dialog open, or not in focus).");
		}

		private static PipeSecurity CreatePipeSecurity()
		{
			// Starts from an empty rule set and adds a single allow rule. If no user SID is
			// available, no rule is added.
			var pipeSecurity = new PipeSecurity();
			using (var identity = WindowsIdentity.GetCurrent())
			{
				var sid = identity?.User;
				if (sid != null)
				{
					pipeSecurity.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.FullControl, AccessControlType.Allow));
				}
			}
			return pipeSecurity;
		}

		/// <summary>
		/// Reads one character at a time so nothing past the line is consumed. A '\r' is skipped,
		/// so "ABC\r\n" yields "ABC". End of stream returns whatever was read as a success,
		/// possibly an empty string.
		/// </summary>
		private static async Task<Tuple<bool, string>> ReadLineBoundedAsync(StreamReader reader, int maxChars, CancellationToken ct)
		{
			var sb = new StringBuilder();
			var one = new char[1];
			while (!ct.IsCancellationRequested)
			{
				var n = await reader.ReadAsync(one, 0, 1).ConfigureAwait(false);
				if (n <= 0)
					break;
				var ch = one[0];
				if (ch == '\n')
					break;
				if (ch == '\r')
					continue;
				// The check comes before appending, so 16384 characters are accepted and the
				// 16385th rejects the line.
				if (sb.Length >= maxChars)
					return Tuple.Create(false, string.Empty);
				sb.Append(ch);
			}
			return Tuple.Create(true, sb.ToString());
		}

		/// <summary>
		/// Turns line breaks into spaces so a message cannot split the one-line reply: "a\r\nb"
		/// becomes "a  b".
		/// </summary>
		private static string Sanitize(string message)
		{
			return (message ?? string.Empty)
				.Replace("\r", " ")
				.Replace("\n", " ")
				.Trim();
		}

		public void Dispose()
		{
			// Repeat calls stop at this flag, so the source is cancelled and disposed only once.
			if (_disposed)
				return;
			_disposed = true;
			try
			{
				// Cancelling ends the pending connection wait, UI-thread waits and retry delays.
				// Dispose returns without waiting for the loop task.
				_cts?.Cancel();
			}
			catch
			{
				// no-op
			}
			try
			{
				_cts?.Dispose();
			}
			catch
			{
				// no-op
			}
			_cts = null;
		}
	}
}
