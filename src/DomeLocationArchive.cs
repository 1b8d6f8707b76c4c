/*
 * Serializes a dome's state into a versioned binary record and back: its flags, biome, revision,
 * radius, the ids of the objects it spawned and up to 16 sites. Encode writes the fields in a
 * fixed order and passes the bytes to Pack, which deflates them behind a header holding a magic
 * number, the raw length and the compressed length. Decode runs Unpack first, then reads the
 * fields in the same order. Both layers reject malformed input with InvalidDataException rather
 * than return partial data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace BiomeGenerator;


internal sealed class DomeLocationArchive {
  internal bool Complete;
  internal bool Clearing;
  internal int Biome;
  internal int Revision;
  internal float Radius;
  internal readonly List<Entity> Entities = new();
  internal readonly List<Site> Sites = new();

  internal sealed class Site {
    internal string Name;
    internal float X;
    internal float Y;
    internal float Z;
    internal float Radius;
    internal bool Interior;
  }

  /// <summary>
  /// User and Id together form a ZDOID, and each entry takes 12 bytes in the record.
  /// </summary>
  internal struct Entity { internal long User; internal uint Id; }

  internal byte[] Encode() {
    using MemoryStream memory = new();
    using (BinaryWriter writer = new(memory)) {
      // This is the format version, and Decode accepts only 1, so any change to the field order
      // below needs a new number on both sides.
      writer.Write(1);
      writer.Write(this.Complete);
      writer.Write(this.Clearing);
      writer.Write(this.Biome);
      writer.Write(this.Revision);
      writer.Write(this.Radius);
      writer.Write(this.Entities.Count);
      foreach (Entity item in this.Entities) {
        writer.Write(item.User);
        writer.Write(item.Id);
      }
      writer.Write(this.Sites.Count);
      foreach (Site item in this.Sites) {
        // The name is written length-prefixed, so names of any length round-trip; each site costs
        // its name plus 17 bytes.
        writer.Write(item.Name);
        writer.Write(item.X);
        writer.Write(item.Y);
        writer.Write(item.Z);
        writer.Write(item.Radius);
        writer.Write(item.Interior);
      }
      return Pack(memory.ToArray());
    }
  }

  internal static DomeLocationArchive Decode(byte[] data) {
    DomeLocationArchive result = new();
    // A missing or empty record decodes to a fresh archive with zero values and empty lists, so
    // callers need no separate null path.
    if (data == null || data.Length == 0) {
      return result;
    }
    data = Unpack(data);
    using MemoryStream memory = new(data, false);
    using BinaryReader reader = new(memory);
    if (reader.ReadInt32() != 1) {
      throw new InvalidDataException(Loc.Text("bg_msg_038"));
    }
    result.Complete = reader.ReadBoolean();
    result.Clearing = reader.ReadBoolean();
    result.Biome = reader.ReadInt32();
    result.Revision = reader.ReadInt32();
    result.Radius = reader.ReadSingle();
    int count = reader.ReadInt32();
    // These caps bound allocation from a corrupt count: at most 50000 entities and 16 sites.
    if (count is < 0 or > 50000) {
      throw new InvalidDataException(Loc.Text("bg_msg_039"));
    }
    for (int index = 0; index < count; ++index) {
      result.Entities.Add(new Entity { User = reader.ReadInt64(), Id = reader.ReadUInt32() });
    }
    count = reader.ReadInt32();
    if (count is < 0 or > 16) {
      throw new InvalidDataException(Loc.Text("bg_msg_040"));
    }
    for (int index = 0; index < count; ++index) {
      result.Sites.Add(new Site {
        Name = reader.ReadString(),
        X = reader.ReadSingle(),
        Y = reader.ReadSingle(),
        Z = reader.ReadSingle(),
        Radius = reader.ReadSingle(),
        Interior = reader.ReadBoolean()
      });
    }
    // Leftover bytes mean the record does not match this layout, so they are rejected rather than
    // ignored.
    if (memory.Position != memory.Length) {
      throw new InvalidDataException(Loc.Text("bg_msg_041"));
    }
    return result;
  }

  internal static byte[] Pack(byte[] raw) {
    using MemoryStream compressed = new();
    // The deflate stream must be disposed before compressed.Length is read, so that its final
    // block is flushed; leaveOpen keeps the memory stream usable afterwards.
    using (DeflateStream stream = new(compressed, CompressionLevel.Fastest, leaveOpen: true)) {
      stream.Write(raw, 0, raw.Length);
    }
    using MemoryStream output = new();
    using BinaryWriter writer = new(output);
    writer.Write(0x42474C31);
    writer.Write(raw.Length);
    writer.Write((int)compressed.Length);
    writer.Write(compressed.ToArray());
    return output.ToArray();
  }

  internal static byte[] Unpack(byte[] data) {
    using MemoryStream packed = new(data, false);
    using BinaryReader reader = new(packed);
    if (reader.ReadInt32() != 0x42474C31) {
      throw new InvalidDataException(Loc.Text("bg_msg_042"));
    }
    int rawLength = reader.ReadInt32();
    int packedLength = reader.ReadInt32();
    // The raw length must lie in 1 to 4194304, and the stated compressed length must equal exactly
    // the bytes left after the 12-byte header; for example, a 112-byte input must declare 100.
    if (rawLength is < 1 or > 4194304 ||
        packedLength is < 1 ||
        packedLength != packed.Length - packed.Position) {
      throw new InvalidDataException(Loc.Text("bg_msg_043"));
    }
    byte[] raw = new byte[rawLength];
    using DeflateStream stream = new(packed, CompressionMode.Decompress);
    int offset = 0;
    // Read may return fewer bytes than asked, so this loops until rawLength bytes arrive; a zero
    // read before then means the data was truncated.
    while (offset < raw.Length) {
      int read = stream.Read(raw, offset, raw.Length - offset);
      if (read == 0) {
        throw new InvalidDataException(Loc.Text("bg_msg_044"));
      }
      offset += read;
    }
    // Any further decompressed byte means the declared raw length was too small.
    if (stream.ReadByte() != -1) {
      throw new InvalidDataException(Loc.Text("bg_msg_045"));
    }
    return raw;
  }
}
