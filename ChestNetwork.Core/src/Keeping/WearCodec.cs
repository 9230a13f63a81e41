/*
 * Turns a wear report into bytes and back. The layout is a version byte, the chest's user id and
 * container id, damage, and a flags byte, followed by support and then snow, each written only
 * when its flag is set. PreSnow has no payload and is carried entirely in flag bits. Decode
 * rejects malformed input with FormatException.
 */
using System;
using System.IO;

namespace ChestNetwork.Core.Keeping;

/// <summary>
/// Wire form of a wear report.
/// </summary>
/// <remarks>
/// Every report is self-describing and full: a late report must overwrite, never merge.
/// </remarks>
public static class WearCodec
{
	const byte FormatVersion = 1;

	/// <summary>
	/// PreSnow uses two bits, one for presence and one for the value: null is 0, false is PreSnow,
	/// and true is PreSnow|PreSnowValue.
	/// </summary>
	[Flags]
	enum Fields : byte
	{
		None = 0,
		Support = 1 << 0,
		Snow = 1 << 1,
		PreSnow = 1 << 2,
		PreSnowValue = 1 << 3,
		All = Support | Snow | PreSnow | PreSnowValue
	}

	public static byte[] Encode(WearReport report)
	{
		if (report == null)
			throw new ArgumentNullException(nameof(report));
		using var stream = new MemoryStream();
		using var writer = new BinaryWriter(stream);
		writer.Write(FormatVersion);
		writer.Write(report.Chest.UserId);
		writer.Write(report.Chest.Id);
		writer.Write(report.Damage);
		var fields = (report.Support != null ? Fields.Support : Fields.None) |
			(report.Snow != null ? Fields.Snow : Fields.None) |
			(report.PreSnow != null ? Fields.PreSnow : Fields.None) |
			(report.PreSnow == true ? Fields.PreSnowValue : Fields.None);
		writer.Write((byte)fields);
		// The payload order must match Decode's reads: support first, then snow.
		if (report.Support is { } support)
			writer.Write(support);
		if (report.Snow is { } snow)
			writer.Write(snow);
		return stream.ToArray();
	}

	public static WearReport Decode(byte[] bytes)
	{
		if (bytes == null)
			throw new FormatException("No wear report.");
		try
		{
			using var reader = new BinaryReader(new MemoryStream(bytes));
			if (reader.ReadByte() != FormatVersion)
				throw new FormatException("Unknown wear report format.");
			ObjectId chest = new(reader.ReadInt64(), reader.ReadUInt32());
			var damage = reader.ReadSingle();
			var fields = (Fields)reader.ReadByte();
			// This rejects unknown bits and a value bit without its presence bit; for example, a
			// flags byte of 8 fails.
			if ((fields & ~Fields.All) != 0 ||
				fields.HasFlag(Fields.PreSnowValue) && !fields.HasFlag(Fields.PreSnow))
				throw new FormatException("Unknown wear report fields.");
			var support = fields.HasFlag(Fields.Support) ? reader.ReadSingle() : (float?)null;
			var snow = fields.HasFlag(Fields.Snow) ? reader.ReadSingle() : (float?)null;
			bool? preSnow = fields.HasFlag(Fields.PreSnow)
				? fields.HasFlag(Fields.PreSnowValue)
				: null;
			// The whole buffer must be consumed, so a report with one extra byte fails.
			if (reader.BaseStream.Position != bytes.Length)
				throw new FormatException("Trailing bytes after the wear report.");
			return new WearReport(chest, damage, support, snow, preSnow);
		}
		catch (EndOfStreamException)
		{
			// Short input makes BinaryReader throw EndOfStreamException, which is mapped here so
			// truncation fails with the same exception type as other malformed input.
			throw new FormatException("Truncated wear report.");
		}
	}
}
