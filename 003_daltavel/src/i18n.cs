/*
 * Translates UI strings into German or English, checking the culture's resource class first and
 * then tables parsed from an embedded resource, and falls back to the key itself. The static
 * constructor fills both tables and reads the culture once, so later culture changes are not seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Resources;
using System.Text.RegularExpressions;
using System.Net;
using System.Windows.Forms;

using veltanex;

namespace daltavel
{
	public static class i18n
	{
		private static Dictionary<String,String> enBabel;
		private static Dictionary<String,String> deBabel;
		private static String culture;

		static i18n() {
			enBabel = new Dictionary<String,String>();
			deBabel = new Dictionary<String,String>();
			culture = "";
			String s = Properties.Resources.veltanex_babel;
			// Example: "babel.Save.babel.de = Speichern" gives key "Save", because the optional
			// ".babel" suffix is dropped; later duplicate keys overwrite earlier ones.
			MatchCollection dm = Regex.Matches(s, "(babel|struct|type)\\.(?<name>.*?)(\\.babel)?\\.de = (?<val>[^\r\n]*)");
			MatchCollection em = Regex.Matches(s, "(babel|struct|type)\\.(?<name>.*?)(\\.babel)?\\.en = (?<val>[^\r\n]*)");
			foreach(Match m in dm)
				deBabel[m.Groups["name"].Value] = WebUtility.HtmlDecode(m.Groups["val"].Value);
			foreach(Match m in em)
				enBabel[m.Groups["name"].Value] = WebUtility.HtmlDecode(m.Groups["val"].Value);
			culture = Veltanex.Culture();
		}

		public static String T_explicit(String s) {
			try {
				// Any culture other than "de" uses English.
				if (culture == "de") {
					String result = Resources_de_DE.ResourceManager.GetString(s);
					if (result == null)
						if (! deBabel.TryGetValue(s, out result))
							return null;
					return result;
				} else {
					String result = Resources_en_EN.ResourceManager.GetString(s);
					if (result == null)
						if (! enBabel.TryGetValue(s, out result))
							return null;
					return result;
				}
			} catch (Exception e) {
				Logging.Error("Caught exception while translating", e);
				return null;
			}
		}

		public static String T(String s, params Object[] args) {
			Logging.Debug("Translating: " + s);
			String result = T_explicit(s);
			// An empty translation counts as missing.
			if(result == null || result.Equals(""))
				return s;
			Logging.Debug("Tranlated to: " + result);
			// With no arguments, formatting is skipped, so braces in the text stay literal.
			if(! args.Any())
				return result;
			return String.Format(result, args);
		}

		public static void setHelp(HelpProvider help, List<Control> list) {
			list.ForEach(delegate(Control s) {
				Logging.Debug("Setting Help for " + s.Name.ToString());
				// For control "saveButton" the key is "saveButtonHelp"; if it is untranslated,
				// that key becomes the help text.
				help.SetHelpString(s, T(s.Name.ToString() + "Help"));
				help.SetHelpKeyword(s, s.Name.ToString());
			});
		}

		public static Type[] GetResourceClasses() {
			return new Type[] { typeof(Resources_de_DE), typeof(Resources_en_EN) };
		}
	}
}
