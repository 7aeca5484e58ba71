/*
 * Shows the build version on this object's UILabel and, on the "showChangelog" event, toggles a
 * changelog list built from JSON text assets. currentVersion holds one JSON version record.
 * archiveVersions holds one JSON record per line. The nested Change, User and Version classes
 * model a record: a deploy.major.minor number and, under each key, a list of change texts,
 * convertible back to dictionaries and JSON. Start fills cVersion and versionString, which
 * ToggleList relies on later.
 */
using UnityEngine;
using System.Text;
using System.Collections.Generic;
using JsonFx.Json;
using Garravel;

public class BuildVersion : MonoBehaviour {
	
	public TextAsset currentVersion;
	public TextAsset archiveVersions;
	
	public GameObject versionsList;
	public UITextList versionsListLabel;
	
	public GameObject buttonCopyCurrent;
	public GameObject buttonCopyVisible;
	public GameObject buttonCopyAll;

	/// <summary>
	/// Rebuilt each time the list opens; holds the text that CopyAll puts on the clipboard.
	/// </summary>
	private StringBuilder allVersionsString;
	private string versionNumber = string.Empty;
	private string versionString = string.Empty;
	
	void Start () {
		if (currentVersion) { 
			var cDict = JsonReader.Deserialize(currentVersion.text) as Dictionary<string,object>;
			Version c = new Version(cDict);
			// cVersion keeps the current asset's record even when the label falls back to an
			// archive record.
			cVersion = c;
			
			// When the current record lists no changes, the first archive line is shown instead;
			// for an archive line with deploy 1, major 4, minor 2, the label reads "v 1.4.2".
			if (!c.anyChanges) {
				string line0 = archiveVersions.text.Split ('\n')[0];
				var dict = JsonReader.Deserialize(line0) as Dictionary<string,object>;
				c = new Version(dict);
			}
			
			UILabel label = this.gameObject.SafeComponent<UILabel>();
			versionNumber = "v " + c.deploy + "." + c.major + "." + c.minor;
			label.text = versionNumber;
			
			// Taken from the record actually displayed, which may be the archive fallback.
			versionString = c.ToString();
		}
	}
	
	void OnEnable () {
		EvtBase<EvtDelegate>.Register("showChangelog", ToggleList);
	}
	
	void OnDisable () {
		EvtBase<EvtDelegate>.Unregister("showChangelog", ToggleList);
	}
	
	public string getVersion {
		get {
			return versionNumber;
		}
	}
	
	public Version cVersion { get; private set; }
	
	private void ToggleList () {
		// Unity treats a destroyed component as false, so an event arriving after destruction is
		// ignored.
		if (!this) return;
		versionsList.SetActive(!versionsList.activeSelf);
		if (versionsList.activeSelf) {
			versionsListLabel.Clear();
			allVersionsString = new StringBuilder();
			// The current record's text is listed only when it has changes, so a fallback record
			// does not appear twice.
			if (cVersion.anyChanges) {
				versionsListLabel.Add(versionString);
				allVersionsString.Append(versionString);
			}
			
			// The count starts at 1 and stops at paragraphHistory, so at most paragraphHistory - 1
			// archive records are added; with a history of 10, that is 9.
			int i = 1;
			int mi = versionsListLabel.paragraphHistory;
			
			foreach (string text in archiveVersions.text.Split('\n')) {
				if (i >= mi) break;
				
				var dict = JsonReader.Deserialize(text) as Dictionary<string,object>;
				// Lines that do not deserialise to a dictionary are skipped and do not count
				// toward the limit.
				if (dict != null) {
					Version newVersion = new Version(dict);
					
					
					string archivedVersionString = newVersion.ToString();
					allVersionsString.Append(archivedVersionString);
					versionsListLabel.Add(archivedVersionString);
					i++;
				}
			}
			
			// The copy handlers are assigned again on every opening.
			buttonCopyCurrent.SafeComponent<UIButtonDelegate>().onClickHandler = CopyCurrent;
			buttonCopyVisible.SafeComponent<UIButtonDelegate>().onClickHandler = CopyVisible;
			buttonCopyAll.SafeComponent<UIButtonDelegate>().onClickHandler = CopyAll;
			
			versionsListLabel.scrollBar.value = 0;
		}
	}
	
	private void CopyCurrent () {
		NGUITools.clipboard = versionString;
	}
	
	private void CopyAll () {
		NGUITools.clipboard = allVersionsString.ToString();
	}
	
