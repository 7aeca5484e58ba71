/*
 * Keeps downloaded language files on the device up to date with the server. CheckForNewerLanguages
 * fetches the server's language list. AvailableLanguagesDownloaded compares each entry with the
 * newer of the downloaded and bundled records and queues those to fetch. CheckDownloadQueue then
 * downloads them one at a time, and each success or failure moves on to the next. The state field
 * lets only one server operation run at a time. Each stored language also rewrites the
 * available-languages document and raises LanguageUpdatedEvent.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Quaravel.Localisation {
	public class LanguageVersionController {
		/// <summary>
		/// These are initialised from the constants below; const values are fixed at compile time,
		/// so declaration order does not matter.
		/// </summary>
		private static readonly TimeSpan DevelopmentRefreshInterval = TimeSpan.FromSeconds(_debugRefreshRateInSeconds);
		private static readonly TimeSpan RefreshInterval= TimeSpan.FromSeconds(_refreshRateInSeconds);

		/// <summary>
		/// Development builds recheck after 60 seconds, others after 86400 seconds, one day.
		/// </summary>
		private const int _debugRefreshRateInSeconds = 1 * 60;
		private const int _refreshRateInSeconds = 60 * 60 * 24;

		public enum State {
			InvalidInitializationArguments = 0,
			ReadyToUse,
			DownloadingAvailableLanguagesList,
			DownloadingLanguage
		}

		private State _state;

		public State ControllerState {
			get { return _state; }
		}

		private ServerConnectionRuntime _serverConnection;
		private AvailableLanguagesDocument _locallyAvailableLanguages;
		private AvailableLanguagesDocument _downloadedAvailableLanguages;

		private Queue<AvailableLanguageData> _downloadQueue;
		private AvailableLanguageData _currentLanguageToDownload;

		private DateTime _timeOfLastLanguageCheck = DateTime.MinValue;
		public DateTime TimeOfLastLanguageCheck {
			get { return _timeOfLastLanguageCheck; }
		}

		/// <summary>
		/// Returns the development interval of 60 seconds whatever the build type.
		/// </summary>
		public int SuggestedRefreshRateInSeconds {
			get { return _debugRefreshRateInSeconds; }
		}

		/// <summary>
		/// False while an operation runs or after bad constructor arguments. True before the first
		/// finished check, while the time still holds DateTime.MinValue. Otherwise true once the
		/// build's interval has passed; a release check at 10:00 is due again at 10:00 the next
		/// day.
		/// </summary>
		public bool ShouldBeRefreshed {
			get {
				if( _state != State.ReadyToUse ) {
					return false;
				}

				if( _timeOfLastLanguageCheck == DateTime.MinValue ) {
					return true;
				}

				if( _isDevelopmentBuild ) {
					return _timeOfLastLanguageCheck + DevelopmentRefreshInterval <= DateTime.Now;
				}
				else {
					return _timeOfLastLanguageCheck + RefreshInterval <= DateTime.Now;
				}
			}
		}

		private bool _isDevelopmentBuild;
		private Action<string, int> _languageUpdatedEvent;

		public Action<string, int> LanguageUpdatedEvent {
			get {
				return _languageUpdatedEvent;
			}
			set {
				_languageUpdatedEvent = value;
			}
		}

		/// <summary>
		/// Null arguments leave the state at InvalidInitializationArguments, so
		/// CheckForNewerLanguages only logs an error and ShouldBeRefreshed stays false.
		/// </summary>
		public LanguageVersionController( ServerConnectionRuntime pServerConnection, AvailableLanguagesDocument pLocallyAvailableLanguages, bool pIsDevelopmentBuild ) {
			if( pServerConnection == null || pLocallyAvailableLanguages == null ) {
				_state = State.InvalidInitializationArguments;
				return;
			}

			_serverConnection = pServerConnection;
			_locallyAvailableLanguages = pLocallyAvailableLanguages;
			_isDevelopmentBuild = pIsDevelopmentBuild;
			// Loads any list stored by an earlier session; it stays null if the file is missing or
			// names another application.
			_downloadedAvailableLanguages = ReadLanguageDocument( RuntimeWorkspaceData.GetDeviceAvailableLanguagesFilePath( _isDevelopmentBuild ) );
			_state = State.ReadyToUse;
		}

		/// <summary>
		/// Null when nothing has been downloaded yet.
		/// </summary>
		public IList<string> GetSupportedDownloadedLanguages() {
			if( _downloadedAvailableLanguages != null ) {
				return _downloadedAvailableLanguages.GetLanguageCodes();
			}
			else {
				return null;
			}
		}

		public void CheckForNewerLanguages() {
			if( _state == State.ReadyToUse ) {
				_state = State.DownloadingAvailableLanguagesList;
				// Both callbacks arrive later from the connection's coroutine, and each one
				// returns the state to ReadyToUse.
				_serverConnection.GetAvailableLanguages( AvailableLanguagesDownloaded, ServerOperationFailed );
			}
			else {
				Debug.LogError( "Cannot Check for new languages while the version controller is performing another operation. State: " + _state.ToString() );
			}
		}

		/// <summary>
		/// Reached only through CheckDownloadQueue after the state is reset to ReadyToUse.
		/// Development builds fetch the latest unapproved text, others the approved text; the
		/// version -1 leaves the version query off the URL.
		/// </summary>
		private void DownloadLanguage( AvailableLanguageData pLanguageDataToDownload ) {
			if( _state == State.ReadyToUse ) {
				_state = State.DownloadingLanguage;

				_currentLanguageToDownload = pLanguageDataToDownload;
				if( _isDevelopmentBuild ) {
					_serverConnection.GetLatestUnapprovedLanguage( LanguageDownloaded, ServerOperationFailed, _currentLanguageToDownload.LanguageCode, -1 );
				}
				else {
					_serverConnection.GetLanguage( LanguageDownloaded, ServerOperationFailed, _currentLanguageToDownload.LanguageCode, -1 );
				}
			}
			else {
				Debug.LogError( "Cannot download language while the version controller is performing another operation. State: " + _state.ToString() );
			}
		}

		/// <summary>
		/// Each server entry is compared with the downloaded record when that is newer than the
		/// bundled one, otherwise with the bundled record. Missing languages are queued in
		/// development builds, or in other builds when an approved version exists. Present ones are
		/// queued only when the relevant server version exceeds the local CurrentVersion: in a
		/// release build, local 3 and approved 4 is queued, while approved 3 is skipped.
		/// </summary>
		private void AvailableLanguagesDownloaded( IList<AvailableLanguageData> pAvailableLanguages ) {
			Queue<AvailableLanguageData> downloadQueue = new Queue<AvailableLanguageData>();
			for( int i = 0; i < pAvailableLanguages.Count; ++i ) {
				AvailableLanguageData serverData = pAvailableLanguages[i];
				AvailableLanguageData localData = null;

				// This returns false when nothing has been downloaded, which keeps the next line
				// from touching a null document.
				if( IsDownloadedVersionNewer( serverData.LanguageCode ) ) {
					localData = _downloadedAvailableLanguages.GetData( serverData.LanguageCode );
				}
				else {
					localData = _locallyAvailableLanguages.GetData( serverData.LanguageCode );
				}

				if( localData == null ) { // Download if not found
					if( _isDevelopmentBuild ) {
						downloadQueue.Enqueue( serverData );
					}
					else if( serverData.HasApprovedVersion ) {
						downloadQueue.Enqueue( serverData );
					}
				}
				else { // Download only if any version is higher
					if( _isDevelopmentBuild ) {
						if( serverData.CurrentVersion > localData.CurrentVersion ) {
							downloadQueue.Enqueue( serverData );
						}
					}
					else {
						if( serverData.HasApprovedVersion && serverData.ApprovedVersion > localData.CurrentVersion ) {
							downloadQueue.Enqueue( serverData );
						}
					}
				}
			}

			// The state is reset before CheckDownloadQueue, because DownloadLanguage refuses to
			// start unless it is ReadyToUse.
			_state = State.ReadyToUse;

			if( downloadQueue.Count > 0 ) {
				_downloadQueue = new Queue<AvailableLanguageData>( downloadQueue ); // Force Queue
				CheckDownloadQueue();
			}
			else {
				// With nothing to fetch, the check counts as finished now and the refresh interval
				// restarts.
				_timeOfLastLanguageCheck = DateTime.Now;
			}
		}

		private void LanguageDownloaded( string pLanguageDataInResX ) {
			// A null, empty or "ok" response is treated as no new data: nothing is written, but
			// the queue still advances.
			if( !string.IsNullOrEmpty( pLanguageDataInResX ) && !pLanguageDataInResX.Equals( "ok" ) ) {
				if( !Directory.Exists( RuntimeWorkspaceData.GetDeviceRootLanguageFolderPath() ) ) {
					Directory.CreateDirectory( RuntimeWorkspaceData.GetDeviceRootLanguageFolderPath() );
				}
				if( !Directory.Exists( RuntimeWorkspaceData.GetDeviceLanguageFolderPath( _isDevelopmentBuild ) ) ) {
					Directory.CreateDirectory( RuntimeWorkspaceData.GetDeviceLanguageFolderPath( _isDevelopmentBuild ) );
				}

				// A first download creates the document under the bundled list's application name,
				// so ReadLanguageDocument accepts it on the next start.
				if( _downloadedAvailableLanguages == null ) {
					_downloadedAvailableLanguages = new AvailableLanguagesDocument( _locallyAvailableLanguages.ApplicationName );
				}

				AvailableLanguageData availableLanguageData = _downloadedAvailableLanguages.GetData( _currentLanguageToDownload.LanguageCode );
				if( availableLanguageData == null ) {
					// Development builds record the server's latest version as current, others the
					// approved version; the approved version is stored either way.
					availableLanguageData = new AvailableLanguageData( _currentLanguageToDownload.LanguageCode, _isDevelopmentBuild ? _currentLanguageToDownload.CurrentVersion : _currentLanguageToDownload.ApprovedVersion, _currentLanguageToDownload.ApprovedVersion );
					_downloadedAvailableLanguages.AddLanguageData( availableLanguageData );
				}
				else {
					availableLanguageData.CurrentVersion = _isDevelopmentBuild ? _currentLanguageToDownload.CurrentVersion : _currentLanguageToDownload.ApprovedVersion;
					availableLanguageData.ApprovedVersion = _currentLanguageToDownload.ApprovedVersion;
				}

				// The language file is written first, then the whole available-languages document
				// is rewritten after every language.
				SaveTextFile( RuntimeWorkspaceData.GetDeviceLanguageFilePath( _currentLanguageToDownload.LanguageCode, _isDevelopmentBuild ), LanguageFileParser.ConvertResXToLanguageData( pLanguageDataInResX, _currentLanguageToDownload.LanguageCode ) );
				SaveTextFile( RuntimeWorkspaceData.GetDeviceAvailableLanguagesFilePath( _isDevelopmentBuild ), _downloadedAvailableLanguages.SerializeToJson() );

				Debug.Log("(Localisation) Downloaded and stored new language version:" + _currentLanguageToDownload.ToString());
				if( _languageUpdatedEvent != null ) {
					_languageUpdatedEvent( _currentLanguageToDownload.LanguageCode, _isDevelopmentBuild ? _currentLanguageToDownload.CurrentVersion : _currentLanguageToDownload.ApprovedVersion );
				}
			}
			else {
				Debug.LogError("Download succeeded, but no data was found. Do you already have the latest version?");
			}
			// The state is reset before moving on so the next DownloadLanguage call is allowed.
			_state = State.ReadyToUse;
			CheckDownloadQueue();
		}

		/// <summary>
		/// When the queue is empty it is dropped and the check time is stamped; ShouldBeRefreshed
		/// measures from that time.
		/// </summary>
		private void CheckDownloadQueue() {
			if( _downloadQueue != null && _downloadQueue.Count > 0 ) {
				DownloadLanguage( _downloadQueue.Dequeue() );
			}
			else {
				_state = State.ReadyToUse;
				_downloadQueue = null; // Cleanup
				_timeOfLastLanguageCheck = DateTime.Now;
			}
		}

		/// <summary>
		/// Status and message are ignored. A failed list request ends the check with the time
		/// stamped, and a failed language download skips to the next queued language.
		/// </summary>
		private void ServerOperationFailed( int pStatusCode, string pErrorMessage ) {
			_state = State.ReadyToUse;
			CheckDownloadQueue();
		}

		/// <summary>
		/// True only when a downloaded record exists and either no bundled record does or the
		/// downloaded version is higher. Development builds compare the latest version and others
		/// the approved version, each against the bundled CurrentVersion.
		/// </summary>
		public bool IsDownloadedVersionNewer( string pLanguageCode ) {
			if( _downloadedAvailableLanguages == null ) {
				return false;
			}
			
			AvailableLanguageData downloadedLanguageData = _downloadedAvailableLanguages.GetData( pLanguageCode );
			if( downloadedLanguageData == null ) {
				return false;
			}
			
			AvailableLanguageData localLanguageData = _locallyAvailableLanguages.GetData( pLanguageCode );
			if( localLanguageData == null ) {
				return true;
			}

			if( _isDevelopmentBuild ) {
				return downloadedLanguageData.CurrentVersion > localLanguageData.CurrentVersion;
			}
			else {
				return downloadedLanguageData.ApprovedVersion > localLanguageData.CurrentVersion;
			}
		}

		/// <summary>
		/// StreamWriter with only a path overwrites any existing file.
		/// </summary>
		private void SaveTextFile( string pFilePath, string pFileData ) {
			using( StreamWriter writer = new StreamWriter( pFilePath ) ) {
				writer.Write( pFileData );
			}
		}

		/// <summary>
		/// Returns null when the file is missing, does not deserialize into a document, or names a
		/// different application than the bundled list; only the last case logs.
		/// </summary>
		private AvailableLanguagesDocument ReadLanguageDocument( string pFilePath ) {
			AvailableLanguagesDocument document = null;
			if( File.Exists( pFilePath ) ) {
				string fileData = null;
				using( StreamReader reader = new StreamReader( pFilePath ) ) {
					fileData = reader.ReadToEnd();
				}
				document = AvailableLanguagesDocument.Deserialize( fileData );
			}

			if( document != null ) {
				if( document.ApplicationName == _locallyAvailableLanguages.ApplicationName ) {
					return document;
				}
				else {
					Debug.LogError( "Downloaded language file did not have the same application name. Ignoring." );
				}
			}

			return null;
		}
	}
}
