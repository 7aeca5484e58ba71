/*
 * Wraps a moment in server time together with the provider that maps it to and from the device's
 * clock, so that readings from either clock can be compared. Factory methods pass device-clock
 * inputs through TimeLocalToServer and take server inputs as given, and localTime converts back on
 * each read. The Worst properties widen either reading by the provider's ErrorOffset. Equality and
 * ordering compare serverTime directly when both values share one provider instance, and converted
 * local times otherwise.
 */
using System;
using Garravel;

public class ServerDateTime {
  public readonly DateTime serverTime;

  public ServerDateTime(DateTime serverTime, IServerTimeProvider serverTimeProvider) {
    // Every property, the comparisons and GetHashCode dereference the provider, so a missing one
    // is rejected here rather than failing later.
    if (serverTimeProvider == null) throw new NullReferenceException("Missing server time provider.");
    this.serverTime = serverTime;
    this.serverTimeProvider = serverTimeProvider;
  }

  public DateTime localTime {
    // Computed through the provider on every read rather than stored, so only serverTime is fixed
    // at construction.
    get { return serverTimeProvider.TimeServerToLocal(serverTime); }
  }

  public DateTime localTimeWorstForward {
    // Later edge of the uncertainty window: with an ErrorOffset of 2 seconds, a localTime of
    // 12:00:00 gives 12:00:02, and the Backward form gives 11:59:58.
    get { return localTime + serverTimeProvider.ErrorOffset; }
  }

  public DateTime localTimeWorstBackward {
    get { return localTime - serverTimeProvider.ErrorOffset; }
  }

  public DateTime serverTimeWorstForward {
    get { return serverTime + serverTimeProvider.ErrorOffset; }
  }

  public DateTime serverTimeWorstBackward {
    get { return serverTime - serverTimeProvider.ErrorOffset; }
  }

  public IServerTimeProvider serverTimeProvider { get; private set; }

  public static ServerDateTime FromCurrentLocalTime(IServerTimeProvider serverTimeProvider) {
    // DateTime.UtcNow is taken as the device-clock reading and converted to server time by
    // FromLocalTime.
    return FromLocalTime(DateTime.UtcNow, serverTimeProvider);
  }

  public static ServerDateTime FromLocalTimestampInSeconds(double timestamp,
      IServerTimeProvider serverTimeProvider) {
    // TimeUtils turns the timestamp into a DateTime, which is then treated as a device-clock
    // reading.
    return FromLocalTime(TimeUtils.DateTimeFromTimestampInSeconds(timestamp), serverTimeProvider);
  }

  public static ServerDateTime FromLocalTimestampInMiliseconds(double timestamp,
      IServerTimeProvider serverTimeProvider) {
    return FromLocalTime(TimeUtils.DateTimeFromTimestampInMiliseconds(timestamp), serverTimeProvider);
  }

  public static ServerDateTime FromServerTimestampInSeconds(double timestamp,
      IServerTimeProvider serverTimeProvider) {
    return FromServerTime(TimeUtils.DateTimeFromTimestampInSeconds(timestamp), serverTimeProvider);
  }

  public static ServerDateTime FromServerTimestampInMiliseconds(double timestamp,
      IServerTimeProvider serverTimeProvider) {
    return FromServerTime(TimeUtils.DateTimeFromTimestampInMiliseconds(timestamp), serverTimeProvider);
  }

  public static ServerDateTime FromLocalTime(DateTime time, IServerTimeProvider serverTimeProvider) {
    if (serverTimeProvider == null) throw new NullReferenceException("Missing server time provider.");
    // The stored value is always on the server's clock, whichever clock the input came from.
    return new ServerDateTime(serverTimeProvider.TimeLocalToServer(time), serverTimeProvider);
  }

  public static ServerDateTime FromServerTime(DateTime time, IServerTimeProvider serverTimeProvider) {
    if (serverTimeProvider == null) throw new NullReferenceException("Missing server time provider.");
    return new ServerDateTime(time, serverTimeProvider);
  }

  public override bool Equals(object obj) {
    if (obj is ServerDateTime) {
      ServerDateTime val = (ServerDateTime)obj;
      // Delegates to operator ==, so values with different providers are equal when their
      // converted local times match.
      return this == val;
    }

    return false;
  }

  public override int GetHashCode() {
    // Combines the provider's hash with serverTime's hash by XOR.
    return serverTimeProvider.GetHashCode() ^ serverTime.GetHashCode();
  }

  public override string ToString() {
    return string.Format("[ServerDateTime: localTime={0}, serverTime={1}]", localTime, serverTime);
  }

  public static bool operator ==(ServerDateTime a, ServerDateTime b) {
    if (ReferenceEquals(a, b)) return true;
    if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
    // With one shared provider both values are on the same server clock, so no conversion is
    // needed; otherwise each is mapped through its own provider before comparing.
    if (ReferenceEquals(a.serverTimeProvider, b.serverTimeProvider)) return a.serverTime == b.serverTime;
    return a.localTime == b.localTime;
  }

  public static bool operator !=(ServerDateTime a, ServerDateTime b) {
    return !(a == b);
  }

  public static bool operator <(ServerDateTime a, ServerDateTime b) {
    // Strict comparisons involving null always return false, while <= and >= return true for two
    // nulls because ReferenceEquals(null, null) holds.
    if (ReferenceEquals(a, b)) return false;
    if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
    if (ReferenceEquals(a.serverTimeProvider, b.serverTimeProvider)) return a.serverTime < b.serverTime;
    return a.localTime < b.localTime;
  }

  public static bool operator >(ServerDateTime a, ServerDateTime b) {
    if (ReferenceEquals(a, b)) return false;
    if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
    if (ReferenceEquals(a.serverTimeProvider, b.serverTimeProvider)) return a.serverTime > b.serverTime;
    return a.localTime > b.localTime;
  }

  public static bool operator <=(ServerDateTime a, ServerDateTime b) {
    if (ReferenceEquals(a, b)) return true;
    if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
    if (ReferenceEquals(a.serverTimeProvider, b.serverTimeProvider)) return a.serverTime <= b.serverTime;
    return a.localTime <= b.localTime;
  }

  public static bool operator >=(ServerDateTime a, ServerDateTime b) {
    if (ReferenceEquals(a, b)) return true;
    if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
    if (ReferenceEquals(a.serverTimeProvider, b.serverTimeProvider)) return a.serverTime >= b.serverTime;
    return a.localTime >= b.localTime;
  }
}
