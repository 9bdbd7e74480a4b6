/*
 * An EPG programme timed in Unix milliseconds, plus a pair of the current and next programme,
 * either of which may be null.
 */
namespace Nova.Models;

public sealed record class Programme(string ChannelId, string Title, string Description,
                              long StartMs, long StopMs, string Category)
{
   /// <summary>
   /// The slot is half-open: at exactly StopMs the programme is over, so back-to-back programmes
   /// are never both live.
   /// </summary>
   public bool IsLiveNow(long now) => now >= StartMs && now < StopMs;
   /// <summary>
   /// Halfway through a 20:00–21:00 slot gives 0.5; a zero-length or inverted slot gives 0.
   /// </summary>
   public double Progress(long now) => StopMs > StartMs
      ? Math.Clamp((now - StartMs) / (double)(StopMs - StartMs), 0, 1) : 0;

   public DateTime StartLocal => DateTimeOffset.FromUnixTimeMilliseconds(StartMs).LocalDateTime;
   public DateTime StopLocal => DateTimeOffset.FromUnixTimeMilliseconds(StopMs).LocalDateTime;
   public string TimeRange => $"{StartLocal:HH:mm} – {StopLocal:HH:mm}";
}

public sealed record class NowNext(Programme? Now, Programme? Next);
