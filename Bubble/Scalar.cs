/*
 * Keeps an integer inside a lower and upper bound, stored as obscured values, and reports changes
 * through two events. SetValue, Add and the bound setters all clamp, then raise onChange with old
 * value, new value and actual delta only when the stored value really moved. Bound setters clamp
 * and notify the value first, then raise onMinMaxChange, so value listeners already see the new
 * bounds stored. Add saturates to the bounds when the sum wraps around, while CanAdd and TryAdd
 * refuse such changes instead.
 */
using CodeStage.AntiCheat.ObscuredTypes;

public class Scalar {
	ObscuredInt minValue;
	ObscuredInt maxValue;
	ObscuredInt value;

	/// <summary>
	/// Bounds default to 0 and int.MaxValue, so a negative starting value is lifted to 0 by Clamp.
	/// </summary>
	public Scalar(int value)
	{
		this.value = value;
		this.minValue = 0;
		this.maxValue = int.MaxValue;
		Clamp();
	}

	/// <summary>
	/// A null bound falls back to the same defaults as the single-argument constructor.
	/// </summary>
	public Scalar(int value, int? minValue, int? maxValue)
	{
		this.value = value;
		if(minValue != null)
			this.minValue = minValue.Value;
		else
			this.minValue = 0;
		if(maxValue != null)
			this.maxValue = maxValue.Value;
		else
			this.maxValue = int.MaxValue;

		Clamp();
	}

	public event System.Action<int, int, int> onChange;
	public event System.Action<int, int, int, int> onMinMaxChange;

	public int GetValue()
	{
		return value;
	}

	/// <summary>
	/// Out-of-range input is clamped rather than rejected: with bounds 0..10, SetValue(15) stores
	/// 10 and reports change 10 - old.
	/// </summary>
	public void SetValue(int newValue)
	{
		int oldValue = value;
		int min = minValue;
		int max = maxValue;

		if(newValue < min)
			newValue = min;
		else if(newValue > max)
			newValue = max;

		if(newValue != oldValue)
		{
			value = newValue;
			if(onChange != null)
			{
				int change = newValue - oldValue;
				onChange(oldValue, newValue, change);
			}
		}
	}

	/// <summary>
	/// Uses &lt;= and &gt;= rather than equality so the checks still hold if the value ever sits
	/// outside the bounds.
	/// </summary>
	public bool IsMin()
	{
		return GetValue() <= GetMinValue();
	}

	public bool IsMax()
	{
		return GetValue() >= GetMaxValue();
	}

	public int GetMinValue()
	{
		return minValue;
	}

	public int GetMaxValue()
	{
		return maxValue;
	}

	/// <summary>
	/// No event fires when the new bound equals the old one.
	/// </summary>
	public void SetMinValue(int value)
	{
		int oldValue = minValue;
		if(oldValue != value)
		{
			minValue = value;
			ClampAndNotify();
			NotifyMinMaxChange(oldValue, maxValue);
		}
	}

	public void SetMaxValue(int value)
	{
		int oldValue = maxValue;
		if(oldValue != value)
		{
			maxValue = value;
			ClampAndNotify();
			NotifyMinMaxChange(minValue, oldValue);
		}
	}

	/// <summary>
	/// Both bounds are stored before clamping, so the value is never clamped against a half-updated
	/// range.
	/// </summary>
	public void SetMinMaxValue(int min, int max)
	{
		int oldMin = minValue;
		int oldMax = maxValue;
		if(oldMin != min || oldMax != max)
		{
			minValue = min;
			maxValue = max;
			ClampAndNotify();
			NotifyMinMaxChange(oldMin, oldMax);
		}
	}

	public bool TryAdd(int change)
	{
		if(CanAdd(change))
		{
			Add(change);
			return true;
		}
		else
			return false;
	}

	/// <summary>
	/// False when the sum wraps around or leaves the bounds: with value 5 and max 10, CanAdd(7) is
	/// false, while Add(7) would store 10.
	/// </summary>
	public bool CanAdd(int change)
	{
		int val = value;
		int min = minValue;
		int max = maxValue;
		int newValue = val + change;

		return !(change > 0 && newValue < val || change < 0 && newValue > val || newValue < min || newValue > max);
	}

	public void Add(int change)
	{
		int val = value;
		int min = minValue;
		int max = maxValue;
		int newValue = val + change;

		// A positive change that yields a smaller result means the sum wrapped: int.MaxValue - 1
		// plus 5 becomes negative here and is replaced by max.
		if(change > 0)
		{
			if(newValue < val)
				newValue = max; // Переполнение вверх
		}
		else
		{
			if(newValue > val)
				newValue = min; // Переполнение вниз
		}

		if(newValue < min)
			newValue = min; // Выход за нижнюю границу.
		else if(newValue > max)
			newValue = max; // Выход за верхнюю границу.

		if(val != newValue)
		{
			value = newValue;
			if(onChange != null)
			{
				// Reports the applied delta, which is smaller than the request when clamping cut
				// it.
				int realChange = newValue - val;
				onChange(val, newValue, realChange);
			}
		}
	}

	public bool TrySubstract(int change)
	{
		return TryAdd(-change);
	}

	public bool CanSubstract(int change)
	{
		return CanAdd(-change);
	}

	public void Substract(int change)
	{
		Add(-change);
	}

	public void Cleanup()
	{
		onChange = null;
	}

	/// <summary>
	/// Writes zero directly, without clamping or raising onChange.
	/// </summary>
	public void ResetValue()
	{
		value = 0;
	}

	void Clamp()
	{
		int val = value;
		int min = minValue;
		int max = maxValue;

		if(val < min)
			value = min;
		else if(val > max)
			value = max;
	}

	void ClampAndNotify()
	{
		int before = this.value;
		Clamp();
		int after = this.value;
		if(onChange != null && before != after)
		{
			int change = after - before;
			onChange(before, after, change);
		}
	}

	void NotifyMinMaxChange(int oldMin, int oldMax)
	{
		if(onMinMaxChange != null)
			onMinMaxChange(oldMin, minValue, oldMax, maxValue);
	}
}
