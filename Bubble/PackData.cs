using System;
using System.Collections;
using System.Collections.Generic;
using Garravel;

/// <summary>
/// A pack of the shop: its price and payment, what it gives, and how the shop shows it.
/// </summary>
public class PackData
{
	public enum PaymentMethod
	{
		NativePayment,
		HardCurrency,
		FacebookLike,
		TwitterFollow,
	}

	public const int SECONDS_PER_DAY = 24 * 60 * 60;

	private readonly BuffInterval shopSaleBuff;

	public readonly string packId;
	/// <summary>
	/// The store's product id of a native payment.
	/// </summary>
	public readonly string resourceId;
	public readonly PaymentMethod paymentMethod;
	public readonly int price;
	/// <summary>
	/// Percent shown on the pack's promo sticker; 0 or less shows none.
	/// </summary>
	public readonly int promoValue;
	public readonly long priority;
	public readonly DateTime promoteEnd;
	public readonly bool promoteWholeTime;
	public readonly bool canBePurchasedOnlyOnce;
	public readonly IList<string> tags;
	public readonly ReadOnlyList<PackElementData> elements;
	/// <summary>
	/// Position in the game data's pack list; -1 for a pack made by the game.
	/// </summary>
	public readonly int index;

	public PackData(IDictionary description, int index) : this(description, index, null)
	{
	}

	public PackData(IDictionary description, int index, BuffInterval shopSaleBuff)
	{
		this.index = index;
		this.shopSaleBuff = shopSaleBuff;
		packId = DataUtils.SafeGetString(description, "packId");
		resourceId = DataUtils.SafeGetString(description, "resourceId");
		paymentMethod = DataUtils.SafeGetEnum(description, "paymentMethod", PaymentMethod.HardCurrency);
		price = DataUtils.SafeGetInt(description, "price");
		promoValue = DataUtils.SafeGetInt(description, "promoValue");
		priority = DataUtils.SafeGetLong(description, "priority");
		promoteEnd = TimeUtils.DateTimeFromTimestampInSeconds(DataUtils.SafeGetDouble(description, "promoteEnd"));
		promoteWholeTime = DataUtils.SafeGetBoolean(description, "promoteWholeTime");
		canBePurchasedOnlyOnce = DataUtils.SafeGetBoolean(description, "canBePurchasedOnlyOnce");

		List<string> tagList = new List<string>();
		IList tagsDescription = DataUtils.TryGetDictionaryElement<IList>(description, "tags");
		if (tagsDescription != null)
		{
			foreach (object tag in tagsDescription)
				tagList.Add(tag as string);
		}
		tags = tagList.AsReadOnly();

		List<PackElementData> elementList = new List<PackElementData>();
		IList elementsDescription = DataUtils.TryGetDictionaryElement<IList>(description, "elements");
		if (elementsDescription != null)
		{
			foreach (object element in elementsDescription)
				elementList.Add(new PackElementData(element as IDictionary));
		}
		elements = new ReadOnlyList<PackElementData>(elementList);
	}

	/// <summary>
	/// Whether the shop sale buff runs now, so the pack shows the sale sticker.
	/// </summary>
	public bool shopSaleBuffIsActive
	{
		get { return shopSaleBuff != null && shopSaleBuff.isActive; }
	}
}
