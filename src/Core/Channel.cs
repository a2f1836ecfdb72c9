using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Handoff.Core;

/// <summary>Formatting shared by every surface that talks about size or speed or time.</summary>
public static class Fmt
{
	/// <summary>
	/// All durations in this class are in milliseconds, matching the Unix-millisecond timestamps
	/// from Now.
	/// </summary>
	public const long Sec = 1000;
	public const long Min = 60 * Sec;
	public const long Hour = 60 * Min;
	public const long Day = 24 * Hour;

	public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
	public static DateTime Local(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
	public static string When(long ms) => Local(ms).ToString("ddd d MMM yyyy, HH:mm");

	/// <summary>
	/// Below 1024 the exact byte count is shown. Above it the value is divided at least once, so
	/// 1536 gives "1.50 KB".
	/// </summary>
	public static string Size(long bytes)
	{
		if (bytes < 1024) { return $"{bytes} B"; }
		double v = bytes;
		string[] units = { "KB", "MB", "GB", "TB" };
		int i = -1;
		// Stops at TB even past 1024, so 2048 TB prints as "2048 TB" and not in a larger unit.
		do { v /= 1024; i++; } while (v >= 1024 && i < units.Length - 1);
		// The decimals shrink as the number grows, keeping about three significant digits: 150.4
		// gives "150", 15.04 gives "15.0", 1.5 gives "1.50".
		return v >= 100 ? $"{v:0} {units[i]}" : v >= 10 ? $"{v:0.0} {units[i]}" : $"{v:0.00} {units[i]}";
	}

	/// <summary>
	/// Zero or negative speed means nothing measured yet, shown as a dash rather than "0 B/s".
	/// </summary>
	public static string Speed(double bytesPerSec) => bytesPerSec <= 0 ? "–" : Size((long)bytesPerSec) + "/s";

	public static string Span(long ms)
	{
		// Negative input is clamped to zero, so an overdue estimate reads "0.0 s".
		TimeSpan t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
		// TotalHours does not wrap at a day, so 26 hours reads "26 h 00 min". Under ten seconds
		// one decimal is kept: 2500 ms gives "2.5 s".
		return t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes:00} min"
			: t.TotalMinutes >= 1 ? $"{t.Minutes} min {t.Seconds:00} s"
			: t.TotalSeconds >= 10 ? $"{t.Seconds} s"
			: $"{t.TotalSeconds:0.0} s";
	}

	/// <summary>
	/// The plural appends "s" unless a form is given. N0 adds the culture's group separator, so
	/// 1234 reads "1,234 files".
	/// </summary>
	public static string Count(int n, string one, string? many = null) => n == 1 ? $"1 {one}" : $"{n:N0} {many ?? one + "s"}";
}

/// <summary>One JSON object on the wire. Which fields are used depends on <see cref="Tag"/>.</summary>
public sealed class Msg
{
	/// <summary>
	/// Only these two have short wire names; every other field goes through Channel.Json's
	/// camelCase policy.
	/// </summary>
	[JsonPropertyName("v")]
	public int Protocol { get; set; }
	[JsonPropertyName("t")]
	public string Tag { get; set; } = "";
	/// <summary>The sender's id.</summary>
	public string? Id { get; set; }
	public string? Name { get; set; }
	public string? Ver { get; set; }
	public string? Reason { get; set; }
	public string? Commit { get; set; }

	/// <summary>Echoed back verbatim in hello_ok; proves the accepted port is the one just connected to.</summary>
	public string? Nonce { get; set; }
	public string? Xfer { get; set; }
	public string? Kind { get; set; }
	public string? Text { get; set; }
	public string? Hash { get; set; }
	public string? Error { get; set; }
	public int Port { get; set; }
	public int Idx { get; set; }

	/// <summary>On chat_ack: whether the receiver had seen this visible message before.</summary>
	public bool Knows { get; set; }
	public bool Ok { get; set; }
	public long Total { get; set; }
	public long Offset { get; set; }
	public List<Item>? Items { get; set; }
	public List<ResumePoint>? Resume { get; set; }
}

public sealed class ResumePoint
{
	public int Idx { get; set; }
	public long Offset { get; set; }
	public bool Done { get; set; }
}

/// <summary>
/// Msg is null for a file-data frame. Data is the payload size in bytes and is 0 for messages.
/// </summary>
public readonly record struct Frame(Msg? Msg, int Data);

public sealed class ProtocolException(string message) : Exception(message);

public sealed class KeyChangedException(string name)
	: Exception($"\"{name}\" answered with a different key from the one you verified. Nothing was sent.");

