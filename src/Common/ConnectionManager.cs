/*
 * Persists one connection profile as a small indented XML file under a gdPlayer folder in the
 * user's personal documents directory, and creates that folder and its Recordings subfolder on
 * demand. ConnectionSetting is the in-memory profile. SaveProfile and ReadProfile resolve a bare
 * file name against GetDocumentsPath and pass it to private writer and reader methods. The writer
 * emits one child element per setting under a vpc root. The reader starts from fixed defaults and
 * overwrites only the elements it finds with text, so a profile saved under a name can be read
 * back under the same name.
 */
using System;
using System.Xml;
using System.IO;

namespace PririTix.Common
{
    /// <summary>
    /// Value type, so a profile returned by ReadProfile is a copy; changes to it are not stored
    /// until it is passed to SaveProfile again.
    /// </summary>
    public struct ConnectionSetting
    {
        public string Host;
        public string Port;
        public string AESKey;
        public bool UseAESKey;
        public string MavlinkHost;
        public string MavlinkPort;
        public string MavlinkListenPort;
        public string MavlinkAESKey;
        public bool UseMavlinkAESKey;
        /// <summary>
        /// Saved as decimal text and read back with byte.Parse, so a stored value outside 0 to 255
        /// ends reading at that element.
        /// </summary>
        public byte MavlinkSystemID;
        public bool DrawOverlay;
        public bool DrawHUD;
        public float PilotAngle;
        public string PresetName;
        /// <summary>
        /// SaveProfile does not write this field and ReadProfile does not read it, so a profile
        /// loaded from a file always has it as false.
        /// </summary>
        public bool RecordingEnabledLocal;
    }

    public class ConnectionManager
    {
        /// <summary>
        /// Checks for the folder and creates it on every get, so callers can write into the
        /// returned path at once. The result ends with a separator, and Path.Combine then joins it
        /// with a bare file name.
        /// </summary>
        public static string GetDocumentsPath
        {
            get
            {
                string docPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + System.IO.Path.DirectorySeparatorChar + "gdPlayer" + System.IO.Path.DirectorySeparatorChar;
                if (!Directory.Exists(docPath))
                {
                    Directory.CreateDirectory(docPath);
                }
                return docPath;
            }
        }

        /// <summary>
        /// Follows the same pattern as GetDocumentsPath, one level deeper; CreateDirectory also
        /// builds the gdPlayer parent if it is missing.
        /// </summary>
        public static string GetRecordingsPath
        {
            get
            {
                string docPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + System.IO.Path.DirectorySeparatorChar + "gdPlayer" + System.IO.Path.DirectorySeparatorChar + "Recordings" + System.IO.Path.DirectorySeparatorChar;
                if (!Directory.Exists(docPath))
                {
                    Directory.CreateDirectory(docPath);
                }
                return docPath;
            }
        }

        // Save last used profile
        public static void SaveProfile(string fileName, ConnectionSetting newProfile)
        {
            SaveProfileToFile(Path.Combine(ConnectionManager.GetDocumentsPath, fileName), newProfile);
        }

        /// <summary>
        /// Reads only from the documents folder, so fileName must be the same name that was given
        /// to SaveProfile.
        /// </summary>
        public static ConnectionSetting ReadProfile(string fileName)
        {
            ConnectionSetting profile;
            ReadProfileFromFile(Path.Combine(ConnectionManager.GetDocumentsPath, fileName), out profile);
            return profile;
        }

        /// <summary>
        /// XmlWriter.Create with a path overwrites any existing file of that name.
        /// </summary>
        private static void SaveProfileToFile(string filePath, ConnectionSetting profile)
        {
            XmlWriterSettings wSettings = new XmlWriterSettings();
            wSettings.Indent = true;

            using (XmlWriter writer = XmlWriter.Create(filePath, wSettings))
            {
                writer.WriteStartElement("vpc");

                // A null or empty string becomes an element with no content, and the reader skips
                // empty elements. That field therefore reverts to its default on load; for
                // example, an empty Port comes back as 3000.
                writer.WriteElementString("ip", profile.Host);
                writer.WriteElementString("port", profile.Port);
                writer.WriteElementString("aes_key", profile.AESKey);
                // bool.ToString writes True or False, and Boolean.Parse in the reader accepts
                // both.
                writer.WriteElementString("use_aes_key", profile.UseAESKey.ToString());
                
                writer.WriteElementString("mav_host", profile.MavlinkHost);
                writer.WriteElementString("mav_port", profile.MavlinkPort);
                writer.WriteElementString("mav_listen_port", profile.MavlinkListenPort);
                writer.WriteElementString("mav_aes_key", profile.MavlinkAESKey);
                writer.WriteElementString("mav_system_id", profile.MavlinkSystemID.ToString());
                writer.WriteElementString("use_mav_aes_key", profile.UseMavlinkAESKey.ToString());
                
                writer.WriteElementString("draw_overlay", profile.DrawOverlay.ToString());
                writer.WriteElementString("draw_hud", profile.DrawHUD.ToString());
                // Written and later parsed with the current culture, so 12.5 round-trips as long
                // as the culture is the same at save and load; a comma-decimal culture writes it
                // as 12,5.
                writer.WriteElementString("pilot_angle", profile.PilotAngle.ToString());

                // A null preset name is stored as Default, which matches the reader's own default.
                writer.WriteElementString("last_preset", (profile.PresetName == null) ? "Default" : profile.PresetName);

                writer.WriteEndElement();
                writer.Flush();
            }

        }

