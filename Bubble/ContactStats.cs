/*
 * Tracks four per-contact gift and ask counters, read from a dictionary with a default of zero and
 * written back under short keys. A setter fires onChange and marks the object changed only when
 * the new value differs. Serialize keeps one cached dictionary and refreshes it only after a
 * change or on the first call, so callers get the same instance each time.
 */
using System;
using System.Collections.Generic;
using Garravel;

public class ContactStats: ISerializable
{
	private const string KEY_SEND_GIFTS = "gs";
	private const string KEY_ASKED_GIFTS = "ga";
	private const string KEY_RECEIVED_GIFTS = "gr";
	private const string KEY_RECEIVED_ASKS = "gra";

	/// <summary>
	/// This caches the result of Serialize. The constructor that takes data uses a local of the
	/// same name and leaves this field null, so the first Serialize builds it.
	/// </summary>
	private Dictionary<string, object> dict;
	
	private int sendGifts;
	
	private int askedGifts;
	
	private int receivedGifts;
	
	private int receivedAsks;
	
	private bool changed = false;
	
	// -------------------------------------------------------------------------
	
	public ContactStats()
	{
	}
	
	public ContactStats(object obj)
	{
		var dict = obj as System.Collections.IDictionary;
		
		sendGifts = DataUtils.SafeGetInt(dict, KEY_SEND_GIFTS, 0);
		askedGifts = DataUtils.SafeGetInt(dict, KEY_ASKED_GIFTS, 0);
		receivedGifts = DataUtils.SafeGetInt(dict, KEY_RECEIVED_GIFTS, 0);
		receivedAsks = DataUtils.SafeGetInt(dict, KEY_RECEIVED_ASKS, 0);
	}

	public event Action onChange;

	public int SendGifts
	{
		get
		{
			return sendGifts;
		}
		set
		{
			if (sendGifts != value)
			{
				sendGifts = value;
				NotifyChanged();
			}
		}
	}
	
	public int AskedGifts
	{
		get
		{
			return askedGifts;
		}
		set
		{
			if (askedGifts != value)
			{
				askedGifts = value;
				NotifyChanged();
			}
		}
	}
	
	public int ReceivedGifts
	{
		get
		{
			return receivedGifts;
		}
		set
		{
			if (receivedGifts != value)
			{
				receivedGifts = value;
				NotifyChanged();
			}
		}
	}
	
	public int ReceivedAsks
	{
		get
		{
			return receivedAsks;
		}
		set
		{
			if (receivedAsks != value)
			{
				receivedAsks = value;
				NotifyChanged();
			}
		}
	}
	
	// -------------------------------------------------------------------------
	
	public object Serialize()
	{
		// Rebuilds when a setter has changed a value since the last call, or on the first call.
		if (changed || dict == null)
		{
			changed = false;
			
			if (dict == null)
			{
				dict = new Dictionary<string, object>();
			}
			
			dict[KEY_SEND_GIFTS] = sendGifts;
			dict[KEY_ASKED_GIFTS] = askedGifts;
			dict[KEY_RECEIVED_GIFTS] = receivedGifts;
			dict[KEY_RECEIVED_ASKS] = receivedAsks;
		}
		
		return dict;
	}
	
	public void Cleanup()
	{
        // Drops all onChange subscribers.
        this.onChange = null;
	}
	
	private void NotifyChanged()
	{
		this.changed = true;
		
		if (this.onChange != null)
		{
            this.onChange();
		}
	}
}
