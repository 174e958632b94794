/*
 * Generates 64-bit ids that increase over time, under one lock so concurrent callers never get the
 * same value. Each id is the milliseconds since Epoch shifted left 22 bits, then a 10-bit worker
 * number, then a 12-bit per-millisecond sequence.
 */
namespace VELVERO.Admin.Core;

/// <summary>
/// 雪花 ID：41 位毫秒时间戳 + 10 位机器号 + 12 位序列
/// </summary>
public static class SnowflakeId
{
    private static readonly DateTime Epoch = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Only the low 10 bits of the process id are used, so pid 5000 gives worker 904.
    /// </summary>
    private static readonly long WorkerId = Environment.ProcessId & 0x3FF;
    private static readonly object Lock = new();
    private static long _lastTimestamp = -1;
    private static long _sequence;

    public static long Next()
    {
        lock (Lock)
        {
            var timestamp = (long)(DateTime.UtcNow - Epoch).TotalMilliseconds;
            // If the clock moves backwards, the last timestamp is reused instead, so ids keep
            // increasing.
            if (timestamp < _lastTimestamp) timestamp = _lastTimestamp;
            if (timestamp == _lastTimestamp)
            {
                _sequence = (_sequence + 1) & 0xFFF;
                // After 4096 ids in one millisecond the sequence wraps to 0, and the timestamp is
                // pushed one millisecond ahead so the new id stays unique.
                if (_sequence == 0) timestamp = ++_lastTimestamp;
            }
            else
            {
                _sequence = 0;
            }

            _lastTimestamp = timestamp;
            // The time sits above bit 22, the worker in bits 12–21, and the sequence in bits 0–11.
            return (timestamp << 22) | (WorkerId << 12) | _sequence;
        }
    }
}
