/*
 * Plain data types held in public fields: tool settings, rows for sources and scenes, per-field
 * change records, and a backup that keeps the settings from before a change together with its
 * source and added-source changes. PreparedChange carries a JSON string alongside that backup and
 * the settings. The lists in ToolSettings, SourceChange and ChangeBackup start out empty rather
 * than null, so callers can append to them right away.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace VeltaNo.StudioTool
{
    public class SourceRef
    {
        public string SceneId;
        public string EntryId;
        public string Marker;
        public string UrlHash;
    }

    public class SourceRow
    {
        public string SceneId;
        public string EntryId;
        public string SceneName;
        public string Name;
        public string DisplayUrl;
        public string Marker;
        public string LinkStatus;
        public string UrlHash;
        public int Width;
        public int Height;
        public bool Custom;
        public bool Supported;
        public bool Visible;
        /// <summary>
        /// Key joins the scene id and entry id with a slash, so SceneId "s1" and EntryId "e2" give
        /// "s1/e2". A null part becomes empty text, so a null SceneId gives "/e2".
        /// </summary>
        public string Key { get { return SceneId + "/" + EntryId; } }
    }

    public class ToolSettings
    {
        /// <summary>
        /// A new ToolSettings starts with Version 1, Watch on, ControlPort 0 and an empty Sources
        /// list.
        /// </summary>
        public int Version = 1;
        public bool Watch = true;
        public int ControlPort;
        public List<SourceRef> Sources = new List<SourceRef>();
    }

    public class FieldChange
    {
        public string Field;
        public bool Existed;
        public object Before;
        public object After;
    }

    public class SourceChange
    {
        public string SceneId;
        public string EntryId;
        public string UrlHash;
        public List<FieldChange> Fields = new List<FieldChange>();
    }

    public class ChangeBackup
    {
        /// <summary>
        /// Each new backup starts with this fixed Kind label unless a caller replaces it.
        /// </summary>
        public string Kind = "VeltaNo-StudioTool-v1";
        public string ConfigPath;
        public string CreatedUtc;
        public ToolSettings BeforeSettings;
        public List<SourceChange> Sources = new List<SourceChange>();
        public List<AddedSourceChange> AddedSources = new List<AddedSourceChange>();
    }

    public class PreparedChange
    {
        public string Json;
        public ChangeBackup Backup;
        public ToolSettings Settings;
    }

    public class AddedSourceChange
    {
        public string SceneId;
        public string EntryId;
        public string Orientation;
        public Dictionary<string, object> Expected;
        public bool CreatedOrientation;
    }

    public class SceneRow
    {
        public string Id;
        public string Name;
        public string Orientation;
        public double Width;
        public double Height;
        /// <summary>
        /// The add dialog's scene box shows this text.
        /// </summary>
        public override string ToString() { return Name; }
    }

    public class LiveSnapshot
    {
        /// <summary>
        /// Rows and Scenes have no initializer, so they stay null until they are assigned, unlike
        /// the lists in the other types.
        /// </summary>
        public List<SourceRow> Rows;
        public List<SceneRow> Scenes;
        public string CurrentScene;
    }
}
