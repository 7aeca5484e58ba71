/*
 * Holds the metric argument key names and value enums shared by the trackers, plus a currency-code
 * check. The constants give the key strings that events are built with; the suffix on each
 * constant name, such as _int or _dict, notes the kind of value expected. ValidateRealCurrencyType
 * normalises a store currency code against RealCurrencyType, so trackers always send one of its
 * member names.
 */
using UnityEngine;
using System;

public static class DeltaDNAMetricsParameters
{

	//arguments
	public const string level_int = "level";
	public const string maxLevel_int = "maxLevel";
	public const string levelSuccess_bool = "levelSuccess";
	public const string levelQuit_bool = "levelQuit";
	public const string secondsPlayed_int = "secondsPlayed";
	public const string movesLeft_int = "movesLeft";
	/// <summary>
	/// There are twelve fixed slots, objectiveRatio1 through objectiveRatio12, and no key beyond
	/// the twelfth.
	/// </summary>
	public const string objectiveRatio1_int = "objectiveRatio1";
	public const string objectiveRatio2_int = "objectiveRatio2";
	public const string objectiveRatio3_int = "objectiveRatio3";
	public const string objectiveRatio4_int = "objectiveRatio4";
	public const string objectiveRatio5_int = "objectiveRatio5";
	public const string objectiveRatio6_int = "objectiveRatio6";
	public const string objectiveRatio7_int = "objectiveRatio7";
	public const string objectiveRatio8_int = "objectiveRatio8";
	public const string objectiveRatio9_int = "objectiveRatio9";
	public const string objectiveRatio10_int = "objectiveRatio10";
	public const string objectiveRatio11_int = "objectiveRatio11";
	public const string objectiveRatio12_int = "objectiveRatio12";
	/// <summary>
	/// Here and elsewhere, the key that is sent can differ from the constant name: this one sends
	/// "shuffles", and collectedStars_int sends "numStars".
	/// </summary>
	public const string autoShuffles_int = "shuffles";
	public const string shuffleBoostersUsed_int = "shuffleBoostersUsed";
	public const string giftedShuffleBoostersUsed_int = "giftedShuffleBoostersUsed";
	public const string removeBoostersUsed_int = "removeBoostersUsed";
	public const string giftedRemoveBoostersUsed_int = "giftedRemoveBoostersUsed";
	public const string swapBoostersUsed_int = "swapBoostersUsed";
	public const string giftedSwapBoostersUsed_int = "giftedSwapBoostersUsed";
	public const string extraMovesUsed_int = "extraMovesUsed";
	public const string usedGastank_int = "usedGastank";
	public const string hardCurrency_int = "hardCurrency";
	public const string numFriends_int = "numFriends";
	public const string numGiftsSent_int = "numGiftsSent";
	public const string numGiftsReceived_int = "numGiftsReceived";
	public const string giftType_string = "giftType";
	public const string connectedToQuaravel_bool = "connectedToQuaravel";
	public const string gateNumber_int = "gateNumber";
	public const string gateUnlockMethod_string = "gateUnlockMethod";
	public const string score_int = "score";
	public const string userLevel_int = "userLevel";
	public const string transactionName_string = "transactionName";
	public const string transactionID_string = "transactionID";
	public const string transactorID_string = "transactorID";
	public const string productID_string = "productID";
	public const string transactionServer_string = "transactionServer";
	public const string transactionReceipt_string = "transactionReceipt";
	public const string transactionType_string = "transactionType";
	public const string productsSpent_dict = "productsSpent";
	public const string realCurrency_dict = "realCurrency";
	public const string realCurrencyAmount_int = "realCurrencyAmount";
	public const string realCurrencyType_string = "realCurrencyType";
	public const string productsReceived_dict = "productsReceived";
	public const string virtualCurrencies_list = "virtualCurrencies";
	public const string virtualCurrency_dict = "virtualCurrency";
	public const string virtualCurrencyName_stirng = "virtualCurrencyName";
	public const string virtualCurrencyAmount_int = "virtualCurrencyAmount";
	public const string virtualCurrencyType_string = "virtualCurrencyType";
	public const string items_list = "items";
	public const string item_obj = "item";
	public const string itemAmount_int = "itemAmount";
	public const string itemType_string = "itemType";
	public const string itemName_string = "itemName";
	public const string levelName_string = "levelName";
	public const string levelVersion_int = "levelVersion";
	public const string quaravelUserID_string = "quaravelID";
	public const string quaravelGameUniqueID_string = "quaravelGameUniqueID";
	public const string collectedStars_int = "numStars";
	public const string diamondStars_int = "numDiamondStars";
	public const string usedSpecials_int = "usedSpecials";
	public const string createdCombinations_int = "createdCombinations";
	public const string deployNumber_int = "deployNumber";
	public const string displayOrientation_string = "displayOrientation";
	public const string fbInviteSuccess_bool = "fbInviteSuccess";
	public const string fbInviteSource_string = "fbInviteSource";
	public const string challenge_name = "challengeName";
	public const string challenge_userContribution = "userContribution";
	public const string challenge_tierReached = "tierReached";
	public const string adConnectSource_string = "adConnectSource";
	public const string adRequestResult_string = "adOutcome";
	public const string balloonsDestroyed_int = "balloonsDestroyed";

