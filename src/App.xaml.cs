/*
 * Keeps the window position and size, the last folders and the option flags as one shared Settings
 * object, and stores it as XML next to the entry assembly. Instance creates a default object on
 * first use. ReadConfig returns a separately deserialized object and does not replace Instance, so
 * the caller must assign the result itself. WriteConfig renames any existing file to the .old path
 * and then serializes Instance.
 */
using System;
using System.Reflection;
using System.Windows;

using System.Text;

using System.Xml.Serialization;
using System.IO;

/// <summary>
/// App.xaml の相互作用ロジック
/// </summary>
namespace AITagChecker
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
        }
    }

    [Serializable]
    public class Settings
    {
        [NonSerialized]
        private static Settings _instance = null;

        public string Version { get; set; } = string.Empty;
        private double _posx;
        private double _posy;
        private double _w;
        private double _h;
        public string LastDirectoryCheck;
        public string LastDirectoryMoveTo;
        public bool IsWindowMaximized;

        public bool IsUseDefaultTag;
        public bool IsSaveParameters;
        public bool IsCheckSubFolder;


        /// <summary>
        /// XmlSerializer writes only public members, so the private backing fields reach the XML
        /// through these four properties.
        /// </summary>
        public double MainPosX
        {
            get => _posx;
            set => _posx = value;
        }

        public double MainPosY
        {
            get => _posy;
            set => _posy = value;
        }

        public double MainWidth
        {
            get => _w;
            set => _w = value;
        }

        public double MainHeight
        {
            get => _h;
            set => _h = value;
        }

        /// <summary>
        /// XmlSerializer runs this constructor before it assigns the elements it reads, so any
        /// element missing from the file keeps these defaults; for example, a file without
        /// MainWidth leaves it at 1024.
        /// </summary>
        public Settings()
        {
            _posx = _posy = 8;
            _w = 1024;
            _h = 640;
            LastDirectoryCheck = string.Empty;
            LastDirectoryMoveTo = string.Empty;
            IsWindowMaximized = false;
            IsUseDefaultTag = true;
            IsSaveParameters = false;
        }

        [XmlIgnore]
        public static Settings Instance
        {
            // Creates a default object on first read if nothing has been assigned.
            get
            {
                _instance ??= new Settings();
                return _instance;
            }

            set => _instance = value;
        }

        /// <summary>
        /// Replaces the entry assembly's extension, so AITagChecker.exe gives AITagChecker.xml in
        /// the same folder.
        /// </summary>
        public static string GetConfigFilePath()
        {
            return Path.ChangeExtension(Assembly.GetEntryAssembly().Location, ".xml");
        }

        public static string GetOldConfigFilePath()
        {
            return Path.ChangeExtension(Assembly.GetEntryAssembly().Location, ".old");
        }

        public static string GetBakConfigFilePath(int i)
        {
            return Path.ChangeExtension(Assembly.GetEntryAssembly().Location, ".old" + i);
        }

        /// <summary>
        /// Returns null rather than throwing when the file is absent, when its XML does not fit
        /// Settings (Deserialize reports that as InvalidOperationException), or on any other
        /// failure, so callers must fall back to defaults.
        /// </summary>
        public static Settings ReadConfig()
        {
            string fPath = GetConfigFilePath();
            try
            {
                if(!File.Exists(fPath))
                {
                    return null;
                }
                using(var reader = new StreamReader(fPath, new UTF8Encoding(false)))
                {
                    var x = new XmlSerializer(typeof(Settings));
                    try
                    {
                        return (Settings)x.Deserialize(reader);
                    }
                    catch(InvalidOperationException)
                    {
                        return null;
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        public static bool WriteConfig()
        {
            string fPath = GetConfigFilePath();
            try
            {
                // Keeps one previous copy; an older .old file is deleted first because File.Move
                // fails when its target exists.
                if(File.Exists(fPath))
                {
                    string oPath = GetOldConfigFilePath();
                    if(File.Exists(oPath))
                    {
                        File.Delete(oPath);
                    }
                    File.Move(fPath, oPath);
                }
                // The old file has just been moved away, so OpenWrite, which does not truncate,
                // starts from an empty file.
                using(var stream = File.OpenWrite(fPath))
                {
                    using(var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                    {
                        var x = new XmlSerializer(typeof(Settings));
                        x.Serialize(writer, Instance);
                        return true;
                    }
                }
            }
            catch(UnauthorizedAccessException)
            {
            }
            // Reached only after an UnauthorizedAccessException; any other exception reaches the
            // caller.
            return false;
        }
    }

}
