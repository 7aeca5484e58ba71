// Stand-in for the language server of the localisation SDK (host api.localisation.example): the languages of an application
// with their last and approved versions, and a version's strings as ResX; tests (or the Player) publish the versions.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Server
{
	public class LanguageService : Service
	{
		class Language
		{
			public readonly SortedDictionary<int, Dictionary<string, string>> Versions = new SortedDictionary<int, Dictionary<string, string>>();
			public int Approved;
		}

		/// <summary>The languages of each application, by language code.</summary>
		readonly Dictionary<string, Dictionary<string, Language>> applications = new Dictionary<string, Dictionary<string, Language>>();

		public override string[] Hosts { get { return new[] { "api.localisation.example" }; } }

		/// <summary>Stores a version of a language's strings; an approved version is the one release builds download.</summary>
		public void Publish(string application, string languageCode, int version, IDictionary<string, string> strings, bool approved)
		{
			Dictionary<string, Language> languages;
			if (!applications.TryGetValue(application, out languages)) applications[application] = languages = new Dictionary<string, Language>();
			Language language;
			if (!languages.TryGetValue(languageCode, out language)) languages[languageCode] = language = new Language();
			language.Versions[version] = new Dictionary<string, string>(strings);
			if (approved && version > language.Approved) language.Approved = version;
		}

		/// <summary>
		/// Localisation/lang/available/{app}: the languages; Localisation/app/{app}/{code}: the approved version and
		/// Localisation/app/last/{app}/{code}: the last one, as ResX, or "ok" when ?version= already names it.
		/// </summary>
		public override void Handle(Exchange x)
		{
			string[] parts = x.Path.Split('/');
			Dictionary<string, Language> languages;
			if (parts.Length < 4 || parts[0] != "Localisation") {
				Fail(x, 404, "Unknown request " + x.Path);
			} else if (parts[1] == "lang" && parts[2] == "available" && parts.Length == 4) {
				var entity = new JsonArray();
				if (applications.TryGetValue(parts[3], out languages)) {
					foreach (var pair in languages)
						entity.Add(new JsonObject { ["language"] = pair.Key, ["lastVersion"] = pair.Value.Versions.Keys.Last(), ["approvedVersion"] = pair.Value.Approved });
				}
				x.Answer(200, new JsonObject { ["status"] = 200, ["entity"] = entity }.ToJsonString());
			} else if (parts[1] == "app") {
				bool last = parts[2] == "last" && parts.Length == 5;
				string application = parts[last ? 3 : 2], code = parts[last ? 4 : 3];
				Language language;
				if (!applications.TryGetValue(application, out languages) || !languages.TryGetValue(code, out language)) {
					Fail(x, 404, "No language " + code + " for application " + application);
					return;
				}
				int version = last ? language.Versions.Keys.Last() : language.Approved;
				if (version == 0) {
					Fail(x, 404, "No approved version of language " + code);
				} else if (x.Param("version") != null && int.Parse(x.Param("version")) >= version) {
					x.ContentType = "text/plain";
					x.Answer(200, "ok");
				} else {
					var root = new XElement("root", language.Versions[version].Select(pair =>
						new XElement("data", new XAttribute("name", pair.Key), new XAttribute(XNamespace.Xml + "space", "preserve"), new XElement("value", pair.Value))));
					x.ContentType = "text/xml";
					x.Answer(200, root.ToString());
				}
			} else {
				Fail(x, 404, "Unknown request " + x.Path);
			}
		}

		static void Fail(Exchange x, int status, string exception)
		{
			x.Answer(status, new JsonObject { ["status"] = status, ["exception"] = exception }.ToJsonString());
		}
	}
}
