// Stand-in for CodeStage Anti-Cheat Toolkit: the Obscured* value types, holding their values plainly.
using System;

namespace CodeStage.AntiCheat.ObscuredTypes
{
	[Serializable]
	public struct ObscuredInt : IEquatable<ObscuredInt>, IComparable<ObscuredInt>
	{
		private int value;

		private ObscuredInt(int value) { this.value = value; }

		public static implicit operator ObscuredInt(int value) { return new ObscuredInt(value); }
		public static implicit operator int(ObscuredInt value) { return value.value; }
		public static ObscuredInt operator ++(ObscuredInt a) { return new ObscuredInt(a.value + 1); }
		public static ObscuredInt operator --(ObscuredInt a) { return new ObscuredInt(a.value - 1); }
		public static bool operator ==(ObscuredInt a, ObscuredInt b) { return a.value == b.value; }
		public static bool operator !=(ObscuredInt a, ObscuredInt b) { return a.value != b.value; }

		public bool Equals(ObscuredInt other) { return value == other.value; }
		public override bool Equals(object obj) { return obj is ObscuredInt && Equals((ObscuredInt)obj); }
		public override int GetHashCode() { return value.GetHashCode(); }
		public int CompareTo(ObscuredInt other) { return value.CompareTo(other.value); }
		public override string ToString() { return value.ToString(); }
	}

	[Serializable]
	public struct ObscuredLong : IEquatable<ObscuredLong>
	{
		private long value;

		private ObscuredLong(long value) { this.value = value; }

		public static implicit operator ObscuredLong(long value) { return new ObscuredLong(value); }
		public static implicit operator long(ObscuredLong value) { return value.value; }

		public bool Equals(ObscuredLong other) { return value == other.value; }
		public override bool Equals(object obj) { return obj is ObscuredLong && Equals((ObscuredLong)obj); }
		public override int GetHashCode() { return value.GetHashCode(); }
		public override string ToString() { return value.ToString(); }
	}

	[Serializable]
	public struct ObscuredBool : IEquatable<ObscuredBool>
	{
		private bool value;

		private ObscuredBool(bool value) { this.value = value; }

		public static implicit operator ObscuredBool(bool value) { return new ObscuredBool(value); }
		public static implicit operator bool(ObscuredBool value) { return value.value; }

		public bool Equals(ObscuredBool other) { return value == other.value; }
		public override bool Equals(object obj) { return obj is ObscuredBool && Equals((ObscuredBool)obj); }
		public override int GetHashCode() { return value.GetHashCode(); }
		public override string ToString() { return value.ToString(); }
	}

	[Serializable]
	public sealed class ObscuredString : IEquatable<ObscuredString>
	{
		private readonly string value;

		private ObscuredString(string value) { this.value = value; }

		public static implicit operator ObscuredString(string value) { return value == null ? null : new ObscuredString(value); }
		public static implicit operator string(ObscuredString value) { return value == null ? null : value.value; }

		public bool Equals(ObscuredString other) { return !ReferenceEquals(other, null) && value == other.value; }
		public override bool Equals(object obj) { return Equals(obj as ObscuredString); }
		public override int GetHashCode() { return value.GetHashCode(); }
		public override string ToString() { return value; }
	}
}
