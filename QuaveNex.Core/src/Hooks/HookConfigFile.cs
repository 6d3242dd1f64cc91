using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuaveNex.Hooks;

/// <summary>
/// An agent's own JSON settings file, changed in place: everything else in it stays, and the file
/// as it was is kept beside it first. A file that isn't JSON is left alone and refused.
/// </summary>
internal static class HookConfigFile
{
    public const string BackupSuffix = ".quavenex-backup";

    /// <summary>The file's object, or a new one when there is no file yet.</summary>
    public static JsonObject Read(string path)
    {
        if (!File.Exists(path))
            return new JsonObject();
        try
        {
            return JsonNode.Parse(File.ReadAllText(path), documentOptions: new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            }) as JsonObject ?? throw new InvalidDataException($"{path} doesn't hold a JSON object, so QuaveNexAI left it as it is.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"{path} isn't valid JSON ({ex.Message}), so QuaveNexAI left it as it is.", ex);
        }
    }

    /// <summary>The object under <paramref name="name"/>, made when missing; refused when it is something else.</summary>
    public static JsonObject Section(JsonObject parent, string name, string path)
    {
        parent[name] ??= new JsonObject();
        return parent[name] as JsonObject
            ?? throw new InvalidDataException($"\"{name}\" in {path} isn't what QuaveNexAI expects, so it left the file as it is.");
    }

    public static void Write(string path, JsonObject root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (File.Exists(path))
            File.Copy(path, path + BackupSuffix, overwrite: true);
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>A program's full name, as the command line names it.</summary>
    public static string Program(string folder, string name) =>
        Path.Combine(folder, name + (OperatingSystem.IsWindows() ? ".exe" : ""));
}
