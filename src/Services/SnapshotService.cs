/*
 * Saves any object as indented JSON in a snapshots folder, lists those files and reads them back.
 * Every public method except LoadSnapshot goes through GetSnapshotFolder, which creates the folder
 * under the given base path or, when that is null, under the application's base directory.
 * CreateJsonSnapshot writes the file, then prunes the folder down to keepMax files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DersProgrami.Services;

/// <summary>
/// ListSnapshots fills Label with the file name, extension included, not with the label given at
/// creation.
/// </summary>
public sealed class SnapshotMetadata
{
    public string FilePath { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public string Label { get; set; } = string.Empty;
}

public static class SnapshotService
{
    public static string GetSnapshotFolder(string? basePath)
    {
        var root = basePath ?? AppDomain.CurrentDomain.BaseDirectory;
        var folder = Path.Combine(root, "snapshots");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static SnapshotMetadata CreateJsonSnapshot(string? basePath, string label, object data, int keepMax = 96)
    {
        var folder = GetSnapshotFolder(basePath);
        var safe = Sanitize(label);
        // Local time in yyyyMMdd_HHmmss form leads the file name, so names sort by creation order
        // to the second.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var file = Path.Combine(folder, $"{stamp}_{safe}.json");

        var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(file, json, System.Text.Encoding.UTF8);
        // Pruning runs after the write, so the new file counts toward keepMax.
        Prune(folder, keepMax);

        LoggingService.Info("Snapshot created: {Path}", file);
        return new SnapshotMetadata
        {
            FilePath = file,
            Timestamp = DateTime.Now,
            Label = label
        };
    }

    public static List<SnapshotMetadata> ListSnapshots(string? basePath)
    {
        var folder = GetSnapshotFolder(basePath);
        var files = Directory.GetFiles(folder, "*.json", SearchOption.TopDirectoryOnly)
            .Select(path =>
            {
                var info = new FileInfo(path);
                return new SnapshotMetadata
                {
                    FilePath = path,
                    Timestamp = info.CreationTime,
                    Label = info.Name
                };
            })
            .OrderByDescending(x => x.Timestamp)
            .ToList();

        return files;
    }

    public static T? LoadSnapshot<T>(string filePath)
    {
        var json = File.ReadAllText(filePath, System.Text.Encoding.UTF8);
        return JsonSerializer.Deserialize<T>(json);
    }

    private static void Prune(string folder, int keepMax)
    {
        // Zero or a negative keepMax turns pruning off.
        if (keepMax <= 0)
        {
            return;
        }

        var files = Directory.GetFiles(folder, "*.json", SearchOption.TopDirectoryOnly)
            .Select(path => new FileInfo(path))
            .OrderByDescending(f => f.CreationTimeUtc)
            .ToList();

        // Files are sorted newest first by creation time, and every file from index keepMax on is
        // deleted: with keepMax 96 and 100 files, the four oldest go. A delete that throws is
        // skipped, and the remaining files are still tried.
        for (var i = keepMax; i < files.Count; i++)
        {
            try
            {
                files[i].Delete();
            }
            catch
            {
            }
        }
    }

    private static string Sanitize(string? value)
    {
        // A blank label becomes "snapshot". Otherwise each invalid file-name character and each
        // space in the trimmed text becomes an underscore, so "Hafta 1/A" gives "Hafta_1_A".
        var text = string.IsNullOrWhiteSpace(value) ? "snapshot" : value.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            text = text.Replace(c, '_');
        }

        return text.Replace(' ', '_');
    }
}
