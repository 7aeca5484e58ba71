/*
 * Shows one icon and a countdown label that sum up the application's buffs, and opens a details
 * popup when clicked. Initialization is retried each frame until app.allBuffs exists. It then
 * subscribes to every buff's onChange and recomputes the view through UpdateView, which picks the
 * icon key and the buff whose timer the label shows. Update refreshes that label every frame from
 * currentBuffForTimer. The static SetIcon replaces the icon's children with the prefab mapped to
 * the key and reports the spinner multiplier for it.
 */
using System;
using UnityEngine;
using Garravel;
using CaldaDex.Popups;
using Object = UnityEngine.Object;

namespace Garravel
{
	public class UIBuff : MonoBehaviour
	{
		public Transform icon;
		public UILabel label;
		private ApplicationManager app;
		public GameObjectDictionary buffIcons;
		BuffInterval currentBuffForTimer;
		/// <summary>
		/// Guards the subscription loop so handlers are added once; without it every Update would
		/// attach another OnBuffChange to each buff.
		/// </summary>
		bool notInitialized = true;
		/// <summary>
		/// Last multiplier written by SetIcon; it is 1 whenever no prefab was instantiated.
		/// </summary>
		int multiplier = 1;

		void Awake()
		{
			app = ApplicationManager.instance;
			TryInitialize();
		}

		void Update()
		{
			TryInitialize();

			if (currentBuffForTimer != null)
			{
				UpdateLabel(currentBuffForTimer);
			}
		}

		void TryInitialize()
		{
			// Awake can run before app.allBuffs is filled, which is why Update keeps calling this
			// until it succeeds.
			if ( notInitialized && app.allBuffs != null )
			{
				notInitialized = false;

				foreach( var item in app.allBuffs )
				{
					var buff = item.Value;
					buff.onChange += OnBuffChange;
				}

				UpdateView(out multiplier);
			}
		}

		void OnClick()
		{
			if ( icon.gameObject.activeSelf )
			{
				var popup = ApplicationManager.instance.popupFactory.Show("PopupBuffActive") as PopupBuffActive;
				// The view is recomputed so the popup receives the current key ("*", a buff name
				// or null) together with the matching multiplier.
				popup.Setup(UpdateView(out multiplier), multiplier);
			}
		}
		// Set icon to one of currently active buffs.
		// Or to the "*" icon if all buffs are active
		// Or set to null if no active buffs
		string UpdateView(out int multiplier)
		{
			multiplier = 1;

			int activeBuffsCount = 0;
			foreach( var item in app.allBuffs )
			{
				activeBuffsCount += item.Value.isActive ? 1 : 0;
			}

			// When every buff is active the wildcard "*" icon is used, and the label times
			// whichever buff the dictionary enumerates first.
			if ( activeBuffsCount == app.allBuffs.Count )
			{
				SetIcon("*", out multiplier);
				BuffInterval first = null;

				foreach( var item in app.allBuffs )
				{
					first = item.Value;
					break;
				}

				UpdateLabel(first);
				return "*";
			}

			BuffInterval other = null;

			foreach( var item in app.allBuffs )
			{
				BuffInterval buff = item.Value;
				if ( buff.isActive )
				{
					if ( other == null || buff.endTime < other.endTime ) // if this buff will end before other then take this. We after timer and will show timer of buff that will end first
					{
						// The infinite-lives buff is never chosen, so if it is the only active
						// buff the icon is hidden.
						if ( buff != app.buffInfiniteLifes )
						{
							other = buff;
						}
					}
				}
			}

			if (other != null)
			{
				SetIcon(other.name, out multiplier);
				UpdateLabel(other);
				return other.name;
			}

			// currentBuffForTimer is not reset here, so Update keeps refreshing the label with the
			// previously timed buff.
			SetIcon(null, out multiplier);

			return null;
		}

		void SetIcon(string key, out int multiplier)
		{
			SetIcon(key, icon, label.transform, buffIcons, app, out multiplier);
		}

		/// <summary>
		/// An empty or null key hides the icon. Otherwise every child except the given transform is
		/// destroyed, and the prefab for the key is instantiated under the icon. Its UILabels then
		/// show "x" plus the spinner multiplier. If the key has no prefab, the icon stays active
		/// but empty and the multiplier is 1. An exception is logged and hides the icon.
		/// </summary>
		static public void SetIcon(string key, Transform icon, Transform except, GameObjectDictionary buffIcons, ApplicationManager app, out int multiplier)
		{
			if ( string.IsNullOrEmpty(key) )
			{
				icon.gameObject.SetActive(false);
			}
			else
			{
				try
				{
					icon.gameObject.SetActive(true);

					foreach( var child in icon )
					{
						if ( (Transform)child != except )
						{
							Destroy(((Transform)child).gameObject);
						}
					}

					GameObject prefab;
					buffIcons.dict.TryGetValue(key, out prefab );

					if ( prefab != null )
					{
						GameObject inst = Instantiate(prefab);
						multiplier = app.spinner.GetBuffMultiplier(key);

						Transform tr = inst.transform;
						tr.SetParent(icon, false);

						// Set label if present
						int _multiplier = multiplier;
						tr.VisitComponentInHierarchy<UILabel>(obj => {
							obj.text = string.Format("x{0}", _multiplier);
						});

						// Returning here skips the reset to 1 below; every other path falls
						// through to it, since the out parameter must be assigned.
						return;
					}
				}
				catch( Exception e )
				{
					Debug.LogException(e);
					icon.gameObject.SetActive(false);
				}
			}

			multiplier = 1;
		}

		void OnBuffChange()
		{
			UpdateView(out multiplier);
		}

		void UpdateLabel(BuffInterval buff)
		{
			currentBuffForTimer = buff;
			long hours, minutes, seconds;
			// Minutes and seconds are padded to two digits by the "d2" format, for example 5
			// becomes "05".
			TimeUtils.SplitTotalSecondsToHoursMinutesAndSeconds(buff.timeLeft, out hours, out minutes, out seconds);
			label.SetLocalizationData("spinner_button.time_to_unlock".Localize(hours.ToString(), minutes.ToString("d2"), seconds.ToString("d2")));
		}

		void OnDestroy()
		{
			// Subscriptions exist only if TryInitialize found allBuffs, so nothing is unsubscribed
			// otherwise.
			if ( app.allBuffs != null )
			{
				foreach( var item in app.allBuffs )
				{
					var buff = item.Value;
					buff.onChange -= OnBuffChange;
				}
			}
		}
	}
}
