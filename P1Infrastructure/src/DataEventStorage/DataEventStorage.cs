/*
 * Loads the settings document once at construction, falling back to the backup copy or else to an
 * empty object. AddGroup must run for a group before RegisterDataEvent uses it, or registration
 * throws. Registering pushes any stored value into the event and subscribes this storage, using
 * the registration's index as the client id. Each later change reaches HandleDataEvent, which
 * writes that value into the document and rewrites the whole file through a temp file. One lock
 * guards the document and the registration list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using P1Infrastructure.DataEvents;
using P1Infrastructure.Logging;

namespace P1Infrastructure.DataEventStorage
{
    /// <summary>
    /// Keeps registered data events in the JSON file configFolder/fileName.json, grouped as
    /// { group: { "Description", "UserVisible", "Values": { key: value } } }. A registered event takes
    /// its stored value at once and every later change is written back. Values of keys that are not
    /// registered in this run are kept in the file.
    /// </summary>
    public class DataEventStorage : IDataEventHandler
    {
        private readonly object _lock = new object();
        private readonly string _filePath;
        private readonly string _backupFolder;
        private readonly string _fileName;
        private readonly JsonObject _document;
        /// <summary>
        /// An entry's index is the client id given to Subscribe. Entries are only ever appended, so
        /// the indexes stay valid.
        /// </summary>
        private readonly List<(DataEventBase DataEvent, string Key, string Group)> _registrations = new List<(DataEventBase, string, string)>();

        /// <summary>
        /// Unless this is the first run, a missing or unreadable settings file is replaced by the
        /// backup copy.
        /// </summary>
        public DataEventStorage(bool firstTimeRun, string configFolder, string backupFolder, string fileName)
        {
            _filePath = Path.Combine(configFolder, fileName + ".json");
            _backupFolder = backupFolder;
            _fileName = fileName;
            // Created here so that Save can write its temp file into the folder.
            Directory.CreateDirectory(configFolder);

            _document = Read(_filePath);
            // On a first run the file is expected to be missing, so the backup is not consulted.
            if (_document == null && !firstTimeRun)
            {
                _document = Read(Path.Combine(backupFolder, fileName + ".json"));
                if (_document != null)
                {
                    Logger.LogWarning("Settings {0} restored from backup", _filePath);
                }
            }
            // When neither file is usable the document starts empty, and the first save writes
            // only the groups and values from this run.
            _document ??= new JsonObject();
        }

        public void AddGroup(string name, string description, bool userVisible = false)
        {
            lock (_lock)
            {
                // A value at this name that is not an object is replaced with a new empty group.
                if (_document[name] is not JsonObject group)
                {
                    group = new JsonObject();
                    _document[name] = group;
                }
                group["Description"] = description;
                group["UserVisible"] = userVisible;
                // An existing Values object is kept, so stored settings survive when a group is
                // added again, while Description and UserVisible are overwritten on each call.
                if (group["Values"] is not JsonObject)
                {
                    group["Values"] = new JsonObject();
                }
            }
        }

        public void RegisterDataEvent(DataEventBase dataEvent, string key, string group)
        {
            JsonNode stored;
            int clientId;
            lock (_lock)
            {
                if (_document[group]?["Values"] is not JsonObject values)
                {
                    throw new ArgumentException($"Settings group \"{group}\" was not added", nameof(group));
                }
                // A missing key, or a JSON null value, leaves stored null, and the event then
                // keeps its current value.
                values.TryGetPropertyValue(key, out stored);
                _registrations.Add((dataEvent, key, group));
                // Client ids count up from 0, so the third registration gets id 2. Registering the
                // same event twice adds two entries and two subscriptions.
                clientId = _registrations.Count - 1;
            }
            // Loading happens before Subscribe, so setting the stored value does not call back
            // into this storage and cause a save.
            if (stored != null)
            {
                try
                {
                    dataEvent.FromJson(stored);
                }
                catch (Exception ex) when (ex is JsonException || ex is NotSupportedException || ex is InvalidOperationException)
                {
                    // The event keeps its previous value. The unreadable value stays in the file
                    // until the event changes and overwrites it.
                    Logger.LogWarning("Setting {0}/{1} in {2} could not be read: {3}", group, key, _filePath, ex.Message);
                }
            }
            dataEvent.Subscribe(this, clientId);
        }

        void IDataEventHandler.HandleDataEvent(int clientId, DataEventBase dataEvent)
        {
            lock (_lock)
            {
                var registration = _registrations[clientId];
                // Every change rewrites the whole file.
                _document[registration.Group]["Values"][registration.Key] = registration.DataEvent.ToJson();
                try
                {
                    // On a write failure the change stays in memory, and the next successful save
                    // writes it to the file.
                    Save();
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Logger.LogWarning("Settings file {0} could not be written: {1}", _filePath, ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes the current values and copies the file to backupFolder/fileName.json; with
        /// keepDatedCopy a copy named with the date and time is kept as well.
        /// </summary>
        public void CreateBackup(bool keepDatedCopy = false)
        {
            lock (_lock)
            {
                foreach (var registration in _registrations)
                {
                    // Refreshes every registered value, so the backup matches the current state
                    // even if an earlier save failed.
                    _document[registration.Group]["Values"][registration.Key] = registration.DataEvent.ToJson();
                }
                // Failures while saving or copying are not caught here and reach the caller.
                Save();
                Directory.CreateDirectory(_backupFolder);
                File.Copy(_filePath, Path.Combine(_backupFolder, _fileName + ".json"), true);
                if (keepDatedCopy)
                {
                    // The name carries the date and time to the second, and overwrite is allowed,
                    // so two backups within the same second replace each other.
                    File.Copy(_filePath, Path.Combine(_backupFolder, $"{_fileName} {DateTime.Now:yyyy-MM-dd HH.mm.ss}.json"), true);
                }
            }
        }

        private void Save()
        {
            var tempPath = _filePath + ".tmp";
            // Writing to a temp file first means a failed write leaves the existing settings file
            // untouched. The move then replaces the file in one step.
            File.WriteAllText(tempPath, _document.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tempPath, _filePath, true);
        }

        private static JsonObject Read(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                // Valid JSON that is not an object, such as an array, is treated the same as a
                // missing file.
                return JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException)
            {
                Logger.LogWarning("Settings file {0} could not be read: {1}", path, ex.Message);
                return null;
            }
        }
    }
}
