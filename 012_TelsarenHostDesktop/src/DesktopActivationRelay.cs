/*
 * Ensures one primary desktop instance per application identifier and lets later launches hand
 * their activation requests to it. The primary holds an exclusive lock file in the temp directory
 * and listens on a named pipe. Both names come from a truncated SHA-256 of the trimmed identifier.
 * A later launch cannot open the lock, so it forwards a JSON payload over that pipe instead. The
 * primary turns the payload back into a request and passes it to the callback from a background
 * task. Disposing cancels listening and removes the lock file only if it still holds this
 * instance's random token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Telsaren.Host.Desktop;

internal sealed class DesktopActivationRelay : IDisposable {
	/// <summary>
	/// Each connect attempt waits 100 ms, and an IOException adds a 100 ms sleep, so a primary that
	/// is still starting gets about three seconds or more to begin listening.
	/// </summary>
	private const int ForwardRetryCount = 30;
	private const int ForwardRetryDelayMs = 100;

	private readonly CancellationTokenSource _cts = new();
	private readonly FileStream _instanceLock;
	private readonly string _lockPath;
	private readonly string _lockToken;
	private readonly Task _listenTask;
	private readonly Action<DesktopActivationRequest> _onRequest;
	private bool _disposed;

	private DesktopActivationRelay(string applicationIdentifier, string pipeName, string lockPath, string lockToken, FileStream instanceLock, Action<DesktopActivationRequest> onRequest) {
		ApplicationIdentifier = applicationIdentifier;
		PipeName = pipeName;
		_lockPath = lockPath;
		_lockToken = lockToken;
		_instanceLock = instanceLock;
		_onRequest = onRequest;
		_listenTask = Task.Run(() => ListenAsync(_cts.Token));
	}

	public string ApplicationIdentifier { get; }
	public string PipeName { get; }

	public static bool TryCreatePrimary(string applicationIdentifier, Action<DesktopActivationRequest> onRequest, out DesktopActivationRelay? relay) {
		relay = null;

		if(string.IsNullOrWhiteSpace(applicationIdentifier))
			return false;

		try {
			var lockPath = GetLockFilePath(applicationIdentifier);
			Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);

			// FileShare.None makes this open the single-instance test. If another process holds
			// the file, it throws IOException and the method returns false.
			var stream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
			// A fresh token is written into the file so that Dispose can tell whether a leftover
			// file still belongs to this instance.
			var lockToken = Guid.NewGuid().ToString("N");
			WriteLockToken(stream, lockToken);

			relay = new DesktopActivationRelay(
				applicationIdentifier.Trim(),
				CreatePipeName(applicationIdentifier),
				lockPath,
				lockToken,
				stream,
				onRequest);
			return true;
		}
		catch(IOException) {
			return false;
		}
		catch(UnauthorizedAccessException) {
			return false;
		}
	}

	public static bool TryForwardToPrimary(string applicationIdentifier, DesktopActivationRequest request, out string? errorMessage) {
		errorMessage = null;

		if(string.IsNullOrWhiteSpace(applicationIdentifier)) {
			errorMessage = "Activation relay requires an application identifier.";
			return false;
		}

		if(!request.HasActivationPayload) {
			errorMessage = "Activation relay requests must contain at least one activation payload.";
			return false;
		}

		var pipeName = CreatePipeName(applicationIdentifier);
		var payload = JsonSerializer.Serialize(ActivationPayload.FromRequest(request), DesktopActivationJsonContext.Default.ActivationPayload);

		for(var attempt = 0; attempt < ForwardRetryCount; attempt++) {
			try {
				using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.Asynchronous);
				// A timeout retries at once because Connect already waited. An IOException keeps
				// its message for the final error and sleeps first. Access denial stops
				// immediately.
				pipe.Connect(ForwardRetryDelayMs);

				using var writer = new StreamWriter(pipe, new UTF8Encoding(false));
				writer.Write(payload);
				writer.Flush();
				return true;
			}
			catch(TimeoutException) {
				// Retry until the primary instance is listening.
			}
			catch(IOException ex) {
				errorMessage = ex.Message;
				Thread.Sleep(ForwardRetryDelayMs);
			}
			catch(UnauthorizedAccessException ex) {
				errorMessage = ex.Message;
				return false;
			}
		}

		// ??= keeps the last IOException message; only runs that saw nothing but timeouts get this
		// generic text.
		errorMessage ??= "Timed out waiting for the primary desktop instance to accept activation.";
		return false;
	}

	public void Dispose() {
		if(_disposed)
			return;

		_disposed = true;
		_cts.Cancel();

		try {
			// Waits at most two seconds; a listener that has not stopped by then is not awaited
			// further.
			_listenTask.Wait(TimeSpan.FromSeconds(2));
		}
		catch {
		}

		// This delete can fail while the handle is still open; errors are ignored and the token
		// check after release covers that case.
		TryDeleteLockFileWhileOwned();

		try {
			_instanceLock.Dispose();
		}
		catch {
		}

		TryDeleteLockFileAfterRelease();

		try {
			_cts.Dispose();
		}
		catch {
		}
	}

	private async Task ListenAsync(CancellationToken ct) {
		while(!ct.IsCancellationRequested) {
			try {
				// One server instance is created per loop pass, so connections are handled one at
				// a time. Each is read to end of stream because the client closes after writing.
				using var pipe = new NamedPipeServerStream(
					PipeName,
					PipeDirection.In,
					1,
					PipeTransmissionMode.Byte,
					PipeOptions.Asynchronous);

				await pipe.WaitForConnectionAsync(ct);

				using var reader = new StreamReader(pipe);
				var json = await reader.ReadToEndAsync(ct);
				// Empty reads are skipped. Malformed JSON throws, is logged by the general catch,
				// and listening continues.
				if(string.IsNullOrWhiteSpace(json))
					continue;

				var request = JsonSerializer.Deserialize(json, DesktopActivationJsonContext.Default.ActivationPayload)?.ToRequest();
				if(request?.HasActivationPayload == true)
					_onRequest(request);
			}
			catch(OperationCanceledException) {
				break;
			}
			catch(ObjectDisposedException) {
				break;
			}
			catch(Exception ex) {
				Console.Error.WriteLine("Warning: activation relay listen failed: " + ex.Message);
			}
		}
	}

	private static string CreatePipeName(string applicationIdentifier) {
		var hash = ComputeHash(applicationIdentifier);
		return "objoact-" + hash;
	}

	internal static string GetLockFilePath(string applicationIdentifier)
		=> Path.Combine(Path.GetTempPath(), "telsaren-activation-" + ComputeHash(applicationIdentifier) + ".lock");

	private static string ComputeHash(string applicationIdentifier) {
		var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(applicationIdentifier.Trim()));
		// Keeps the first 16 hex characters, which is 8 bytes of the digest. Identifiers that
		// differ only in surrounding whitespace share the same pipe and lock.
		return Convert.ToHexString(bytes).ToLowerInvariant()[..16];
	}

	private static void WriteLockToken(FileStream stream, string lockToken) {
		var tokenBytes = Encoding.UTF8.GetBytes(lockToken);
		stream.Seek(0, SeekOrigin.Begin);
		stream.SetLength(0);
		stream.Write(tokenBytes);
		stream.Flush(flushToDisk: true);
	}

	private void TryDeleteLockFileWhileOwned() {
		try {
			File.Delete(_lockPath);
		}
		catch {
		}
	}

	private void TryDeleteLockFileAfterRelease() {
		try {
			if(!File.Exists(_lockPath))
				return;

			// If another instance has already taken the file, this exclusive reopen throws and the
			// catch leaves the file alone.
			using(var stream = new FileStream(_lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
				if(!LockFileContainsToken(stream, _lockToken))
					return;
			}
			File.Delete(_lockPath);
		}
		catch {
		}
	}

	private static bool LockFileContainsToken(FileStream stream, string lockToken) {
		stream.Seek(0, SeekOrigin.Begin);
		// The token is 32 hex characters from Guid format "N". All are ASCII, so the character
		// count equals the UTF-8 byte count.
		var tokenBytes = new byte[lockToken.Length];
		return stream.Read(tokenBytes, 0, tokenBytes.Length) == tokenBytes.Length
			&& Encoding.UTF8.GetString(tokenBytes) == lockToken;
	}

	internal sealed record ActivationPayload(
		string[] DocumentPaths,
		string[] Urls,
		bool RequestNewDocument,
		bool RequestReopen) {
		public static ActivationPayload FromRequest(DesktopActivationRequest request)
			=> new(
				request.DocumentPaths.ToArray(),
				request.Urls.ToArray(),
				request.RequestNewDocument,
				request.RequestReopen);

		public DesktopActivationRequest ToRequest() {
			var request = new DesktopActivationRequest();
			request.DocumentPaths.AddRange(DocumentPaths);
			request.Urls.AddRange(Urls);
			// The With methods return the request to use, so each result replaces the local
			// variable.
			if(RequestNewDocument)
				request = request.WithNewDocument();
			if(RequestReopen)
				request = request.WithReopenRequested();
			return request;
		}
	}
}