	//enums
	public enum VirtualCurrencyType
	{
		GRIND,
		PREMIUM,
		PREMIUM_GRIND
	};

	public enum GateUnlockMethod {
		quaravel,
		friends,
		tickets,
		free,
		hc
	}

	public enum TransactionType
	{
		SALE,
		PURCHASE,
		TRADE
	}

	public enum InviteSource {
		Map,
		Friends,
		Reminder
	}

	/// <summary>
	/// These are three-letter currency codes. ValidateRealCurrencyType returns member names as they
	/// stand, so a code missing from this list is reported as USD, and renaming a member changes
	/// the reported text.
	/// </summary>
	public enum RealCurrencyType
	{
		AED,AFN,ALL,AMD,ANG,AOA,ARS,AUD,AWG,AZN,BAM,BBD,BDT,BGN,BHD,BIF,BMD,BND,BOB,
		BRL,BSD,BTN,BWP,BYR,BZD,CAD,CDF,CHF,CLP,CNY,COP,CRC,CUC,CUP,CVE,CZK,DJF,DKK,
		DOP,DZD,EGP,ERN,ETB,EUR,FJD,FKP,GBP,GEL,GGP,GHS,GIP,GMD,GNF,GTQ,GYD,HKD,HNL,
		HRK,HTG,HUF,IDR,ILS,IMP,INR,IQD,IRR,ISK,JEP,JMD,JOD,JPY,KES,KGS,KHR,KMF,KPW,
		KRW,KWD,KYD,KZT,LAK,LBP,LKR,LRD,LSL,LYD,MAD,MDL,MGA,MKD,MMK,MNT,MOP,MRO,MUR,
		MVR,MWK,MXN,MYR,MZN,NAD,NGN,NIO,NOK,NPR,NZD,OMR,PAB,PEN,PGK,PHP,PKR,PLN,PYG,
		QAR,RON,RSD,RUB,RWF,SAR,SBD,SCR,SDG,SEK,SGD,SHP,SLL,SOS,SPL,SRD,STD,SVC,SYP,
		SZL,THB,TJS,TMT,TND,TOP,TRY,TTD,TVD,TWD,TZS,UAH,UGX,USD,UYU,UZS,VEF,VND,VUV,
		WST,XAF,XCD,XDR,XOF,XPF,YER,ZAR,ZMW,ZWD
	}

	/// <summary>
	/// Returns the upper-cased code when it names a RealCurrencyType member, and "USD" otherwise;
	/// it never throws and never returns null or empty.
	/// </summary>
	public static string ValidateRealCurrencyType(string currencyType) {
		
		/* Before generating the enum RealCurrencyType, 
		 * It should be validated that the
		 * currencyValidated it's a real currency.
		 */

		currencyType = currencyType != null ? currencyType.ToUpper() : null;
		try
		{
			// Null and empty input both end in the catch and yield "USD".
			if (String.IsNullOrEmpty(currencyType)) 
			{
				throw new Exception("Currency type is null or empty");
			}
			// The length check sends a code such as "EURO" to the USD fallback before any parsing.
			if (currencyType.Length != 3) 
			{
				throw new Exception("Currency " + currencyType + " length is not null.");
			}
			// Enum.Parse is case-sensitive by default, which is why the code is upper-cased first:
			// "eur" becomes "EUR" and parses, while "XYZ" throws ArgumentException and falls back
			// to USD.
			RealCurrencyType currencyTypeEnum = (RealCurrencyType)Enum.Parse(typeof(RealCurrencyType), currencyType);
			return currencyTypeEnum.ToString();
		}
		catch(Exception e)
		{
			// Every failure, including the checks above, ends here, so callers always get a usable
			// code instead of an exception.
			return RealCurrencyType.USD.ToString();
		}
	}
}
