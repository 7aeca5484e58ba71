/*
 * Turns game values into localised text through the shared LocalisationManager: pack contents,
 * counts, durations and dates, each returned as a LocalisedValueData. A pack element becomes a
 * duration, a full-refill phrase or a count, and the long form also puts a singular or plural item
 * name into the count text. A duration keeps one time unit and goes through CombineTextTerms,
 * which joins terms pairwise with a connector template. A date uses a localised string as its
 * DateTime format pattern.
 */
using System;
using System.Collections.Generic;
using Garravel;
using Quaravel.Localisation;

namespace CaldaDex.Popups
{
    public static class LocalizationHelper
    {
        #region Counters

        /// <summary>
        /// Infinite-life time becomes a duration, and a lives element with at least
        /// availableMaxLives lives becomes the full-refill phrase. Anything else becomes the bare
        /// count. For example, 5 lives against a maximum of 5 gives the refill phrase, while 3
        /// lives gives a count.
        /// </summary>
        public static LocalisedValueData LocalizePackElementShort(PackElementData element, int availableMaxLives)
        {
            if (element.type == PackElementData.Type.InfLiveTime) {
                return LocalizeTime((int)element.count);
            }

            if (element.type == PackElementData.Type.Live &&
                (int)element.count >= availableMaxLives) {
                return "pack_element_name.full_lives_refill".Localize();
            }

            return LocalizeCount((int)element.count);
        }

        /// <summary>
        /// Makes the same choice as the short form, but in the count case it adds the element's
        /// name, so the text reads as a number of named items.
        /// </summary>
        public static LocalisedValueData LocalizePackElement(PackElementData element, int availableMaxLives)
        {
            if (element.type == PackElementData.Type.InfLiveTime) {
                return LocalizeTime((int)element.count);
            }

            if (element.type == PackElementData.Type.Live &&
                (int)element.count >= availableMaxLives) {
                return "pack_element_name.full_lives_refill".Localize();
            }

            return LocalizeCount((int)element.count, LocalizePackElementName(element));
        }

        public static LocalisedValueData LocalizePackElementName(PackElementData element)
        {
            // The key is built from the enum name and the count. Type Live with count 1 gives
            // "pack_element_name.Live.single", and any other count, including 0, gives the
            // ".plural" key.
            return string.Format("pack_element_name.{0}.{1}",
                element.type.ToString(),
                (int)element.count == 1 ? "single" : "plural").Localize();
        }

        public static LocalisedValueData LocalizeCount(int count)
        {
            LocalisationManager localisationManager = LocalisationManager.Instance;
            return localisationManager.GetTextValue("common.items_count", count);
        }

        public static LocalisedValueData LocalizeCount(int count, LocalisedValueData name)
        {
            LocalisationManager localisationManager = LocalisationManager.Instance;
            return localisationManager.GetTextValue("common.items_count_with_name", count, name.UnconvertedStringValue);
        }

        #endregion

        #region Time

        /// <summary>
        /// Only the largest non-zero unit is shown. If the split yields 0 days, 2 hours and 5
        /// minutes, the text is the "common.time_format.hours" entry with 2, and the minutes are
        /// dropped. An input of zero falls through to the seconds entry.
        /// </summary>
        public static LocalisedValueData LocalizeTime(long seconds)
        {
            LocalisationManager localisationManager = LocalisationManager.Instance;
            List<LocalisedValueData> localisedValues = new List<LocalisedValueData>();

            long days, hours, minutes, secs;
            TimeUtils.SplitToalSecondsToDaysHoursMinutesAndSeconds(seconds, out days, out hours, out minutes, out secs);

            if (days > 0) {
                localisedValues.Add(localisationManager.GetTextValue(PluralForm("common.time_format.day", days), days));
            } else if (hours > 0) {
                localisedValues.Add(localisationManager.GetTextValue(PluralForm("common.time_format.hour", hours), hours));
            } else if (minutes > 0) {
                localisedValues.Add(localisationManager.GetTextValue(PluralForm("common.time_format.minute", minutes), minutes));
            } else {
                localisedValues.Add(localisationManager.GetTextValue(PluralForm("common.time_format.second", secs), secs));
            }

            // With a single term this returns that term, formatted through the connector's
            // ".first" template when that key exists.
            return CombineTextTerms("common.list_connector.time", localisedValues);
        }

        #endregion

        #region Date

        public static LocalisedValueData LocalizeDateLong(DateTime time)
        {
            return LocalizeDate("common.time_format_long", time);
        }

        public static LocalisedValueData LocalizeDateMedium(DateTime time)
        {
            return LocalizeDate("common.time_format_medium", time);
        }

        public static LocalisedValueData LocalizeDateShort(DateTime time)
        {
            return LocalizeDate("common.time_format_short", time);
        }

        /// <summary>
        /// The localised entry is a format pattern, not display text. DateTime.ToString applies it
        /// with the current culture, so the result depends on both the translation and the culture.
        /// </summary>
        public static LocalisedValueData LocalizeDate(string localizationKey, DateTime time)
        {
            LocalisationManager localisationManager = LocalisationManager.Instance;
            return new LocalisedValueData(time.ToString(localisationManager.GetTextValue(localizationKey).UnconvertedStringValue));
        }

        #endregion

        #region Curiosities

        public static LocalisedValueData CombineTextTerms(string connectorKey, params LocalisedValueData[] parameters)
        {
            return CombineTextTerms(connectorKey, (IEnumerable<LocalisedValueData>)parameters);
        }

        /// <summary>
        /// Terms fold from the left: A, B, C become connector(connector(first(A), B), C). No terms
        /// give an empty string. If a term's text comes out empty, the accumulator stays empty and
        /// the next term is treated as the first.
        /// </summary>
        public static LocalisedValueData CombineTextTerms(string connectorKey, IEnumerable<LocalisedValueData> enumerable)
        {
            string accumulatedText = string.Empty;
            object[] array = null;

            LocalisationManager localisationManager = LocalisationManager.Instance;
            foreach (LocalisedValueData data in enumerable) {
                if (!string.IsNullOrEmpty(accumulatedText)) {
                    // One two-slot array is created on the first join and refilled at each later
                    // step.
                    if (array == null) {
                        array = new object[] { null, null };
                    }
                    array[0] = accumulatedText;
                    array[1] = data.UnconvertedStringValue;
                    accumulatedText = localisationManager.GetTextValue(connectorKey, array).UnconvertedStringValue;
                } else {
                    string firstTermKey = connectorKey + ".first";
                    if (localisationManager.HasTextValue(firstTermKey)) {
                        accumulatedText = localisationManager.GetTextValue(firstTermKey, data.UnconvertedStringValue).UnconvertedStringValue;
                    } else {
                        accumulatedText = data.UnconvertedStringValue;
                    }
                }
            }

            return new LocalisedValueData(accumulatedText);
        }

        #endregion

        #region Details

        /// <summary>
        /// A count of 1 keeps the singular key. Every other value, including 0, appends "s".
        /// </summary>
        private static string PluralForm(string baseKey, long count)
        {
            if (count == 1L) {
                return baseKey;
            }

            return baseKey + "s";
        }

        #endregion
    }
}