        private static void ReadProfileFromFile(string filePath, out ConnectionSetting profile)
        {
            // Defaults are assigned before the file is read, so every setting that is missing from
            // the file, or stored as an empty element, keeps the value set here.
            profile = new ConnectionSetting();
            profile.Host = "";
            profile.Port = "3000";
            profile.AESKey = "";
            profile.MavlinkHost = "";
            profile.MavlinkPort = "14550";
            profile.MavlinkListenPort = "";
            profile.MavlinkAESKey = "";
            profile.UseAESKey = false;
            profile.UseMavlinkAESKey = false;
            profile.DrawOverlay = false;
            profile.DrawHUD = false;
            profile.PilotAngle = 0.0f;
            profile.PresetName = "Default";
            profile.MavlinkSystemID = 1;

            using (XmlReader reader = XmlReader.Create(filePath))
            {
                try
                {
                    // Element names are matched at any depth and the root name is never checked;
                    // if a name appears twice, the later value wins.
                    while (reader.Read())
                    {
                        // Self-closing elements are skipped, because they have no text node to
                        // read.
                        if (reader.IsStartElement() && !reader.IsEmptyElement)
                        {
                            if (reader.Name.Equals("ip"))
                            {
                                // Moves from the start tag to its text node, whose Value is the
                                // setting's text.
                                reader.Read();
                                profile.Host = reader.Value;
                            }
                            else if (reader.Name.Equals("port"))
                            {
                                reader.Read();
                                profile.Port = reader.Value;
                            }
                            else if (reader.Name.Equals("aes_key"))
                            {
                                reader.Read();
                                profile.AESKey = reader.Value;
                            }
                            else if (reader.Name.Equals("use_aes_key"))
                            {
                                reader.Read();
                                // A value that Boolean.Parse rejects throws into the empty catch
                                // below, which ends the whole read: settings already read keep
                                // their file values and all later ones keep their defaults. The
                                // other Parse calls behave the same way.
                                profile.UseAESKey = Boolean.Parse(reader.Value);
                            }
                            else if (reader.Name.Equals("mav_host"))
                            {
                                reader.Read();
                                profile.MavlinkHost = reader.Value;
                            }
                            else if (reader.Name.Equals("mav_port"))
                            {
                                reader.Read();
                                profile.MavlinkPort = reader.Value;
                            }
                            else if (reader.Name.Equals("mav_listen_port"))
                            {
                                reader.Read();
                                profile.MavlinkListenPort = reader.Value;
                            }
                            else if (reader.Name.Equals("mav_aes_key"))
                            {
                                reader.Read();
                                profile.MavlinkAESKey = reader.Value;
                            }
                            else if (reader.Name.Equals("mav_system_id"))
                            {
                                reader.Read();
                                profile.MavlinkSystemID = byte.Parse(reader.Value);
                            }
                            else if (reader.Name.Equals("use_mav_aes_key"))
                            {
                                reader.Read();
                                profile.UseMavlinkAESKey = Boolean.Parse(reader.Value);
                            }
                            else if (reader.Name.Equals("draw_overlay"))
                            {
                                reader.Read();
                                profile.DrawOverlay = Boolean.Parse(reader.Value);
                            }
                            else if (reader.Name.Equals("draw_hud"))
                            {
                                reader.Read();
                                profile.DrawHUD = Boolean.Parse(reader.Value);
                            }
                            else if (reader.Name.Equals("pilot_angle"))
                            {
                                reader.Read();
                                profile.PilotAngle = float.Parse(reader.Value);
                            }
                            else if (reader.Name.Equals("last_preset"))
                            {
                                reader.Read();
                                profile.PresetName = reader.Value;
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }
    }
}
