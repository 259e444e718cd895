/*
 * Exposes a client WebSocket to Telsaren script objects through native methods, properties and a
 * Closed event. Each script instance maps through a weak table to a ClientState that holds the
 * stored request headers and the current Connection. ConnectAsync creates that Connection, and
 * SendAsync, ReceiveAsync and CloseAsync require it to be open and not closing. Async work runs
 * through SocketOperation.Start with the instance's timeout, and failures are mapped to socket
 * error codes. Per connection, writes run one at a time in a chained queue, only one receive may
 * be pending, and Closed is raised at most once.
 */
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using Telsaren.VM;

namespace Telsaren.StdLib;

internal static partial class WebSocketMethods
{
	/// <summary>
	/// Cap on one assembled incoming message: 16 * 1024 * 1024 = 16,777,216 bytes.
	/// </summary>
	private const int MaximumMessageBytes = 16 * 1024 * 1024;
	/// <summary>
	/// The weak table ties each ClientState to its instance's lifetime, so no explicit cleanup step
	/// is needed.
	/// </summary>
	private static readonly ConditionalWeakTable<TelsarenInstance, ClientState> StateTable = new();

	public static void Register(VM.VM vm)
	{
		Register(new VmNativeRegistry(vm));
	}

	internal static void Register(IExecutionNativeRegistry registry)
	{
		// Does nothing; State creates the per-instance state lazily on first use.
		registry.RegisterNativeMethod("WebSocket", "Constructor", 0, (_, _) => default);

		registry.RegisterNativeProperty("WebSocket", "IsConnected", (_, args) =>
			Value.Bool(State(args).Connection?.Client.State == WebSocketState.Open));
		registry.RegisterNativeProperty("WebSocket", "CloseCode", (_, args) =>
			Value.Int((int)(State(args).Connection?.Client.CloseStatus ?? 0)));
		registry.RegisterNativeProperty("WebSocket", "CloseReason", (_, args) =>
			Value.Str(State(args).Connection?.Client.CloseStatusDescription ?? ""));

		registry.RegisterNativeMethod("WebSocket", "SetRequestHeader", 2, (_, args) =>
		{
			var state = State(args);
			string name = args[1].AsString;
			string value = args[2].AsString;
			// Headers are validated before the state check and are only stored while disconnected,
			// because they are copied into the client options at connect time; they persist across
			// reconnects.
			ValidateRequestHeader(name, value);
			EnsureDisconnected(state);
			state.Headers[name] = value;
			return default;
		});

		registry.RegisterNativeMethod("WebSocket", "ConnectAsync", 1, (execution, args) =>
		{
			var state = State(args);
			EnsureDisconnected(state);
			string url = args[1].AsString;
			var connection = new Connection();
			try
			{
				// Applied before the stored headers, so a stored header of the same name is set
				// after it.
				connection.Client.Options.SetRequestHeader("Origin", "http://localhost");
				foreach (var header in state.Headers)
					connection.Client.Options.SetRequestHeader(header.Key, header.Value);
			}
			catch (Exception error) when (error is ArgumentException or FormatException or
				PlatformNotSupportedException or InvalidOperationException)
			{
				// state.Connection is not yet assigned here, so any previous connection stays
				// untouched.
				connection.Client.Dispose();
				throw ProtocolError("Invalid WebSocket request header.");
			}
			// Certificate checks are replaced only when a ValidateCertificate field holds the
			// boolean false; an absent field or any other value keeps the default validation.
			if (args[0].AsObject.TryGetField("ValidateCertificate", out var validate) && validate.IsBool && !validate.AsBool)
				connection.Client.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
			// Stored before the handshake so that EnsureDisconnected sees the Connecting state and
			// rejects a second ConnectAsync.
			state.Connection = connection;
			return SocketOperation.Start(execution, args[0], GetTimeout(args[0].AsObject), async token =>
			{
				try
				{
					await connection.Client.ConnectAsync(new Uri(url), token).ConfigureAwait(false);
				}
				catch
				{
					// Marks the connection aborted, which lets EnsureDisconnected allow a later
					// reconnect.
					connection.Abort();
					throw;
				}
			},
				error => TCPClientMethods.CreateSocketError(
					$"WebSocket connection failed: {error.Message}", MapWebSocketError(error)));
		});

		registry.RegisterNativeMethod("WebSocket", "SendAsync", 1, (execution, args) =>
		{
			var state = State(args);
			var connection = Connected(state);
			string message = args[1].AsString;
			// The text is UTF-8 encoded when the queued write runs and is sent as a single final
			// text frame.
			return SocketOperation.Start(execution, args[0], GetTimeout(args[0].AsObject),
				token => connection.QueueWrite(token, ct => connection.Client.SendAsync(
					System.Text.Encoding.UTF8.GetBytes(message).AsMemory(), WebSocketMessageType.Text, true, ct).AsTask()),
				error => MapError(connection, error));
		});

		registry.RegisterNativeMethod("WebSocket", "ReceiveAsync", 0, (execution, args) =>
		{
			var instance = args[0].AsObject;
			var state = State(args);
			var connection = Connected(state);
			// hasEvent flags close-frame results, and onDelivered then raises Closed.
			return SocketOperation.Start(execution, args[0], GetTimeout(instance), connection.ReceiveAsync,
				(_, result) => Value.Str(result.Message),
				error => MapError(connection, error),
				onDelivered: (owner, _) => FireClosedEvent(owner, instance, state, connection),
				hasEvent: result => result.Closed);
		});

		registry.RegisterNativeMethod("WebSocket", "CloseAsync", 0, (execution, args) =>
		{
			var instance = args[0].AsObject;
			var state = State(args);
			var connection = Connected(state);
			// Set before queuing so that Connected rejects any further send, receive or close;
			// closing=true lets this write bypass the queue limit while still running after
			// earlier writes.
			connection.BeginClose();
			return SocketOperation.Start(execution, args[0], GetTimeout(instance), async token =>
			{
				await connection.QueueWrite(token,
					ct => connection.Client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", ct),
					true).ConfigureAwait(false);
				return true;
			},
				(_, _) => default,
				error => MapError(connection, error),
				onDelivered: (owner, _) => FireClosedEvent(owner, instance, state, connection));
		});

		registry.RegisterNativeMethod("WebSocket", "Abort", 0, (execution, args) =>
		{
			var state = State(args);
			var connection = state.Connection;
			// The connection is read first because Abort(state) clears the field; Closed fires
			// only if this call detached a live connection and none was reported yet.
			if (Abort(state) && connection.TryReportClosed())
				ExecutionEvents.Raise(execution, args[0], "WebSocket", "Closed",
					ReadOnlySpan<Value>.Empty);
			return default;
		});
	}