/// <summary>
/// An authenticated, encrypted connection to one other Handoff. Both sides present certificates
/// and the TLS handshake proves possession of the private key for the one that was sent. After
/// that, the only thing that decides whether we talk to them is comparing fingerprints against the
/// known peer.
///
/// One writer at a time, since TLS frames commit to a sequence and two interleaved writes would
/// tear. <see cref="Send"/> and <see cref="SendData"/> therefore both take the write lock around
/// the whole frame.
/// </summary>
public sealed class Channel : IDisposable
{
	/// <summary>File data moves in 1 MB frames: large enough that framing and the cipher's per-record
	/// overhead stop being the cost, small enough that progress and pause stay responsive.</summary>
	public const int Chunk = 1024 * 1024;
	/// <summary>
	/// One kind byte, then a 4-byte big-endian payload length that excludes these five bytes.
	/// </summary>
	public const int Header = 5;
	public const int MaxMessage = 8 * 1024 * 1024;

	private readonly TcpClient _tcp;
	private readonly SslStream _ssl;
	private readonly SemaphoreSlim _write = new(1, 1);
	/// <summary>
	/// Shared by every Read, so only one read may be in flight at a time.
	/// </summary>
	private readonly byte[] _head = new byte[Header];
	private int _disposed;

	public IPAddress Remote { get; }
	public int RemotePort { get; }
	public string PeerFingerprint { get; private set; } = "";

	private Channel(TcpClient tcp, SslStream ssl)
	{
		_tcp = tcp;
		_ssl = ssl;
		IPEndPoint ep = (IPEndPoint)tcp.Client.RemoteEndPoint!;
		Remote = ep.Address;
		RemotePort = ep.Port;
	}

