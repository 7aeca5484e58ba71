using System.Collections;
using System.Collections.Generic;
using Garravel;

/// <summary>
/// The gates between the worlds: what each one asks of the player before it opens.
/// </summary>
public class GateData
{
	/// <summary>
	/// How a gate opens: by signing in, by playing friends, by golden tickets, or not at all.
	/// </summary>
	public enum RequirementType
	{
		unlocked,
		connect,
		friends,
		tickets,
	}

	/// <summary>
	/// One gate's requirement; hcAmount is the gold that opens it at once instead.
	/// </summary>
	public struct Requirements
	{
		public RequirementType type;
		public int friendsAmount;
		public int ticketsAmount;
		public int hcAmount;
	}

	private readonly Dictionary<int, Requirements> gates = new Dictionary<int, Requirements>();

	/// <summary>
	/// Reads the gate list: { "gate": number, "type", "friends", "tickets", "hc" } each.
	/// </summary>
	public GateData(IList description)
	{
		if (description == null)
			return;

		foreach (object item in description)
		{
			IDictionary gate = item as IDictionary;
			Requirements requirements = new Requirements();
			requirements.type = DataUtils.SafeGetEnum(gate, "type", RequirementType.unlocked);
			requirements.friendsAmount = DataUtils.SafeGetInt(gate, "friends");
			requirements.ticketsAmount = DataUtils.SafeGetInt(gate, "tickets");
			requirements.hcAmount = DataUtils.SafeGetInt(gate, "hc");
			gates[DataUtils.SafeGetInt(gate, "gate")] = requirements;
		}
	}

	/// <summary>
	/// The requirement of the gate with that number (from 1), null when there is no such gate.
	/// </summary>
	public Requirements? GetRequirements(int gateNumber)
	{
		Requirements requirements;
		if (gates.TryGetValue(gateNumber, out requirements))
			return requirements;
		return null;
	}
}
