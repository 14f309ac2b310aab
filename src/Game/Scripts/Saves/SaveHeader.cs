/*
 * Serializes the block at the start of a save file: a 32-bit marker, then the fields in a fixed
 * order, with strings length-prefixed in UTF-8. Read takes a path or an open stream, checks the
 * marker, and hands off to FillHeader. FillHeader's read order must match the write order in
 * ToArray. ToArray always returns a HeaderSize-byte array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

// Header for save files, should contain all the information used to display the list of saved games without reading all the content
public class SaveHeader {
  public const int HeaderSize = 256;
  /// <summary>
  /// Compared with the first four bytes read; a mismatch makes Read return null without filling any
  /// fields.
  /// </summary>
  public const uint HeaderId = 0x53544F50;
  public string Filename { get; set; }
  public int SaveDataVersion { get; set; }
  public string Title { get; set; }
  public DateTime Timestamp { get; set; }
  public string Details { get; set; }
  public string GameVersion { get; set; }
  public string InitialGameVersion { get; set; }
  public float GameTime { get; set; }
  public int InitialSaveDataVersion { get; set; }
  public bool IsAutosave { get; set; }
  public List<int> DLCRequired { get; set; }
  public GameDifficulty Difficulty { get; set; }
  public string Sigil { get; set; }
  public string Color { get; set; }

  /// <summary>
  /// Returns null for a missing file or a wrong marker. The file closes when the using block exits,
  /// including on the early return.
  /// </summary>
  public static SaveHeader Read(string path) {
    if (!File.Exists(path)) return null;
    var header = new SaveHeader();
    using (var reader = new BinaryReader(File.Open(path, FileMode.Open, FileAccess.Read))) {
      UInt32 id = reader.ReadUInt32();
      if (id != HeaderId) return null;
      header.Filename = path;
      FillHeader(reader, header);
      return header;
    }
  }

  public static SaveHeader Read(Stream stream, string path) {
    var header = new SaveHeader();
    // leaveOpen is true, so the caller's stream stays open; reading advances its position past the
    // header.
    using (var reader = new BinaryReader(stream, Encoding.UTF8, true)) {
      UInt32 id = reader.ReadUInt32();
      if (id != HeaderId) return null;
      header.Filename = path;
      FillHeader(reader, header);
      return header;
    }
  }

  public static void FillHeader(BinaryReader reader, SaveHeader header) {
    // Versions, the DLC count, DLC ids and difficulty are stored as single bytes, so each must fit
    // 0–255 to survive the cast in ToArray.
    header.SaveDataVersion = (int)reader.ReadByte();
    header.Title = reader.ReadString();
    header.Timestamp = DateTime.FromBinary(reader.ReadInt64());
    header.Details = reader.ReadString();
    header.GameVersion = reader.ReadString();
    header.InitialGameVersion = reader.ReadString();
    header.GameTime = reader.ReadSingle();
    header.InitialSaveDataVersion = (int)reader.ReadByte();
    header.IsAutosave = reader.ReadBoolean();
    var DLCCount = (int)reader.ReadByte();
    header.DLCRequired = new List<int>(DLCCount);
    for (int i = 0; i < DLCCount; i++) {
      header.DLCRequired.Add((int)reader.ReadByte());
    }
    header.Difficulty = (GameDifficulty)reader.ReadByte();
    header.Sigil = reader.ReadString();
    header.Color = reader.ReadString();
  }

  public byte[] ToArray() {
    var data = new byte[HeaderSize];
    using (var stream = new MemoryStream()) {
      using (var writer = new BinaryWriter(stream, Encoding.UTF8, true)) {
        writer.Write(HeaderId);
        writer.Write((byte)SaveDataVersion);
        writer.Write(Title ?? "");
        writer.Write(Timestamp.ToBinary());
        writer.Write(Details ?? "");
        writer.Write(GameVersion ?? "");
        writer.Write(InitialGameVersion ?? "");
        writer.Write(GameTime);
        writer.Write((byte)InitialSaveDataVersion);
        writer.Write(IsAutosave);
        // A null DLC list writes a count of 0 and no entries, so it reads back as an empty list.
        writer.Write((byte)(DLCRequired?.Count ?? 0));
        for (int i = 0; i < DLCRequired?.Count; i++) {
          writer.Write((byte)DLCRequired[i]);
        }
        writer.Write((byte)Difficulty);
        writer.Write(Sigil ?? "");
        writer.Write(Color ?? "");
      }
      stream.Flush();
      var array = stream.ToArray();
      // Output longer than 256 bytes is cut off, and shorter output is padded with zeros.
      Array.Copy(array, data, Mathf.Min(array.Length, HeaderSize));
      return data;
    }
  }
}
