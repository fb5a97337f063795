/*
 * Saves the page state JSON and the window preferences in the user's roaming application data
 * folder. Save writes a temporary file and then swaps it in, so the previous state becomes the
 * backup. Candidates reads whichever of the state and backup files still parse and records their
 * paths. Accept uses those paths to restore the chosen copy, so it depends on an earlier
 * Candidates read and does nothing before one. Loading and saving the preferences swallow every
 * failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using FuGuiPet.Models;

namespace FuGuiPet.Services;

/// <summary>
/// 本机数据目录 %APPDATA%\FuGuiPet：窗口位置偏好与桌宠页面状态（当前副本 + 备份）。
/// </summary>
public sealed class LocalStore
{
    private readonly string _statePath;
    private readonly string _backupPath;
    private readonly string _prefsPath;
    /// <summary>
    /// Paths in the same order as the last Candidates result, so an index into that result points
    /// to its file.
    /// </summary>
    private List<string> _candidatePaths = new();

    public string DirectoryPath { get; }

    public LocalStore()
    {
        DirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FuGuiPet");
        Directory.CreateDirectory(DirectoryPath);
        _statePath = Path.Combine(DirectoryPath, "pet-state.json");
        _backupPath = _statePath + ".bak";
        _prefsPath = Path.Combine(DirectoryPath, "window-prefs.json");
    }

    /// <summary>仍能解析的状态副本：当前副本在前，备份在后。</summary>
    public List<JsonElement> Candidates
    {
        get
        {
            var candidates = new List<JsonElement>();
            var paths = new List<string>();
            foreach (var path in new[] { _statePath, _backupPath })
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    using var document = JsonDocument.Parse(File.ReadAllBytes(path));
                    // Clone keeps the element usable after the document is disposed at the end of
                    // the iteration.
                    candidates.Add(document.RootElement.Clone());
                    paths.Add(path);
                }
                catch { }
            }
            _candidatePaths = paths;
            return candidates;
        }
    }

    /// <summary>页面选中的副本若不是当前副本，就把它恢复为当前副本。</summary>
    public void Accept(int index)
    {
        // Indexes out of range and the current file itself do nothing.
        if (index < 0 || index >= _candidatePaths.Count || _candidatePaths[index] == _statePath) return;
        try
        {
            var temp = _statePath + ".tmp";
            File.Copy(_candidatePaths[index], temp, overwrite: true);
            // Copying to a temporary file first means the state file is replaced by a move instead
            // of being copied over directly.
            File.Move(temp, _statePath, overwrite: true);
        }
        catch { }
    }

    /// <summary>先写临时文件，旧副本留作备份再替换；写不了时抛出。</summary>
    public void Save(JsonElement payload)
    {
        var temp = _statePath + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(payload));
        if (File.Exists(_statePath))
            File.Replace(temp, _statePath, _backupPath, ignoreMetadataErrors: true);
        else
            File.Move(temp, _statePath);
    }

    public WindowPrefs LoadWindowPrefs()
    {
        try
        {
            // A missing, unreadable or malformed file, or a JSON null, gives empty preferences.
            return JsonSerializer.Deserialize<WindowPrefs>(File.ReadAllText(_prefsPath)) ?? new WindowPrefs();
        }
        catch
        {
            return new WindowPrefs();
        }
    }

    public void SaveWindowPrefs(WindowPrefs prefs)
    {
        try
        {
            File.WriteAllText(_prefsPath, JsonSerializer.Serialize(prefs));
        }
        catch { }
    }
}
