/*
 * Turns the list of removed-object records into bytes and back; the bytes pass through
 * DomeLocationArchive.Pack on the way out and Unpack on the way in. The layout is a version int of
 * 1, the entry count, and then each entry's fields in the fixed order of Entry. Decode reads the
 * fields in the same order and rejects wrong versions, out-of-range sizes and trailing bytes.
 */
using System.Collections.Generic;
using System.IO;

namespace BiomeGenerator;

/// Original vegetation a dome removed, kept in the generator's ZDO until it is restored.
internal static class VegetationArchive {
  internal sealed class Entry {
    internal long User;
    internal uint Id;
    internal float X;
    internal float Y;
    internal float Z;
    internal int Prefab;
    internal byte[] Data;
  }

  internal static byte[] Encode(List<Entry> entries) {
    using MemoryStream memory = new();
    using (BinaryWriter writer = new(memory)) {
      // Format marker; Decode turns any other value into count -1 and throws.
      writer.Write(1);
      writer.Write(entries.Count);
      foreach (Entry item in entries) {
        writer.Write(item.User);
        writer.Write(item.Id);
        writer.Write(item.X);
        writer.Write(item.Y);
        writer.Write(item.Z);
        writer.Write(item.Prefab);
        // A length prefix lets Decode read each variable-size payload.
        writer.Write(item.Data.Length);
        writer.Write(item.Data);
      }
      return DomeLocationArchive.Pack(memory.ToArray());
    }
  }

  internal static List<Entry> Decode(byte[] data) {
    List<Entry> result = new();
    // Null or empty input yields an empty list rather than an error.
    if (data == null || data.Length == 0) {
      return result;
    }
    using MemoryStream memory = new(DomeLocationArchive.Unpack(data), false);
    using BinaryReader reader = new(memory);
    int count = reader.ReadInt32() == 1 ? reader.ReadInt32() : -1;
    // Counts above 200000 and payloads above 1 MiB are rejected before anything is read or
    // allocated for them.
    if (count is < 0 or > 200000) {
      throw new InvalidDataException(Loc.Text("bg_msg_004"));
    }
    for (int index = 0; index < count; ++index) {
      Entry item = new() {
        User = reader.ReadInt64(),
        Id = reader.ReadUInt32(),
        X = reader.ReadSingle(),
        Y = reader.ReadSingle(),
        Z = reader.ReadSingle(),
        Prefab = reader.ReadInt32()
      };
      int length = reader.ReadInt32();
      if (length is < 0 or > 1048576) {
        throw new InvalidDataException(Loc.Text("bg_msg_004"));
      }
      item.Data = reader.ReadBytes(length);
      result.Add(item);
    }
    // Bytes left after the last entry mean the data does not match this layout.
    if (memory.Position != memory.Length) {
      throw new InvalidDataException(Loc.Text("bg_msg_041"));
    }
    return result;
  }
}
