using System.Collections;
using Garravel;

/// <summary>
/// A gift of the game data; a limit of 0 or less means no limit.
/// </summary>
public class GiftData
{
	public readonly long id;
	public readonly GiftType type;
	public readonly GiftUseType useType;
	/// <summary>
	/// Gifts of this kind a player may send in 24 hours.
	/// </summary>
	public readonly int sendingLimit;
	/// <summary>
	/// Gifts of this kind a player may accept in 24 hours.
	/// </summary>
	public readonly int receivingLimit;

	public GiftData(IDictionary description)
	{
		id = DataUtils.SafeGetLong(description, "id", -1L);
		type = DataUtils.SafeGetEnum(description, "type", GiftType.Heart);
		useType = DataUtils.SafeGetEnum(description, "useType", GiftUseType.Invalid);
		sendingLimit = DataUtils.SafeGetInt(description, "sendingLimit");
		receivingLimit = DataUtils.SafeGetInt(description, "receivingLimit");
	}

	public bool UnlimitedSending
	{
		get { return sendingLimit <= 0; }
	}

	public bool UnlimitedReceiving
	{
		get { return receivingLimit <= 0; }
	}
}
