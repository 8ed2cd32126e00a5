/*
 * Holds, per site name, the current network stream, the most recent status record and the time it
 * arrived. These live in concurrent dictionaries so separate threads can use them at once. The
 * HTTP server reads them for the dashboard and sends control frames through TrySend.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using ErvProtocol;

namespace ErvCollector.Storage;

/// <summary>사이트별 최신 status 캐시 + 활성 NetworkStream 보관. 제어 API가 여기서 송신.
/// 제어 송신은 TrySend에서 스트림 단위 lock으로 직렬화한다.</summary>
public sealed class SiteHub
{
    private readonly ConcurrentDictionary<string, NetworkStream> _sockets = new();
    private readonly ConcurrentDictionary<string, StatusRecord> _last = new();
    private readonly ConcurrentDictionary<string, DateTime> _lastSeenUtc = new();

    public void SetSocket(string site, NetworkStream s) => _sockets[site] = s;
    /// <summary>
    /// Removes the entry only if it still maps to this exact stream, so cleanup of an old
    /// connection cannot drop a newer stream registered for the same site.
    /// </summary>
    public void RemoveSocket(string site, NetworkStream s) => _sockets.TryRemove(new KeyValuePair<string, NetworkStream>(site, s));

    public void SetStatus(string site, StatusRecord rec) { _last[site] = rec; _lastSeenUtc[site] = DateTime.UtcNow; }
    public StatusRecord? GetStatus(string site) => _last.TryGetValue(site, out var r) ? r : null;
    public DateTime LastSeen(string site) => _lastSeenUtc.TryGetValue(site, out var t) ? t : DateTime.MinValue;
    /// <summary>
    /// A site counts as online only when a stream is registered and a status arrived within the
    /// last 30 seconds.
    /// </summary>
    public bool IsOnline(string site) => _sockets.ContainsKey(site) && (DateTime.UtcNow - LastSeen(site)) < TimeSpan.FromSeconds(30);

    /// <summary>제어 프레임 송신. 성공 시 true.</summary>
    public bool TrySend(string site, byte[] frame)
    {
        if (!_sockets.TryGetValue(site, out var s)) { Log?.Invoke($"[{site}] 제어 실패: 연결 없음"); return false; }
        try
        {
            // Locking on the stream keeps concurrent control frames from interleaving their bytes.
            lock (s) { s.Write(frame, 0, frame.Length); s.Flush(); }   // NetworkStream write 직렬화
            return true;
        }
        catch (Exception ex) { Log?.Invoke($"[{site}] 제어 송신 오류: {ex.Message}"); return false; }
    }
    public event Action<string>? Log;
}
