/*
 * Turns a list of credit messages into bytes and back, using BinaryWriter and BinaryReader with
 * UTF-8 strings. Encode writes a version byte and a ushort message count, then for each message a
 * one-byte kind tag followed by its fields in a fixed order. Decode reads the same layout,
 * choosing a constructor by the tag, so each field must be read in exactly the order Encode writes
 * it. Shared helpers write item keys and stacks and read ushort-prefixed lists, and any read past
 * the end is reported as a FormatException.
 */
using System.IO;
using System.Text;
using ChestNetwork.Core.Deposit;

namespace ChestNetwork.Core.Credit;

/// <summary>
/// Binary round-trip for batches of <see cref="CreditMessage"/>: a format version byte, a
/// count, then each message by its kind. Bytes of another format version, an unknown kind,
/// a truncated record or trailing bytes all fail with a <see cref="System.FormatException"/>.
/// </summary>
public static class CreditCodec
{
    /// <summary>
    /// These numbers are the wire tags, so renumbering a member changes what already-encoded bytes
    /// decode to under the same format version.
    /// </summary>
    private enum Kind : byte
    {
        Ask = 1,
        Granted = 2,
        Acknowledge = 3,
        Reclaim = 4,
        Answer = 5,
        Release = 6,
        Deposit = 7,
        Deposited = 8,
        Reserve = 9,
        Reserved = 10,
        ReservePiece = 11,
    }

    /// <summary>
    /// Decode rejects input whose first byte differs from this value, so a change to the layout
    /// should come with a new value here.
    /// </summary>
    private const byte FormatVersion = 1;

