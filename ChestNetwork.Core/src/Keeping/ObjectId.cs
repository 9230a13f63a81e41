using System;

namespace ChestNetwork.Core.Keeping;

/// <summary>
/// Identity of a stock container: the owner's user id plus their container id,
/// unique across the session. The pure keeping logic keys on this instead of
/// game types.
/// </summary>
public readonly struct ObjectId : IEquatable<ObjectId>, IComparable<ObjectId>
{
	public ObjectId(long userId, uint id)
	{
		UserId = userId;
		Id = id;
	}

	public long UserId { get; }
	public uint Id { get; }

	public static bool operator ==(ObjectId left, ObjectId right) => left.Equals(right);

	public static bool operator !=(ObjectId left, ObjectId right) => !left.Equals(right);

	/// <summary>
	/// Both parts must match; the same user id with a different container id is a different chest.
	/// </summary>
	public bool Equals(ObjectId other) => UserId == other.UserId && Id == other.Id;

	public override bool Equals(object obj) => obj is ObjectId other && Equals(other);

	public override int GetHashCode() => HashCode.Combine(UserId, Id);

	/// <summary>
	/// User id orders first, then container id. This is the id order of the sorted sets that key on
	/// ObjectId.
	/// </summary>
	public int CompareTo(ObjectId other)
	{
		var user = UserId.CompareTo(other.UserId);
		return user != 0 ? user : Id.CompareTo(other.Id);
	}

	public override string ToString() => $"{UserId}:{Id}";
}