	private static void Tune(TcpClient tcp)
	{
		// Sends small JSON messages at once instead of holding them back to merge with later
		// writes.
		tcp.NoDelay = true;
		tcp.SendBufferSize = 4 * 1024 * 1024;
		tcp.ReceiveBufferSize = 4 * 1024 * 1024;
		try
		{
			tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
			// Seconds until the first probe. Without these a phone that wanders off network leaves us
			// waiting for hours; with them the transfer fails cleanly and can be resumed.
			tcp.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 12);
			// With 12 s idle, 3 s between probes and 4 probes, a vanished peer is noticed after
			// about 24 s.
			tcp.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 3);
			tcp.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 4);
		}
		catch (SocketException) { } // platform without a given option; defaults are still correct
	}

	// Two handshake budgets, because they are for different situations. Dialling is short: a port
	// that does not answer should not make us sit for half a minute, and the caller already has the
	// next address to try. The TLS handshake gets longer.
	const int ConnectTimeoutMs = 6000;
	const int HandshakeTimeoutMs = 10000;

	// Request TLS 1.2 or TLS 1.3 explicitly instead of using the platform default.
	const SslProtocols Protocols = SslProtocols.Tls12 | SslProtocols.Tls13;

	/// <summary>Connect to a peer and prove, with TLS, that we both hold the keys we claim.</summary>
	public static async Task<Channel> ConnectAsync(string host, int port, Identity me, CancellationToken ct)
	{
		TcpClient tcp = new();
		try
		{
			Tune(tcp);
			using (CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(ct))
			{
				// The linked source stops the dial on either the caller's cancellation or the
				// short timeout.
				wait.CancelAfter(ConnectTimeoutMs);
				await tcp.ConnectAsync(host, port, wait.Token);
			}
			// The callback records the certificate the other side showed, because SslStream does not
			// hand it back afterwards. It accepts whatever was sent: we never trust the chain, only
			// that the key in it matches a fingerprint we already know.
			X509Certificate2? peer = null;
			// Disposing the SslStream also closes the network stream beneath it.
			SslStream ssl = new(tcp.GetStream(), leaveInnerStreamOpen: false);
			Channel ch = new(tcp, ssl);
			using (CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(ct))
			{
				wait.CancelAfter(HandshakeTimeoutMs);
				await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
				{
					TargetHost = "handoff.device",
					ClientCertificates = [me.Cert],
					LocalCertificateSelectionCallback = (_, _, _, _, _) => me.Cert,
					RemoteCertificateValidationCallback = (_, cert, _, _) =>
					{
						peer = cert is null ? null : new X509Certificate2(cert);
						return cert is not null;
					},
					CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
					EnabledSslProtocols = Protocols,
				}, wait.Token);
			}
			ch.PeerFingerprint = Identity.FingerprintOf(peer ?? throw new ProtocolException("The other PC showed no key."));
			return ch;
		}
		catch
		{
			// Any failure, including a timeout, closes the socket before rethrowing so it is not
			// left open.
			tcp.Dispose();
			throw;
		}
	}

	/// <summary>Accept one connection and prove who it came from. Requires the peer's certificate.</summary>
	public static async Task<Channel> AcceptAsync(TcpClient tcp, Identity me, CancellationToken ct)
	{
		// From here on this method owns tcp and closes it if the handshake fails.
		try
		{
			Tune(tcp);
			X509Certificate2? peer = null;
			SslStream ssl = new(tcp.GetStream(), leaveInnerStreamOpen: false);
			Channel ch = new(tcp, ssl);
			using (CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(ct))
			{
				wait.CancelAfter(HandshakeTimeoutMs);
				await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
				{
					ServerCertificate = me.Cert,
					ClientCertificateRequired = true,
					RemoteCertificateValidationCallback = (_, cert, _, _) =>
					{
						peer = cert is null ? null : new X509Certificate2(cert);
						return cert is not null;
					},
					CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
					EnabledSslProtocols = Protocols,
				}, wait.Token);
				ch.PeerFingerprint = Identity.FingerprintOf(peer ?? throw new ProtocolException("The other PC showed no key."));
				return ch;
			}
		}
		catch
		{
			tcp.Dispose();
			throw;
		}
	}

	public string Protocol => _ssl.SslProtocol.ToString();

	/// <summary>
	/// Fields at their default value, such as false, 0 or null, are left out. The receiver then
	/// reads those same defaults.
	/// </summary>
	public static readonly JsonSerializerOptions Json = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
	};

	public Task Send(Msg m, CancellationToken ct = default)
	{
		byte[] json = JsonSerializer.SerializeToUtf8Bytes(m, Json);
		byte[] frame = new byte[Header + json.Length];
		// Kind 1 marks a JSON message and kind 2 marks file data. Read rejects anything else.
		frame[0] = 1;
		BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(1), json.Length);
		json.CopyTo(frame, Header);
		return Write(frame, frame.Length, ct);
	}

	/// <summary>
	/// Send file data. <paramref name="buffer"/> has <see cref="Header"/> spare bytes at the front and
	/// the payload after them, so the whole frame leaves in one write with no copying. The caller must
	/// not touch the buffer again until this completes.
	/// </summary>
	public Task SendData(byte[] buffer, int count, CancellationToken ct = default)
	{
		// The first five bytes of the caller's buffer are overwritten with the header, so it must
		// hold Header + count bytes.
		buffer[0] = 2;
		BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan(1), count);
		return Write(buffer, Header + count, ct);
	}

	private async Task Write(byte[] frame, int length, CancellationToken ct)
	{
		// Acquired outside the try: if cancellation fires while waiting, nothing was taken and
		// nothing is released.
		await _write.WaitAsync(ct);
		try { await _ssl.WriteAsync(frame.AsMemory(0, length), ct); }
		finally { _write.Release(); }
	}

	/// <summary>Read the next frame. Messages are returned parsed; file data is written into
	/// <paramref name="data"/> and the payload size is returned, without JSON.</summary>
	public async Task<Frame> Read(byte[]? data, CancellationToken ct = default)
	{
		await _ssl.ReadExactlyAsync(_head, ct);
		// The length is signed. A negative value from the peer fails the minimum checks below.
		int len = BinaryPrimitives.ReadInt32BigEndian(_head.AsSpan(1));
		switch (_head[0])
		{
			case 1:
			{
				// "{}" is the shortest JSON object. The upper bound stops a peer-chosen length
				// from forcing a huge allocation.
				if (len < 2 || len > MaxMessage) { throw new ProtocolException("A message from the other PC was not in the expected form."); }
				byte[] json = new byte[len];
				await _ssl.ReadExactlyAsync(json, ct);
				return new Frame(JsonSerializer.Deserialize<Msg>(json, Json) ?? throw new ProtocolException("An empty message arrived."), 0);
			}
			case 2:
			{
				// A null buffer means the caller expects messages only. Data larger than the
				// buffer is refused rather than split.
				if (data is null || len < 1 || len > data.Length) { throw new ProtocolException("File data arrived when none was expected."); }
				await _ssl.ReadExactlyAsync(data.AsMemory(0, len), ct);
				return new Frame(null, len);
			}
			default:
				throw new ProtocolException("The other PC sent something that is not Handoff.");
		}
	}

	/// <summary>Read a message, giving up after <paramref name="timeoutMs"/>. Throws IOException on
	/// timeout, so the probing code can treat "not answering" the same as any other sign that this is
	/// not the device we meant to reach.</summary>
	public async Task<Msg> ReadMsg(int timeoutMs, CancellationToken ct = default)
	{
		using CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
		wait.CancelAfter(timeoutMs);
		// Read is given no buffer here, so a data frame throws and Msg cannot be null.
		try { return (await Read(null, wait.Token)).Msg!; }
		// Our deadline fired, not the caller's, so it is reported as a dead connection rather than
		// as a deliberate stop.
		catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new IOException("The other PC stopped answering."); }
	}

	/// <summary>Drop the connection without waiting on a close that the other side is not going to send.</summary>
	public void Abort()
	{
		// Linger 0 makes Close() send RST instead of blocking until the peer also closes.
		try { _tcp.Client.LingerState = new LingerOption(true, 0); }
		catch { }
		Dispose();
	}

	public void Dispose()
	{
		// Only the first call disposes anything, so Abort followed by Dispose, or two Dispose
		// calls, does nothing extra.
		if (Interlocked.Exchange(ref _disposed, 1) != 0) { return; }
		try { _ssl.Dispose(); } catch { }
		try { _tcp.Dispose(); } catch { }
	}
}
