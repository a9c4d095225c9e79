/*
 * The tamper fuse. Trip arms it to blow after a delay, so the moment a check failed is not the
 * moment licensed work stops; where licensed work runs, IsBlown tells whether it may go on.
 */
namespace TransLens.Licensing;

/// <summary>
/// 篡改熔断器：<see cref="Trip"/> 之后，延时一到即熔断，且不再复位。
/// 时间以 <see cref="Environment.TickCount64"/> 的毫秒计。
/// </summary>
internal sealed class TamperGuard
{
    /// <summary>熔断时刻；未触发时为 <see cref="long.MaxValue"/>。</summary>
    private long blowAt = long.MaxValue;

    /// <summary>
    /// 令熔断器在 <paramref name="nowTicks"/> 之后 <paramref name="fuseDelayMs"/> 毫秒熔断；
    /// 已触发过的保留较早的熔断时刻。
    /// </summary>
    public void Trip(long nowTicks, long fuseDelayMs)
    {
        var at = nowTicks + fuseDelayMs;
        long seen;
        while (at < (seen = Interlocked.Read(ref blowAt)) && Interlocked.CompareExchange(ref blowAt, at, seen) != seen)
        {
        }
    }

    /// <summary>到 <paramref name="nowTicks"/> 时是否已熔断；熔断后受授权保护的工作不得再运行。</summary>
    public bool IsBlown(long nowTicks) => nowTicks >= Interlocked.Read(ref blowAt);
}