	private void CopyVisible () {
		// Copies whatever the list label holds, which its paragraph history bounds.
		NGUITools.clipboard = versionsListLabel.textLabel.text;
	}

	/// <summary>
	/// One change entry, stored as {"text": ...}.
	/// </summary>
	public class Change {
		public string text = string.Empty;
		public Change (string newText) {
			text = newText;
		}
		public Change (Dictionary<string,object> dict) {
			text = (string)dict["text"];
		}
		public Dictionary<string,object> ToDict () {
			Dictionary<string,object> dict = new Dictionary<string,object>();
			dict["text"] = text;
			return dict;
		}
	}
	
	/// <summary>
	/// The change list kept under one key of Version.changes; a null array gives an empty list, and
	/// ToArr converts it back to dictionaries.
	/// </summary>
	public class User {
		public List<Change> changes = new List<Change>();
		public User () {}
		public User (Dictionary<string,object>[] arr) {
			if (arr != null) {
				foreach (var dict in arr) {
					changes.Add(new Change(dict));
				}
			}
		}
		
		public Dictionary<string,object>[] ToArr () {
			List<Dictionary<string,object>> dictList = new List<Dictionary<string,object>>();
			foreach (Change change in changes) {
				dictList.Add(change.ToDict());
			}
			return dictList.ToArray();
		}
		
		public void Clear () {
			// A new list is assigned rather than cleared, so any reference taken earlier still
			// holds the old entries.
			changes = new List<Change>();
		}
	}
	
	/// <summary>
	/// Reads and writes the shape
	/// {"version":{"deploy","major","minor"},"changes":{key:[{"text":...},...]}}.
	/// </summary>
	public class Version {
		public bool dirty = false;
		public int deploy = 0;
		public int major = 0;
		public int minor = 0;
		
		public Dictionary<string,User> changes = new Dictionary<string, User>();
		
		public Version (Dictionary<string,object> dict) {
			// The field initialiser has already set changes, so this reads the "version"
			// sub-object of dict.
			var subdict = changes == null ? new Dictionary<string,object>() : dict.GetObj<Dictionary<string, object>>("version", new Dictionary<string,object>());
			deploy = subdict.GetVal<int>("deploy");
			major = subdict.GetVal<int>("major");
			minor = subdict.GetVal<int>("minor");
			
			Dictionary<string,object> chanDict = dict.GetObj<Dictionary<string,object>>("changes", new Dictionary<string,object>());
			foreach(KeyValuePair<string,object> pair in chanDict) {
				// The `as` cast gives null when the value is not a dictionary array, and the User
				// then has no changes.
				changes.Add(pair.Key, new User(pair.Value as Dictionary<string,object>[]));
			}
		}
		
		/// <summary>
		/// True as soon as any key holds at least one change.
		/// </summary>
		public bool anyChanges {
			get {
				foreach (KeyValuePair<string,User> pair in changes) {
					if (pair.Value.changes.Count > 0) return true;
				}
				return false;
			}
		}
		
		public string ToJsonString () {
			Dictionary<string,object> dict = new Dictionary<string, object>();
			Dictionary<string,object> subdict = new Dictionary<string,object>();
			subdict["minor"] = minor;
			subdict["major"] = major;
			subdict["deploy"] = deploy;
			dict["version"] = subdict;
			
			Dictionary<string,object> chanDict = new Dictionary<string, object>();
			foreach (KeyValuePair<string,User> pair in changes) {
				chanDict.Add(pair.Key, pair.Value.ToArr());
			}
			
			dict["changes"] = chanDict;
			
			// Produces the same shape the constructor reads.
			return JsonWriter.Serialize(dict);
		}
		
		public string GetVersionString () {
			return "v" + deploy + "." + major + "." + minor;
		}
		
		/// <summary>
		/// Key names are not printed; for 1.2.3 with changes "a" and "b", the result is "v1.2.3\n -
		/// a\n - b\n".
		/// </summary>
		public override string ToString () {
			string text = "v" + deploy + "." + major + "." + minor + "\n";
			List<string> lines = new List<string>();
			foreach (KeyValuePair<string,User> pair in changes) {
				
				foreach (Change change in pair.Value.changes) {
					lines.Add(" - " + change.text);
				}
			}
			
			foreach (var line in lines) {
				text += line + "\n";
			}
			
			return text;
		}
		
		/// <summary>
		/// Empties each key's list but keeps the keys, so anyChanges then reads false.
		/// </summary>
		public void Clear () {
			foreach (KeyValuePair<string,User> pair in changes) {
				pair.Value.Clear();
			}
		}
	}
}
