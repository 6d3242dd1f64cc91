using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;

namespace QuaveNex.Snapshots;

/// <summary>Keeps the contents QuaveNex sees changing, named by what they contain.</summary>
/// <remarks>
/// <para>
/// This is the evidence under the whole journal. Without it, an entry can show what happened to a
/// file but not what the file was — so the only recovery is to put the notes away, and on a
/// Downloads folder holding hundreds of entries there are hundreds of those. With it, an entry for
/// a write points at the file the next time it was written, and undoing it puts that back.
/// </para>
/// <para>
/// A file is identified by the content's SHA-256. Two files with identical content — the same
/// document copied into two folders, or replaced repeatedly with an earlier revision — share one
/// stored copy, and so does one file seen snapshot after snapshot until it changes, which is every
/// snapshot for a directory that is mostly still.
/// </para>
/// <para>
/// The store is a single global tree beside the database, outside the watched folders so
/// QuaveNex never sees its own writes there. Its access list is the same set of accounts the
/// database file grants, and it is checked rather than assumed on every start: a directory that
/// already exists keeps its permissions when recreated, so the list alone was not enough.
/// </para>
/// </remarks>
public sealed class SnapshotStore
{
    /// <summary>Creates a store rooted at <paramref name="root"/>.</summary>
    public SnapshotStore(string root)
    {
        Root = Path.GetFullPath(root);
        ObjectsDirectory = Path.Combine(Root, "objects");
    }