	private sealed class ClientState
	{
		public Connection? Connection;
		public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);
	}

	private sealed class Connection
	{
		/// <summary>
		/// Counts writes that are queued or running; a ninth non-closing write is refused.
		/// </summary>
		private const int MaximumPendingWrites = 8;
		public ClientWebSocket Client { get; } = new();
		private readonly object _writeGate = new();
		/// <summary>
		/// Tail of the write chain; each new write waits on it.
		/// </summary>
		private Task _lastWrite = Task.CompletedTask;
		private int _pendingWrites;
		private int _receiving;
		private int _closing;
		private int _aborted;
		private int _reportedClosed;
		public bool IsAborted => Volatile.Read(ref _aborted) != 0;
		public bool IsClosing => Volatile.Read(ref _closing) != 0;
		/// <summary>
		/// True only for the first caller.
		/// </summary>
		public bool BeginClose() => Interlocked.Exchange(ref _closing, 1) == 0;
		public bool TryReportClosed() =>
			Interlocked.Exchange(ref _reportedClosed, 1) == 0;

		public bool Abort()
		{
			// A repeated Abort returns false without touching the already disposed client.
			if (Interlocked.Exchange(ref _aborted, 1) != 0) return false;
			Client.Abort();
			Client.Dispose();
			return true;
		}

		public Task QueueWrite(CancellationToken token,
			Func<CancellationToken, Task> write,
			bool closing = false)
		{
			lock (_writeGate)
			{
				if (!closing && _pendingWrites >= MaximumPendingWrites)
					throw ProtocolError("WebSocket write queue is full.");
				_pendingWrites++;
				// For example, with writes A then B queued, B's task awaits A's, so frames never
				// interleave.
				_lastWrite = WriteAfterAsync(_lastWrite, token, write);
				return _lastWrite;
			}
		}

		private async Task WriteAfterAsync(Task previous, CancellationToken token,
			Func<CancellationToken, Task> write)
		{
			try
			{
				// SuppressThrowing keeps a failed earlier write from failing this one;
				// cancellation is checked after waiting, so a write that times out in the queue is
				// skipped.
				await previous.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
				token.ThrowIfCancellationRequested();
				if (IsAborted) throw new ObjectDisposedException("WebSocket");
				await write(token).ConfigureAwait(false);
			}
			finally
			{
				// Runs on success, failure or cancellation, so every write frees its slot.
				lock (_writeGate) _pendingWrites--;
			}
		}

		public async Task<(string Message, bool Closed)> ReceiveAsync(CancellationToken token)
		{
			if (Interlocked.Exchange(ref _receiving, 1) != 0)
				throw ProtocolError("WebSocket already has a pending receive.");
			try
			{
				var buffer = new byte[4096];
				using var message = new MemoryStream();
				while (true)
				{
					var result = await Client.ReceiveAsync(buffer.AsMemory(), token).ConfigureAwait(false);
					// A close frame ends the receive with empty text and the Closed flag; partial
					// data is discarded.
					if (result.MessageType == WebSocketMessageType.Close)
						return ("", true);
					// Exactly 16,777,216 bytes are accepted; one byte more aborts the connection.
					if (message.Length + result.Count > MaximumMessageBytes)
					{
						Abort();
						throw ProtocolError("WebSocket message exceeds the 16 MiB limit.");
					}
					message.Write(buffer, 0, result.Count);
					if (result.EndOfMessage) break;
				}
				// GetBuffer avoids a copy, and the length bounds the valid bytes; any non-close
				// message type is decoded as UTF-8 text.
				return (System.Text.Encoding.UTF8.GetString(
					message.GetBuffer(), 0, (int)message.Length), false);
			}
			finally
			{
				// Cleared in finally so that a failed receive does not block the next one.
				Volatile.Write(ref _receiving, 0);
			}
		}
	}

	private static void ValidateRequestHeader(string name, string value)
	{
		// Handshake headers managed by the client are rejected, as are CR, LF and NUL in the
		// value.
		if (name.Equals("Host", StringComparison.OrdinalIgnoreCase) ||
			name.Equals("Connection", StringComparison.OrdinalIgnoreCase) ||
			name.Equals("Upgrade", StringComparison.OrdinalIgnoreCase) ||
			name.StartsWith("Sec-WebSocket-", StringComparison.OrdinalIgnoreCase) ||
			value.AsSpan().ContainsAny('\r', '\n', '\0'))
		{
			throw ProtocolError("Invalid WebSocket request header.");
		}
		// A throwaway HttpRequestMessage applies the standard header-name and value rules.
		using var probe = new System.Net.Http.HttpRequestMessage();
		try { probe.Headers.Add(name, value); }
		catch (Exception error) when (error is FormatException or ArgumentException
			or InvalidOperationException)
		{
			throw ProtocolError("Invalid WebSocket request header.");
		}
	}

	private static void EnsureDisconnected(ClientState state)
	{
		var connection = state.Connection;
		// A connection that was aborted, or one in Closed, CloseReceived or Aborted state, permits
		// reconnecting.
		if (connection is not null && !connection.IsAborted &&
			connection.Client.State is WebSocketState.None or WebSocketState.Connecting
				or WebSocketState.Open or WebSocketState.CloseSent)
		{
			throw TCPClientMethods.CreateSocketError(
				"WebSocket is already connecting or connected.",
				TCPClientMethods.SocketErrorCode.AlreadyConnected);
		}
	}

	private static ClientState State(ReadOnlySpan<Value> args) =>
		StateTable.GetValue(args[0].AsObject, static _ => new ClientState());

	private static Connection Connected(ClientState state)
	{
		var connection = state.Connection;
		// Fails when there is no connection, it is not Open, or CloseAsync has begun.
		if (connection is not { Client.State: WebSocketState.Open } ||
			connection.IsClosing)
		{
			throw TCPClientMethods.CreateSocketError(
				"WebSocket is not connected.",
				TCPClientMethods.SocketErrorCode.NotConnected);
		}
		return connection;
	}

	private static bool Abort(ClientState state) =>
		Interlocked.Exchange(ref state.Connection, null)?.Abort() ?? false;

	private static TimeSpan GetTimeout(TelsarenInstance instance)
	{
		if (!instance.TryGetField("Timeout", out var value))
			value = Value.Duration((long)TimeSpan.FromMinutes(5).TotalMilliseconds * 1_000);
		return ConvertTimeout(value);
	}

	internal static TimeSpan ConvertTimeout(Value value) =>
		DurationBackend.ToTimerTimeSpan(value, "WebSocket.Timeout",
			maximumMilliseconds: int.MaxValue);

	private static void FireClosedEvent(ITelsarenExecution execution, TelsarenInstance instance,
		ClientState state, Connection connection)
	{
		// The reference check stops a late operation from a replaced connection from reporting
		// Closed on the instance's new connection.
		if (ReferenceEquals(state.Connection, connection) &&
			connection.TryReportClosed())
		{
			ExecutionEvents.Raise(execution, Value.Obj(instance), "WebSocket", "Closed",
				ReadOnlySpan<Value>.Empty);
		}
	}

	private static RuntimeError ProtocolError(string message) =>
		TCPClientMethods.CreateSocketError(
			message, TCPClientMethods.SocketErrorCode.WebSocketError);

	/// <summary>
	/// RuntimeErrors pass through unchanged; on an aborted connection any other error becomes
	/// SocketClosed.
	/// </summary>
	private static RuntimeError MapError(Connection connection, Exception error) => error switch
	{
		RuntimeError typed => typed,
		_ => TCPClientMethods.CreateSocketError(
			connection.IsAborted ? "WebSocket was closed." : error.Message,
			connection.IsAborted
				? TCPClientMethods.SocketErrorCode.SocketClosed
				: MapWebSocketError(error))
	};

	/// <summary>
	/// Cancellation maps to Timeout because the operations' tokens carry the timeout.
	/// </summary>
	private static TCPClientMethods.SocketErrorCode MapWebSocketError(Exception error) =>
		error switch
		{
			WebSocketException => TCPClientMethods.SocketErrorCode.WebSocketError,
			OperationCanceledException => TCPClientMethods.SocketErrorCode.Timeout,
			_ => TCPClientMethods.MapToSocketError(error)
		};
}
