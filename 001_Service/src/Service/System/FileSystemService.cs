/*
 * Finds files by climbing up from a starting directory, reads and writes text or bytes at the
 * first match it finds, and converts objects to and from camel-case JSON and YAML. ReadYaml,
 * ReadJson, WriteJson and WriteYaml chain that lookup with the encoders and parsers. As a result,
 * a file that is never found gives null or default when reading, and no write when the existence
 * check is on. The class holds no state, and serializer options are built anew on each call.
 */
using App.Service.Converters;
using System.Text.Json;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace App.Service.System;

public class FileSystemService
{
    public FileSystemService()
    {
    }

    /// <summary>
    /// Alternates between the current directory and its "data" subfolder while climbing. For dir
    /// "/a/b" and file "x" it checks /a/b/x, /a/b/data/x, /a/x, /a/data/x, /x and /data/x, and
    /// returns null once climbing past the root yields null.
    /// </summary>
    public string FindFile(string dir, string file)
    {
        var normalizedFile = NormalizePath(file);
        string fullPath = Path.Combine(dir, normalizedFile);
        bool searchData = true;
        while (!File.Exists(fullPath))
        {
            if (searchData) dir = Path.Combine(dir, "data");
            else dir = Path.GetDirectoryName(Path.GetDirectoryName(dir)!);

            if (dir == null) return null;
            fullPath = Path.Combine(dir, normalizedFile);

            searchData = !searchData;
        }

        return fullPath;
    }

    /// <summary>
    /// Removes just one leading "./" or ".\" so the name joins cleanly in Path.Combine; any other
    /// form is returned unchanged.
    /// </summary>
    private static string NormalizePath(string path)
    {
        if (string.IsNullOrEmpty(path))
            return path;

        // 处理路径开头的 ./ 或 .\ 
        if (path.StartsWith("./")) return path[2..];
        if (path.StartsWith(".\\")) return path[2..];

        return path;
    }

    /// <summary>
    /// Keeps the file name fixed and retries it in each ancestor directory, such as /a/b/c.txt,
    /// then /a/c.txt, then /c.txt. Returns null when none exists.
    /// </summary>
    public async Task<string> ReadFile(string path)
    {
        string original = Path.GetDirectoryName(path);
        string file = Path.GetFileName(path);

        while (!File.Exists(path))
        {
            original = Path.GetDirectoryName(original);
            if (original == null) return null;
            path = Path.Combine(original, file);
        }

        return await File.ReadAllTextAsync(path);
    }

    /// <summary>
    /// With checkExists, the content goes to the nearest existing file of that name in the path's
    /// directory or its ancestors, and nothing is written when none exists. Without it, the file is
    /// written at the given path, replacing or creating it.
    /// </summary>
    public async Task WriteFile(string path, string content, bool checkExists = true)
    {
        if (checkExists && !File.Exists(path))
        {
            string original = Path.GetDirectoryName(path);
            string file = Path.GetFileName(path);

            while (!File.Exists(path))
            {
                original = Path.GetDirectoryName(original);
                if (original == null) return;
                path = Path.Combine(original, file);
            }
        }

        await File.WriteAllTextAsync(path, content);
    }

    /// <summary>
    /// Uses the same ancestor search as ReadFile but returns the raw bytes.
    /// </summary>
    public async Task<byte[]> ReadFileByBytes(string path)
    {
        string original = Path.GetDirectoryName(path);
        string file = Path.GetFileName(path);

        while (!File.Exists(path))
        {
            original = Path.GetDirectoryName(original);
            if (original == null) return null;
            path = Path.Combine(original, file);
        }

        return await File.ReadAllBytesAsync(path);
    }

    public string EncodeJson<T>(T data)
    {
        // Null data gives null, which WriteJson uses to skip writing.
        if (data == null) return null;

        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        return JsonSerializer.Serialize(data, jsonOptions);
    }

    public T ParseJson<T>(string json)
    {
        // Null text, as from a failed ReadFile lookup, gives default of T without calling the
        // serializer.
        if (json == null) return default;

        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        return JsonSerializer.Deserialize<T>(json, jsonOptions);
    }

    public string EncodeYaml<T>(T data)
    {
        if (data == null) return null;
        
        ISerializer serializer = new SerializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .WithTypeConverter(new AttributeBasedTypeConverter())
            .Build();
        return serializer.Serialize(data);
    }

    public T ParseYaml<T>(string yaml)
    {
        if (yaml == null) return default;

        try
        {
            IDeserializer deserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .WithTypeConverter(new AttributeBasedTypeConverter())
                .IgnoreUnmatchedProperties()
                .Build();
            return deserializer.Deserialize<T>(yaml);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Warning: Failed to parse YAML completely, attempting partial deserialization. Error: {ex.Message}");

            // 尝试部分反序列化
            try
            {
                IDeserializer relaxDeserializer = new DeserializerBuilder()
                    .WithNamingConvention(CamelCaseNamingConvention.Instance)
                    .WithTypeConverter(new AttributeBasedTypeConverter())
                    .IgnoreUnmatchedProperties()
                    .Build();
                return relaxDeserializer.Deserialize<T>(yaml);
            }
            catch
            {
                Console.WriteLine($"Error: Could not parse YAML at all, returning default value for type {typeof(T).Name}");
                return default;
            }
        }
    }

    public async Task<T> ReadYaml<T>(string path)
    {
        var yaml = await ReadFile(path);
        return ParseYaml<T>(yaml);
    }

    public async Task<T> ReadJson<T>(string path)
    {
        var json = await ReadFile(path);
        return ParseJson<T>(json);
    }

    public async Task WriteJson<T>(string path, T data, bool checkExists = true)
    {
        var json = EncodeJson(data);
        if (json != null) await WriteFile(path, json, checkExists);
    }

    public async Task WriteYaml<T>(string path, T data, bool checkExists = true)
    {
        var yaml = EncodeYaml(data);
        if (yaml != null) await WriteFile(path, yaml, checkExists);
    }
}