    /// <summary>The store that belongs with <paramref name="databasePath"/>.</summary>
    public static SnapshotStore ForDatabase(string databasePath)
        => new(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(databasePath))!, "snapshots"));

    /// <summary>The tree's root.</summary>
    public string Root { get; }

    /// <summary>Where the stored copies live.</summary>
    public string ObjectsDirectory { get; }

    /// <summary>
    /// The accounts the tree is for: the SYSTEM account the service runs as, the
    /// administrators the GUI elevates as, and whoever is creating it. The same accounts as the
    /// database file.
    /// </summary>
    public static IReadOnlyList<SecurityIdentifier> AllowedAccounts()
    {
        var allowed = new List<SecurityIdentifier>
        {
            new(WellKnownSidType.LocalSystemSid, null),
            new(WellKnownSidType.BuiltinAdministratorsSid, null),
        };
        SecurityIdentifier? current = System.Security.Principal.WindowsIdentity.GetCurrent().User;
        // Skipped when the user is already in the list, such as when running as SYSTEM, so the
        // count compared against stays exact.
        if (current is not null && !allowed.Contains(current)) allowed.Add(current);
        return allowed;
    }

    /// <summary>Creates the tree and its permissions if they are not in place. Safe to call often.</summary>
    public void EnsureCreated()
    {
        if (!OperatingSystem.IsWindows())
        {
            // No access lists here: the tree is its owner's alone.
            Directory.CreateDirectory(Root);
            File.SetUnixFileMode(Root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Directory.CreateDirectory(ObjectsDirectory);
            return;
        }

        Directory.CreateDirectory(Root);
        DirectoryInfo info = new(Root);
        // An existing directory keeps whatever list it had, so it is compared on every call and
        // rewritten when it differs.
        if (!HasOwnPermissions(info.GetAccessControl()))
        {
            DirectorySecurity security = new();
            // Protection drops inherited entries, so the parent folder's grants never reach the
            // store.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (SecurityIdentifier sid in AllowedAccounts())
                security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            info.SetAccessControl(security);
        }
        // Created after the root's list is set, so it inherits the protected entries instead of
        // what the parent would have given.
        Directory.CreateDirectory(ObjectsDirectory);
    }

    /// <summary>
    /// Whether the permissions match exactly — protected, and granting nothing but the expected
    /// accounts, so a write open to "Everyone" is rewritten the same as one that is missing.
    /// </summary>
    public static bool HasOwnPermissions(DirectorySecurity security)
    {
        if (!security.AreAccessRulesProtected) return false;
        IReadOnlyList<SecurityIdentifier> allowed = AllowedAccounts();
        // Inherited entries are included too, so they count against the exact match.
        List<FileSystemAccessRule> rules = [.. security.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>()];
        // The count must match as well, so any extra entry, even for an allowed account, makes the
        // list be rewritten.
        return rules.Count == allowed.Count && rules.All(r =>
            r.AccessControlType == AccessControlType.Allow
            && r.FileSystemRights.HasFlag(FileSystemRights.FullControl)
            && allowed.Contains((SecurityIdentifier)r.IdentityReference));
    }

    /// <summary>
    /// Reads <paramref name="path"/> and adds it to the store, reporting what was there.
    /// </summary>
    /// <remarks>
    /// Reading shares the file for reading, writing and deleting, so a program holding the file
    /// open is read as it is on disk rather than refused. A read that does fail is retried briefly,
    /// because a file being written is usually only held for a moment; what is read is hashed, so
    /// whatever was read is internally consistent, and the write that arrives a moment later makes
    /// the next capture another copy.
    /// </remarks>
    public CaptureResult Capture(string path, long maxFileBytes)
    {
        FileInfo info;
        try
        {
            info = new FileInfo(path);
            // A missing file is a normal outcome, not an error.
            if (!info.Exists) return new CaptureResult(CaptureOutcome.Missing, null, 0, null, 0, false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A path that can't be examined is reported the same as one that isn't there.
            return new CaptureResult(CaptureOutcome.Missing, null, 0, null, 0, false);
        }

        // Taken before reading, so the time reported may be older than the content if a write
        // lands during the read.
        DateTime? modified = info.LastWriteTimeUtc;
        // A file larger than the cap is turned away from the size on disk before anything is
        // read, so a multi-gigabyte download passes through untouched and costs nothing.
        if (info.Length > maxFileBytes)
            return new CaptureResult(CaptureOutcome.TooLarge, null, info.Length, modified, 0, false);

        byte[]? content = ReadWithRetry(path, out bool gone);
        if (content is null)
            return new CaptureResult(gone ? CaptureOutcome.Missing : CaptureOutcome.Unreadable,
                null, info.Length, modified, 0, false);

        // The file can grow between the size check and the read, so the cap is applied again to
        // what was actually read.
        if (content.Length > maxFileBytes)
            return new CaptureResult(CaptureOutcome.TooLarge, null, content.Length, modified, 0, false);

        string hash = HashOf(content);
        (long stored, bool added) = Put(hash, content);
        return new CaptureResult(CaptureOutcome.Stored, hash, content.Length, modified, stored, added);
    }

    /// <summary>Stores <paramref name="content"/> under <paramref name="hash"/> if it isn't stored already.</summary>
    /// <returns>The size on disk, and whether a copy was written now.</returns>
    public (long StoredBytes, bool NewObject) Put(string hash, byte[] content)
    {
        string target = ObjectPath(hash);
        // Same content under the same name is already there, so nothing is written and the
        // existing size is reported.
        if (File.Exists(target)) return (new FileInfo(target).Length, false);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        // Written to a file of its own and moved into place, so a copy isn't read until it is
        // finished and is complete or absent. The name is unique per call and the move is the
        // one step that can hit another process's store at the same time.
        string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream output = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (GZipStream zip = new(output, CompressionLevel.Fastest))
                zip.Write(content);
            // Move fails if the target already exists, so a copy written by another process first
            // is never overwritten; the catch below treats that as already stored.
            File.Move(temp, target);
            return (new FileInfo(target).Length, true);
        }
        catch (IOException) when (File.Exists(target))
        {
            // The other writer's copy holds the same content under the same name, so it counts as
            // stored, just not new.
            return (new FileInfo(target).Length, false);
        }
        finally
        {
            // Runs after a successful move too, when the temporary name no longer exists; it only
            // clears a partial file left by a failed write.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>Whether a copy with this content is stored.</summary>
    public bool Contains(string hash) => File.Exists(ObjectPath(hash));

    /// <summary>The stored content.</summary>
    /// <exception cref="SnapshotCorruptException">Raised when the copy can't be fetched, or fails
    /// its own check.</exception>
    public byte[] Read(string hash)
    {
        string source = ObjectPath(hash);
        byte[] content;
        try
        {
            using FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.Read);
            using GZipStream zip = new(input, CompressionMode.Decompress);
            using MemoryStream plain = new();
            zip.CopyTo(plain);
            content = plain.ToArray();
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            throw new SnapshotCorruptException(hash, "it is missing from the store");
        }
        catch (InvalidDataException)
        {
            throw new SnapshotCorruptException(hash, "it is damaged");
        }

        // Checked after decompressing, because a file that still decompresses can still hold
        // content other than its name claims.
        if (!HashOf(content).Equals(hash, StringComparison.OrdinalIgnoreCase))
            throw new SnapshotCorruptException(hash, "its content doesn't match its name");
        return content;
    }

    /// <summary>Removes every stored copy — used before a restore rebuilds the database, since the
    /// references are about to be replaced.</summary>
    public void DeleteAll()
    {
        // Deleting recursively and recreating leaves an empty folder, so a Put straight after
        // never finds it absent.
        if (Directory.Exists(ObjectsDirectory)) Directory.Delete(ObjectsDirectory, true);
        Directory.CreateDirectory(ObjectsDirectory);
    }

    /// <summary>Removes one stored copy.</summary>
    public bool Delete(string hash)
    {
        string target = ObjectPath(hash);
        if (!File.Exists(target)) return false;
        File.Delete(target);
        return true;
    }

    /// <summary>The name a content has — its SHA-256 as lower-case hex.</summary>
    public static string HashOf(byte[] content) => Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();

    /// <summary>Hashes a file's content as <see cref="Capture"/> would.</summary>
    public static string? HashFile(string path)
    {
        byte[]? content = ReadWithRetry(path, out _);
        return content is null ? null : HashOf(content);
    }

    /// <summary>Whether <paramref name="hash"/> is a well-formed name.</summary>
    public static bool IsValidHash(string? hash)
        => hash is { Length: 64 } && hash.All(Uri.IsHexDigit);

    private string ObjectPath(string hash)
    {
        // Checking the format first keeps a name from reaching outside the objects folder through
        // separators or "..".
        if (!IsValidHash(hash)) throw new ArgumentException($"'{hash}' is not a stored copy's name.", nameof(hash));
        string lower = hash.ToLowerInvariant();
        // The first two hex characters pick a subfolder, so no one folder collects every copy; a
        // hash starting "ab" lands in objects/ab/.
        return Path.Combine(ObjectsDirectory, lower[..2], lower + ".gz");
    }

    /// <remarks>
    /// Reads with a shared lock and retries the failures that pass, because the thing worth
    /// keeping is usually being written.
    /// </remarks>
    private static byte[]? ReadWithRetry(string path, out bool gone)
    {
        gone = false;
        // Four tries with 150 ms pauses between failures waits roughly half a second for a writer
        // to let go.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                using FileStream input = new(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using MemoryStream content = new();
                input.CopyTo(content);
                return content.ToArray();
            }
            catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
            {
                // A missing file won't appear by retrying, so it is reported as gone right away.
                gone = true;
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                // Permissions don't clear on their own.
                return null;
            }
            catch (IOException)
            {
                // Other I/O errors, such as a sharing violation, may pass once the writer
                // finishes.
                Thread.Sleep(150);
            }
        }
        // Every attempt failed with an I/O error, reported as unreadable with gone left false.
        return null;
    }
}
