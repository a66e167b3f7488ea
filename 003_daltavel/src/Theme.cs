/*
 * Reads named themes from an XML file next to the running assembly, picks one by the configured
 * name, and adjusts fonts on a control tree. Init clears the theme table, finds the assembly
 * directory and calls loadXml. loadXml builds one ThemeConfig per child of THEMES, getting its
 * images through loadImage. Init then sets UsedTheme, falling back to an empty ThemeConfig with
 * null images when the name is unknown.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Reflection;

using veltanex;

namespace daltavel
{
    internal class ThemeConfig
    {
        public string name;
        public Image picLeft;
        public Image picRight;
        public Image picBackground;
    }

    internal static class Theme
    {
        private static string ThemeFile = "veltanex-theme.xml";
        private static string DefaultTheme = "elvolia";
        /// <summary>
        /// Keyed by each theme's name attribute and rebuilt on every Init call.
        /// </summary>
        private static Dictionary<string, ThemeConfig> Themes;

        public static ThemeConfig UsedTheme { get; private set; }

        public static void Init(VeltanexConfig config)
        {
            Themes = new Dictionary<string, ThemeConfig>();
            string theme = config.GuiTheme;

            if (theme.Equals("")) {
                theme = DefaultTheme;
            }

            // --- check for values loaded from XML
            string xmlfile = string.Empty;
			try {
			    // CodeBase is a URI, and LocalPath turns it into a file path. If this fails,
			    // xmlfile stays empty and the lookup becomes "\" plus ThemeFile.
			    string path = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
			    xmlfile = Path.GetDirectoryName(path);

			} catch { /* ignored */ }

			// A parse error is logged, and themes added before the error remain usable.
			try {
			    loadXml(xmlfile);

			} catch(Exception ex) {
                Logging.Error("Unable to parse Theme-XML: "+ThemeFile, ex);
			}

            // --- load the used theme
            if (Themes.ContainsKey(theme)) {
                UsedTheme = Themes[theme];


            } else {
                UsedTheme = new ThemeConfig();
            }
        }

        private static void loadXml(string path)
        {
            // A missing file leaves Themes empty, so Init falls back to an empty theme.
            if(!File.Exists(path+@"\"+ThemeFile)) {
            	return;
            }

	        XmlDocument doc = new XmlDocument();
            // A null resolver stops the XmlDocument from fetching external resources such as DTDs.
            doc.XmlResolver = null;
            doc.Load(path+@"\"+ThemeFile);
            XmlNode xml = doc.SelectSingleNode("/THEMES");

            // In the test environment only the image paths move into the Resources subfolder; the
            // XML itself was already read from the assembly directory.
            if (Veltanex.IsTestEnv()) {
            	path += "\\Resources";
            }

            foreach (XmlNode node in xml.ChildNodes) {
            	ThemeConfig theme = new ThemeConfig();
            	// A node without a name attribute throws here. A duplicate name throws at Add, and
            	// either error stops the loop for all later nodes.
            	theme.name = node.Attributes["name"].Value;

                foreach (XmlNode child in node.ChildNodes) {
                    Logging.Debug(child.Name+": "+path+@"\"+child.InnerText);
                    // Other element names are ignored, and InnerText is taken as a path relative
                    // to the directory.
                    switch (child.Name) {
                        case "PICLEFT":
                            theme.picLeft       = loadImage(path+@"\"+child.InnerText);
                            break;
                        case "PICRIGHT":
                            theme.picRight      = loadImage(path+@"\"+child.InnerText);
                            break;
                        case "PICBACKGROUND":
                            theme.picBackground = loadImage(path+@"\"+child.InnerText);
                            break;
                        default:
                            break;
                    }
                }

                Logging.Debug("Adding Theme: "+theme.name);
                Themes.Add(theme.name, theme);
        	}
        }

        private static Image loadImage(string filename)
        {
            // Returning null instead of throwing lets the rest of the theme load.
            if (!File.Exists(filename)) {
            	Logging.Error("Imagefile does not exist: "+filename);
            	return null;
            }

            try {
                return Image.FromFile(filename);
            } catch (Exception ex) {
                Logging.Error(string.Format("Error loading imagefile: '{0}'", filename), ex);
                return null;
            }
        }

        public static void AdjustFont(Control ctrl)
        {
            // Only a direct subclass of Form gets the caption font; every other control gets the
            // menu font. Size, style and unit are kept, and the method recurses into child
            // controls.
            if(ctrl.GetType().BaseType == typeof(Form))
                ctrl.Font = new Font(SystemFonts.CaptionFont.FontFamily, ctrl.Font.Size, ctrl.Font.Style, ctrl.Font.Unit);
            else
                ctrl.Font = new Font(SystemFonts.MenuFont.FontFamily, ctrl.Font.Size, ctrl.Font.Style, ctrl.Font.Unit);

            foreach (Control child in ctrl.Controls)
                AdjustFont(child);
        }
    }
}
