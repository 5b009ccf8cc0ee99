/*
 * Converts game state and player profiles to bytes and back, using KiteSerializer writers and
 * readers over BinaryWriter and BinaryReader. A full save holds a SavedGameInfo header, then a
 * profile block written by PlayerProfile.WriteProfileToReplay, then the serialized object, and the
 * loaders read these parts back in that order. The LoadParam subclasses hide whether a save lives
 * in a file or a byte array and forward to the matching static overloads. The incremental save
 * path keeps one writer and one memory stream in static fields, so its calls must run in order:
 * start, collect until done, fetch the bytes, clean up.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

public static class SaveGameSerializer
{
    /// <summary>
    /// Every path that calls WriteProfileToReplay stamps this into the profile block as its enum
    /// name text, "SuddenStrike4_Addon1_1_0".
    /// </summary>
    internal const SaveGameVersion currentVersion = SaveGameVersion.SuddenStrike4_Addon1_1_0;

    /// <summary>
    /// Header shown in the load-save list. Serialize and Deserialize must keep the same field
    /// order. loadParam is never written; callers set it after reading.
    /// </summary>
    public class SavedGameInfo
    {
        public string mission;
        public string difficulty;
        public DateTime date;
        public TimeSpan timePlayed = TimeSpan.FromSeconds(0);
        public LoadParam loadParam;
        public string version;
        public byte[] screenshot;
        
        // there is shot with resolution 480x270
        public const int screenshotWidth = 480;
        public const int screenshotHeight = 270;
        public const int screenshotFormat = (int)TextureFormat.RGB24;

        /// <summary>
        /// Writes mission, difficulty, the date as a DateTime.ToBinary long, play time as total
        /// seconds in a double, and version, then the screenshot length as an int32 followed by the
        /// raw bytes. A null string or screenshot makes this throw.
        /// </summary>
        public void Serialize(BinaryWriter writer)
        {
            writer.Write(mission);
            writer.Write(difficulty);
            writer.Write(date.ToBinary());
            writer.Write(timePlayed.TotalSeconds);
            writer.Write(version);
            writer.Write(screenshot.Length);
            writer.Write(screenshot);
        }

        /// <summary>
        /// Returns null instead of throwing for any unreadable or rejected header, so callers can
        /// list the file as incompatible. The reader has still moved past whatever bytes it
        /// consumed.
        /// </summary>
        public static SavedGameInfo Deserialize(BinaryReader reader)
        {
            SavedGameInfo info = null;
            try
            {
                info = new SavedGameInfo();
                info.mission = reader.ReadString();
                info.difficulty = reader.ReadString();
                info.date = DateTime.FromBinary(reader.ReadInt64());
                info.timePlayed = TimeSpan.FromSeconds(reader.ReadDouble());
                info.version = reader.ReadString();
                // The length prefix lets the screenshot size vary. ReadBytes returns fewer bytes
                // than asked for if the stream ends early; it does not throw.
                int length = reader.ReadInt32();
                info.screenshot = reader.ReadBytes(length);
                // A header whose mission text starts with "SuddenStrike4" is treated as the legacy
                // layout and rejected.
                if (info.mission.StartsWith("SuddenStrike4"))
                {
                    Debug.LogFormat("Could not deserialize SavedGameInfo from stream! This should appear as an incompatible saved game in the load-save UI. Reason: Data starts with legacy version.");
                    return null;
                }
                // The result is discarded; the call only matters because a mission name that is
                // not a Missions member throws, which lands in the catch and returns null.
                Enum.Parse(typeof(Missions), info.mission);

                //Fix version with comma instead of decimal dot (e.g. v1,09 -> v1.09)
                info.version = info.version.Replace(',', '.');

                // Removes every "v" and keeps only the first two dot-separated parts, so "v1.09"
                // becomes 1.09 and "v1.12.3" becomes 1.12. A version with no dot throws
                // IndexOutOfRangeException and ends in the catch.
                var versionSplit = info.version.Replace("v", string.Empty).Split('.');
                float version = float.Parse(string.Format("{0}.{1}", versionSplit[0], versionSplit[1]), NumberStyles.Float, CultureInfo.InvariantCulture);
                // Accepts numeric versions from 1.08 to 1.15 inclusive. Because the comparison is
                // numeric, "v1.1" parses to 1.1 and passes, while "v1.2" parses to 1.2 and is
                // rejected.
                if (version < 1.08f || version > 1.15f)
                {
                    Debug.LogFormat("Could not deserialize SavedGameInfo from stream. This should appear as an incompatible saved game in the load-save UI. Reason: Version check fails.");
                    return null;
                }

            }
            catch (System.Exception)
            {
                // A short stream or a failed string, enum or number parse ends here, so callers
                // get null instead of an exception.
                Debug.LogFormat("Could not deserialize SavedGameInfo from stream! This should appear as an incompatible saved game in the load-save UI.");
                return null;
            }
            return info;
        }
    }

    /// <summary>
    /// Load uses this to pick the profile reader: Legacy (0) goes to ReadProfileFromLegacyReplay
    /// and any other value to ReadProfileFromReplay. Since Legacy is 0, a LoadParam whose version
    /// is never set loads as legacy.
    /// </summary>
    public enum SaveGameVersion
    {
        Legacy = 0,
        SuddenStrike4_Addon1_1_0,
        SuddenStrike4_Addon2_1_0
    }

    /// <summary>
    /// Names the file from local time as seventeen digits running from year to millisecond, so two
    /// saves made in the same millisecond map to the same path.
    /// </summary>
    public static LoadParam GetNewLoadParam()
    {
        var param = new LoadParamFilename();
        param.filename = GameLogic.GetSaveGameFilePath(DateTime.Now.ToString("yyyyMMddHHmmssfff"));
        return param;
    }

    /// <summary>
    /// Always resolves to the same "QuickSave" name, so each quick save overwrites the one before
    /// it, and IsQuickSave is true for it.
    /// </summary>
    public static LoadParam GetQuickSaveLoadParam()
    {
        var param = new LoadParamFilename();
        param.filename = GameLogic.GetSaveGameFilePath("QuickSave");
        return param;
    }

    /// <summary>
    /// Handle to one save that hides where it is stored. Set version before calling Load, for
    /// example from GetVersionAndSceneName, because Load passes it on to pick the profile reader.
    /// </summary>
    public abstract class LoadParam
    {
        public SaveGameVersion version;

        public abstract bool IsQuickSave { get; }

        public abstract SaveGameVersion GetVersionAndSceneName(ref string sceneName);

        public abstract void Save(byte[] data);

        public abstract object Load();

        public abstract void Delete();
    }

    public class LoadParamFilename : LoadParam
    {
        public string filename;

        /// <summary>
        /// True whenever the full path contains "QuickSave" anywhere, including in a directory
        /// name.
        /// </summary>
        public override bool IsQuickSave
        {
            get
            {
                return filename.Contains("QuickSave");
            }
        }

        public override SaveGameVersion GetVersionAndSceneName(ref string sceneName)
        {
            return SaveGameSerializer.GetVersionAndSceneName(filename, ref sceneName);
        }

        public override void Save(byte[] data)
        {
            SaveGameSerializer.WriteRawDataToFile(filename, data);
        }

        public override object Load()
        {
            return SaveGameSerializer.Load(filename, version);
        }

        public override void Delete()
        {
            File.Delete(filename);
        }
    }

    /// <summary>
    /// In-memory save that can only be read: GetVersionAndSceneName and Load work, and the other
    /// members throw NotSupportedException.
    /// </summary>
    public class LoadParamBytes : LoadParam
    {
        public byte[] bytes;

        public override bool IsQuickSave
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public override SaveGameVersion GetVersionAndSceneName(ref string sceneName)
        {
            return SaveGameSerializer.GetVersionAndSceneName(bytes, ref sceneName);
        }

        public override void Save(byte[] data)
        {
            throw new NotSupportedException();
        }

        public override object Load()
        {
            return SaveGameSerializer.Load(bytes, version);
        }

        public override void Delete()
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Writes only the object, with no header and no profile block; this is the format
    /// DeserializeObject and LoadProfile(byte[]) expect.
    /// </summary>
    public static byte[] SerializeObject(object o)
    {
        using (var ms = new MemoryStream())
        using (var writer = new BinaryWriter(ms))
        {
            var serializerWriter = new KiteSerializer.ObjectWriter();
            serializerWriter.writer = writer;
            serializerWriter.WriteObject(o, true);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Expects bytes holding only an object, such as the output of SerializeObject or
    /// GetProfileBytes.
    /// </summary>
    public static object DeserializeObject(byte[] bytes)
    {
        using (var ms = new MemoryStream(bytes))
        using (var reader = new BinaryReader(ms))
        {
            var serializerReader = new KiteSerializer.ObjectReader();
            serializerReader.reader = reader;
            return serializerReader.ReadObjectResult();
        }
    }

    /// <summary>
    /// Writes the profile block and then the object, with no SavedGameInfo header in front.
    /// </summary>
    public static byte[] SerializeGameState(object o)
    {
        using (var memStream = new MemoryStream())
        using (var writer = new BinaryWriter(memStream))
        {
            MetaGameSingleton<PlayerProfile>.instance.WriteProfileToReplay(writer, currentVersion.ToString());
            var serializerWriter = new KiteSerializer.ObjectWriter();
            serializerWriter.writer = writer;
            serializerWriter.WriteObject(o, true);
            return memStream.ToArray();
        }
    }

    /// <summary>
    /// With a null header, the output starts directly at the profile block, the same as
    /// SerializeGameState.
    /// </summary>
    public static byte[] SerializeGameStateWithHeader(object o, SavedGameInfo header)
    {
        using (var memStream = new MemoryStream())
        using (var writer = new BinaryWriter(memStream))
        {
            if (header != null)
            {
                header.Serialize(writer);
            }
            MetaGameSingleton<PlayerProfile>.instance.WriteProfileToReplay(writer, currentVersion.ToString());
            var serializerWriter = new KiteSerializer.ObjectWriter();
            serializerWriter.writer = writer;
            serializerWriter.WriteObject(o, true);
            return memStream.ToArray();
        }
    }

    /// <summary>
    /// Creates any missing parent folders first. FileMode.Create truncates an existing file, and
    /// the bytes are written as-is with no length prefix.
    /// </summary>
    public static void WriteRawDataToFile(string filename, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(filename));

        using (FileStream fs = File.Open(filename, FileMode.Create, FileAccess.Write, FileShare.None))
        using (BinaryWriter writer = new BinaryWriter(fs))
        {
            writer.Write(data);;
        }
    }

    /// <summary>
    /// Searches the save folder and its subfolders for both extensions and returns one entry per
    /// file, oldest last-write time first. A file whose header cannot be read still gets an entry,
    /// so the list shows every file found.
    /// </summary>
    public static List<SavedGameInfo> GetSavedGameInfos()
    {
        List<SavedGameInfo> fileList = new List<SavedGameInfo>();
        string saveDir = GameLogic.GetSaveGameDirectory();

        //Create directory if it doesn't exist yet
        Directory.CreateDirectory(saveDir);

        DirectoryInfo info = new DirectoryInfo(saveDir);

        List<FileInfo> files = new List<FileInfo>();
        files.AddRange(info.GetFiles("*.savegame", SearchOption.AllDirectories));
        files.AddRange(info.GetFiles("*.savegame2", SearchOption.AllDirectories));

        files = files.OrderBy(p => p.LastWriteTime).ToList();
    
        foreach (FileInfo file in files)
        {
            using (FileStream fs = File.Open(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Disposing the inner BinaryReader also closes the stream, and the outer using
                // then disposes it again; disposing a FileStream twice is allowed.
                SavedGameInfo sgi = GetSavedGameInfoFromStream(fs);
                if (sgi != null)
                {
                    sgi.loadParam = new LoadParamFilename { filename = file.FullName };
                    fileList.Add(sgi);
                }
                else
                {
                    // Placeholder entry: the file name goes in mission, the last write time in
                    // date, "incompatible" in version, and the screenshot stays null. The path is
                    // kept in loadParam.
                    SavedGameInfo fsgi = new SavedGameInfo { mission = Path.GetFileNameWithoutExtension(file.Name), date = file.LastWriteTime.ToUniversalTime(), version = "incompatible", loadParam = new LoadParamFilename { filename = file.FullName } };
                    fileList.Add(fsgi);
                }
            }
        }
        return fileList;
    }

    private static SavedGameInfo GetSavedGameInfoFromStream(Stream stream)
    {
        using (BinaryReader reader = new BinaryReader(stream))
        {
            return SavedGameInfo.Deserialize(reader);
        }
    }

    /// <summary>
    /// Writes the profile block and the object straight to a file, with no header.
    /// </summary>
    public static void Save(string filename, object o)
    {
        using (FileStream fs = File.Open(filename, FileMode.Create, FileAccess.Write, FileShare.None))
        using (BinaryWriter writer = new BinaryWriter(fs))
        {
            MetaGameSingleton<PlayerProfile>.instance.WriteProfileToReplay(writer, currentVersion.ToString());
            var serializerWriter = new KiteSerializer.ObjectWriter();
            serializerWriter.writer = writer;
            serializerWriter.WriteObject(o, true);
        }
    }

    /// <summary>
    /// Before overwriting, copies the existing file to a name with "backup_" inserted after the
    /// last "/"; if the path has no "/", LastIndexOf gives -1 and the prefix goes at the very
    /// start. Any exception aborts the save and, if a MessageBoxUI exists, shows the
    /// FailedToSaveProfile message.
    /// </summary>
    public static void SaveProfile(string filename, object o)
    {
        try
        {
            if (File.Exists(filename)) //Backup old profile
            {
                string backup = filename.Insert(filename.LastIndexOf("/") + 1, "backup_");
                File.Copy(filename, backup, true);
            }

            using (FileStream fs = File.Open(filename, FileMode.Create, FileAccess.Write, FileShare.None))
            using (BinaryWriter writer = new BinaryWriter(fs))
            {
                var serializerWriter = new KiteSerializer.ObjectWriter();
                serializerWriter.writer = writer;
                serializerWriter.WriteObject(o, true);
            }
        }
        catch (Exception)
        {
            // Probable causes include no write permissions (using a read-only CD for instance) or running out of space
            // In either case, there really isn't anything useful we can do about it besides informing the player
            if (MonoBehaviourSingleton<MessageBoxUI>.instance)
            {
                MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive(true, MessageBoxUI.MessageBoxType.Ok,
                    "FailedToSaveProfile", true);
            }
        }
    }

    /// <summary>
    /// Serializes the object with no header or profile block, the format read by
    /// LoadProfile(byte[]).
    /// </summary>
    public static byte[] GetProfileBytes(object o)
    {
        using (MemoryStream memStream = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(memStream))
        {
            var serializerWriter = new KiteSerializer.ObjectWriter();
            serializerWriter.writer = writer;
            serializerWriter.WriteObject(o, true);
            return memStream.GetBuffer();
        }
    }

    /// <summary>
    /// Shared state for the single incremental save in progress. SaveCollectByteStart replaces both
    /// fields and Cleanup sets them to null.
    /// </summary>
    static KiteSerializer.ObjectWriter objectWriterAsync = new KiteSerializer.ObjectWriter();
    static MemoryStream memoryStreamAsync = new MemoryStream();

    /// <summary>
    /// Starts an incremental save into a new memory stream: the optional header, then the profile
    /// block, then WriteObject with false where the other paths pass true. The BinaryWriter is
    /// never disposed, which leaves memoryStreamAsync open for the later calls that write to it and
    /// read it.
    /// </summary>
    public static void SaveCollectByteStart(object o, SavedGameInfo header)
    {
        memoryStreamAsync = new MemoryStream();
        var writer = new BinaryWriter(memoryStreamAsync);

        if (header != null)
        {
            header.Serialize(writer);
        }
        MetaGameSingleton<PlayerProfile>.instance.WriteProfileToReplay(writer, currentVersion.ToString());
        objectWriterAsync = new KiteSerializer.ObjectWriter();
        objectWriterAsync.writer = writer;
        objectWriterAsync.WriteObject(o, false);
    }

    /// <summary>
    /// Reads the header only to step past it, discarding the result, then has PlayerProfile read
    /// the version and scene name from the profile block. sceneName is reset to empty first. Errors
    /// opening the file are not caught.
    /// </summary>
    public static SaveGameVersion GetVersionAndSceneName(string filename, ref string sceneName)
    {
        var version = SaveGameVersion.Legacy;
        sceneName = string.Empty;
        using (FileStream fs = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (BinaryReader reader = new BinaryReader(fs))
        {
            SavedGameInfo.Deserialize(reader);
            version = MetaGameSingleton<PlayerProfile>.instance.GetVersionAndSceneName(reader, ref sceneName);
        }
        return version;
    }

    /// <summary>
    /// Same read order as the file overload above, applied to an in-memory byte array.
    /// </summary>
    public static SaveGameVersion GetVersionAndSceneName(byte[] bytes, ref string sceneName)
    {
        var version = SaveGameVersion.Legacy;
        sceneName = string.Empty;
        using (var ms = new MemoryStream(bytes))
        using (BinaryReader reader = new BinaryReader(ms))
        {
            SavedGameInfo.Deserialize(reader);
            version = MetaGameSingleton<PlayerProfile>.instance.GetVersionAndSceneName(reader, ref sceneName);
        }
        return version;
    }

    /// <summary>
    /// Reads past the header, then reads the profile block with the reader chosen by version, then
    /// reads the object. The version must match how the profile block was written.
    /// </summary>
    public static object Load(string filename, SaveGameVersion version)
    {
        using (FileStream fs = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (BinaryReader reader = new BinaryReader(fs))
        {
            SavedGameInfo.Deserialize(reader);
            if(version == SaveGameVersion.Legacy)
            {
                MetaGameSingleton<PlayerProfile>.instance.ReadProfileFromLegacyReplay(reader);
            }
            else
            {
                MetaGameSingleton<PlayerProfile>.instance.ReadProfileFromReplay(reader);
            }
            var serializerReader = new KiteSerializer.ObjectReader();
            serializerReader.reader = reader;
            return serializerReader.ReadObjectResult();
        }
    }

    /// <summary>
    /// Profile files hold only the object. Any exception, including a missing file, makes this
    /// return null.
    /// </summary>
    public static object LoadProfile(string filename)
    {
        try
        {
            using (FileStream fs = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader reader = new BinaryReader(fs))
            {
                var serializerReader = new KiteSerializer.ObjectReader();
                serializerReader.reader = reader;
                return serializerReader.ReadObjectResult();
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static object Load(byte[] bytes, SaveGameVersion version)
    {
        using (var ms = new MemoryStream(bytes))
        using (var reader = new BinaryReader(ms))
        {
            SavedGameInfo.Deserialize(reader);
            if (version == SaveGameVersion.Legacy)
            {
                MetaGameSingleton<PlayerProfile>.instance.ReadProfileFromLegacyReplay(reader);
            }
            else
            {
                MetaGameSingleton<PlayerProfile>.instance.ReadProfileFromReplay(reader);
            }
            var serializerReader = new KiteSerializer.ObjectReader();
            serializerReader.reader = reader;
            return serializerReader.ReadObjectResult();
        }
    }

    public static object LoadProfile(byte[] bytes)
    {
        return DeserializeObject(bytes);
    }

    /// <summary>
    /// After this, IsSerialising returns false and GetSaveBytes returns null. CollectSaveData would
    /// throw NullReferenceException until SaveCollectByteStart runs again.
    /// </summary>
    public static void Cleanup()
    {
        objectWriterAsync = null;
        memoryStreamAsync = null;
    }

    /// <summary>
    /// True while the shared writer's queue is not empty; false after Cleanup.
    /// </summary>
    public static bool IsSerialising()
    {
        return objectWriterAsync != null && objectWriterAsync.QueueCount != 0;
    }

    /// <summary>
    /// Each call runs one FlushObjectQueuePartBasedOnTime step on the shared writer; keep calling
    /// it while IsSerialising returns true.
    /// </summary>
    public static void CollectSaveData()
    {
        objectWriterAsync.FlushObjectQueuePartBasedOnTime();
    }

    /// <summary>
    /// Copies everything written so far. For complete data, call it only after IsSerialising turns
    /// false; after Cleanup it returns null.
    /// </summary>
    public static byte[] GetSaveBytes()
    {
        if(memoryStreamAsync == null)
        {
            return null;
        }
        return memoryStreamAsync.ToArray();
    }
}