    public static byte[] Encode(IReadOnlyList<CreditMessage> messages)
    {
        if (messages == null) throw new System.ArgumentNullException(nameof(messages));
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8))
        {
            writer.Write(FormatVersion);
            // The checked cast throws OverflowException above 65535 messages rather than writing a
            // wrapped count, which for 65536 messages would be 0.
            writer.Write(checked((ushort)messages.Count));
            foreach (var message in messages)
            {
                switch (message)
                {
                    case CreditMessage.Ask ask:
                        writer.Write((byte)Kind.Ask);
                        Write(writer, ask.Item);
                        writer.Write(ask.Units);
                        writer.Write(ask.Minimum);
                        break;
                    case CreditMessage.Granted granted:
                        writer.Write((byte)Kind.Granted);
                        Write(writer, granted.Item);
                        writer.Write(granted.CreditId);
                        writer.Write(granted.Units);
                        break;
                    case CreditMessage.Acknowledge acknowledge:
                        writer.Write((byte)Kind.Acknowledge);
                        // Acknowledge writes the credit id before the item, while Granted writes
                        // the item first; Decode mirrors each message's own order.
                        writer.Write(acknowledge.Consumed.CreditId);
                        Write(writer, acknowledge.Consumed.Item);
                        writer.Write(acknowledge.Consumed.Units);
                        break;
                    case CreditMessage.Reclaim reclaim:
                        writer.Write((byte)Kind.Reclaim);
                        writer.Write(reclaim.CreditId);
                        writer.Write(reclaim.Units);
                        break;
                    case CreditMessage.Answer answer:
                        writer.Write((byte)Kind.Answer);
                        writer.Write(answer.Returned.CreditId);
                        writer.Write(answer.Returned.Asked);
                        writer.Write(answer.Returned.Given);
                        break;
                    case CreditMessage.Release release:
                        writer.Write((byte)Kind.Release);
                        writer.Write(release.CreditId);
                        break;
                    case CreditMessage.Reserve reserve:
                        writer.Write((byte)Kind.Reserve);
                        writer.Write(reserve.RequestId);
                        Write(writer, reserve.Item);
                        writer.Write(reserve.Units);
                        writer.Write(reserve.Minimum);
                        break;
                    case CreditMessage.ReservePiece piece:
                        writer.Write((byte)Kind.ReservePiece);
                        writer.Write(piece.RequestId);
                        // The pin is written flat: the chest string, the slot, then the
                        // fingerprint's seven fields, which Decode reads back as string, int,
                        // float, long, string, int, int in this same sequence.
                        writer.Write(piece.Pin.Chest);
                        writer.Write(piece.Pin.Slot);
                        writer.Write(piece.Pin.Piece.ItemId);
                        writer.Write(piece.Pin.Piece.Quality);
                        writer.Write(piece.Pin.Piece.Durability);
                        writer.Write(piece.Pin.Piece.CrafterId);
                        writer.Write(piece.Pin.Piece.CrafterName);
                        writer.Write(piece.Pin.Piece.Variant);
                        writer.Write(piece.Pin.Piece.WorldLevel);
                        break;
                    case CreditMessage.Reserved reserved:
                        writer.Write((byte)Kind.Reserved);
                        writer.Write(reserved.RequestId);
                        Write(writer, reserved.Item);
                        writer.Write(reserved.CreditId);
                        writer.Write(reserved.Units);
                        break;
                    case CreditMessage.Deposit deposit:
                        writer.Write((byte)Kind.Deposit);
                        writer.Write(deposit.RequestId);
                        writer.Write(checked((ushort)deposit.Stacks.Count));
                        foreach (var stack in deposit.Stacks) Write(writer, stack);
                        // A null Items list is written with a count of zero, and ReadDeposit turns
                        // a zero count back into null, so an empty list and a null list both
                        // decode as null.
                        var items = deposit.Items ?? System.Array.Empty<byte[]>();
                        // There must be no items or exactly one per stack. For example, 3 stacks
                        // with 2 items throw here, before the item count is written.
                        if (items.Count != 0 && items.Count != deposit.Stacks.Count)
                            throw new System.ArgumentException(
                                "A deposit sends one item per stack, or none.", nameof(messages));
                        writer.Write(checked((ushort)items.Count));
                        foreach (var item in items)
                        {
                            // Each item byte array is prefixed with its length as a ushort, so an
                            // array longer than 65535 bytes overflows the checked cast, and a null
                            // array throws.
                            writer.Write(checked((ushort)(item ?? throw new System.ArgumentException(
                                "A deposit item is null.", nameof(messages))).Length));
                            writer.Write(item);
                        }
                        break;
                    case CreditMessage.Deposited deposited:
                        writer.Write((byte)Kind.Deposited);
                        writer.Write(deposited.RequestId);
                        writer.Write(checked((ushort)deposited.Stored.Count));
                        foreach (var slot in deposited.Stored)
                        {
                            writer.Write(slot.Slot);
                            writer.Write(slot.Units);
                        }
                        // The chest count sits between the stored-slot list and the no-room list,
                        // and Decode reads it in that position.
                        writer.Write(deposited.Chests);
                        writer.Write(checked((ushort)deposited.NoRoom.Count));
                        foreach (var remainder in deposited.NoRoom)
                        {
                            writer.Write(remainder.ItemId);
                            writer.Write(remainder.Amount);
                        }
                        break;
                    default:
                        // This arm catches a null entry, because type patterns never match null,
                        // and also any message type not listed above.
                        throw new System.ArgumentException("A message is null.", nameof(messages));
                }
            }
        }
        // The inner using block has already disposed the writer, so everything it wrote has been
        // flushed; MemoryStream.ToArray still works after the stream is disposed.
        return stream.ToArray();
    }

    public static IReadOnlyList<CreditMessage> Decode(byte[] bytes)
    {
        // A null input is reported as FormatException, the same as malformed bytes, so callers
        // only need to handle one exception type for bad input.
        if (bytes == null) throw new System.FormatException("No credit message.");
        try
        {
            using var stream = new MemoryStream(bytes);
            using var reader = new BinaryReader(stream, Encoding.UTF8);
            if (reader.ReadByte() != FormatVersion)
                throw new System.FormatException("Unknown credit message format.");
            var count = reader.ReadUInt16();
            // The capacity comes straight from the ushort count, so it is at most 65535.
            var messages = new List<CreditMessage>(count);
            for (var i = 0; i < count; i++)
            {
                // Casting an unknown byte to Kind does not fail; the value falls through to the
                // discard arm. C# evaluates constructor arguments left to right, which keeps each
                // read in the order Encode wrote the fields.
                messages.Add((Kind)reader.ReadByte() switch
                {
                    Kind.Ask => new CreditMessage.Ask(ReadItem(reader), reader.ReadInt64(), reader.ReadInt64()),
                    Kind.Granted => new CreditMessage.Granted(
                        ReadItem(reader), reader.ReadInt64(), reader.ReadInt64()),
                    Kind.Acknowledge => new CreditMessage.Acknowledge(new Consumed(
                        reader.ReadInt64(), ReadItem(reader), reader.ReadInt64())),
                    Kind.Reclaim => new CreditMessage.Reclaim(reader.ReadInt64(), reader.ReadInt64()),
                    Kind.Answer => new CreditMessage.Answer(
                        new Returned(reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt64())),
                    Kind.Release => new CreditMessage.Release(reader.ReadInt64()),
                    Kind.Reserve => new CreditMessage.Reserve(
                        reader.ReadInt64(), ReadItem(reader), reader.ReadInt64(), reader.ReadInt64()),
                    Kind.ReservePiece => new CreditMessage.ReservePiece(reader.ReadInt64(), new PiecePin(
                        reader.ReadString(), reader.ReadInt32(), new PieceFingerprint(
                            reader.ReadString(), reader.ReadInt32(), reader.ReadSingle(), reader.ReadInt64(),
                            reader.ReadString(), reader.ReadInt32(), reader.ReadInt32()))),
                    Kind.Reserved => new CreditMessage.Reserved(
                        reader.ReadInt64(), ReadItem(reader), reader.ReadInt64(), reader.ReadInt64()),
                    Kind.Deposit => ReadDeposit(reader),
                    Kind.Deposited => new CreditMessage.Deposited(
                        reader.ReadInt64(),
                        ReadList(reader, r => new SlotUnits(r.ReadInt32(), r.ReadInt64())),
                        reader.ReadInt32(),
                        ReadList(reader, r => new DepositRemainder(r.ReadString(), r.ReadInt64()))),
                    _ => throw new System.FormatException("Unknown credit message kind."),
                });
            }
            // After count messages have been read, the stream must sit exactly at the end. For
            // example, an extra byte after the last message fails here.
            if (stream.Position != bytes.Length)
                throw new System.FormatException("Trailing bytes after the credit messages.");
            return messages;
        }
        catch (EndOfStreamException exception)
        {
            // BinaryReader throws EndOfStreamException when the data runs out, and ReadExactly
            // does the same on a short read; both are wrapped here as a truncation.
            throw new System.FormatException("Truncated credit message.", exception);
        }
    }

    private static void Write(BinaryWriter writer, ItemKey item)
    {
        writer.Write(item.ItemId);
        // An ItemKey goes on the wire as its id string followed by its int quality, which ReadItem
        // reads back in the same order.
        writer.Write(item.Quality);
    }

    private static ItemKey ReadItem(BinaryReader reader)
    {
        return new ItemKey(reader.ReadString(), reader.ReadInt32());
    }

    private static void Write(BinaryWriter writer, ItemStack stack)
    {
        writer.Write(stack.ItemId);
        writer.Write(stack.Quality);
        writer.Write(stack.Amount);
        // A null slot is written as -1, and ReadStack maps any negative slot back to null.
        writer.Write(stack.Slot ?? -1);
        // A presence flag comes before the optional StackKey, so a null key writes only the flag,
        // without a string.
        writer.Write(stack.StackKey != null);
        if (stack.StackKey != null) writer.Write(stack.StackKey);
        writer.Write(stack.MaxStack);
    }

    private static ItemStack ReadStack(BinaryReader reader)
    {
        var itemId = reader.ReadString();
        var quality = reader.ReadInt32();
        var amount = reader.ReadInt32();
        var slot = reader.ReadInt32();
        string key = reader.ReadBoolean() ? reader.ReadString() : null;
        // The fourth constructor argument is not part of the wire layout, so every decoded stack
        // gets false there.
        return new ItemStack(itemId, quality, amount, false, slot < 0 ? null : slot,
            key, reader.ReadInt32());
    }

    private static CreditMessage.Deposit ReadDeposit(BinaryReader reader)
    {
        var requestId = reader.ReadInt64();
        var stacks = ReadList(reader, ReadStack);
        // Each item is read as a ushort length followed by that many bytes, the layout Encode
        // writes for deposit items.
        var items = ReadList(reader, r => ReadExactly(r, r.ReadUInt16()));
        // The one-item-per-stack rule is checked again on decode, so bytes that were not produced
        // by Encode and break it are rejected.
        if (items.Count != 0 && items.Count != stacks.Count)
            throw new System.FormatException("A deposit sends one item per stack, or none.");
        return new CreditMessage.Deposit(requestId, stacks,
            items.Count == 0 ? null : (IReadOnlyList<byte[]>)items);
    }

    private static byte[] ReadExactly(BinaryReader reader, int count)
    {
        var bytes = reader.ReadBytes(count);
        // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a short
        // read is turned into the EndOfStreamException that Decode reports as truncation.
        if (bytes.Length != count) throw new EndOfStreamException();
        return bytes;
    }

    private static List<T> ReadList<T>(BinaryReader reader, System.Func<BinaryReader, T> read)
    {
        // The ushort count matches the count-then-elements layout Encode uses for stacks, item
        // bytes, stored slots and no-room remainders, so a list holds at most 65535 elements.
        var count = reader.ReadUInt16();
        var values = new List<T>(count);
        for (var i = 0; i < count; i++) values.Add(read(reader));
        return values;
    }
}
