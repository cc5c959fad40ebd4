/*
 * Reads and writes whole JSON files using the web defaults (camelCase names and case-insensitive
 * property matching on read). Both write methods create the target folder first.
 */
using System.Text.Json;

namespace Toolbox.Core;

public static class LocalJson
{
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A file holding the JSON literal null deserializes to null and is reported as
    /// InvalidDataException.
    /// </summary>
    public static T Read<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Options)
        ?? throw new InvalidDataException(Path.GetFileName(path) + " holds no data.");

    public static void Write<T>(string path, T value) => File.WriteAllBytes(Prepare(path), JsonSerializer.SerializeToUtf8Bytes(value, Options));

    public static Task WriteAsync<T>(string path, T value) => File.WriteAllBytesAsync(Prepare(path), JsonSerializer.SerializeToUtf8Bytes(value, Options));

    private static string Prepare(string path)
    {
        // GetFullPath lets a bare file name resolve to the current directory, so the directory
        // name is not null.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        return path;
    }
}
