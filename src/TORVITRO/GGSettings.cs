/*
 * Stores key-value settings in a private Android SharedPreferences group named after the cleaned
 * group string. The preferences object and a single editor are created on first use and reused.
 * Each Put writes through that editor and commits at once, unless AutoCommit is off, in which case
 * nothing is saved until Commit is called.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using System.Text;

namespace TORVITRO {
	public class GGSettings {
		private string _group;
		public bool AutoCommit { get; set; }
		public GGSettings(string group) {
			// Group names lose the same characters as cache file names, so "user.prefs" and
			// "userprefs" share storage.
			AutoCommit = true; _group = GGFile.ReplaceInvalidChars(group);
		}

		ISharedPreferences _reader;	//Shared (instance)
		ISharedPreferencesEditor _writer; //Unique (instance)

		private ISharedPreferences GetReader() {
			if (_reader == null) _reader = GGDirector.Instance.Activity.GetSharedPreferences(_group, FileCreationMode.Private);
			return _reader;
		}

		private ISharedPreferencesEditor GetWriter() {
			// One editor is kept for the object's life, so puts made while AutoCommit is off pile
			// up until Commit.
			if (_writer == null) _writer = GetReader().Edit();
			return _writer;
		}

		public void Commit() {
			GetWriter().Commit();
		}

		public string GetString(string key, string defaultValue = null) {
			return GetReader().GetString(key, defaultValue);
		}

		public void PutString(string key, string val) {
			GetWriter().PutString(key, val);
			if (AutoCommit) Commit();
		}

		internal bool GetBool(string key, bool defaultValue) {
			return GetReader().GetBoolean(key, defaultValue);
		}

		internal void PutBool(string key, bool val) {
			GetWriter().PutBoolean(key, val);
			if (AutoCommit) Commit();
		}

		internal int GetInt(string key, int defaultValue) {
			return GetReader().GetInt(key, defaultValue);
		}

		internal void PutInt(string key, int val) {
			GetWriter().PutInt(key, val);
			if (AutoCommit) Commit();
		}
	}
}
