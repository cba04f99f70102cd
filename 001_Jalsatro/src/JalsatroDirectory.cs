/*
 * Builds and creates the folder layout under the documents folder or an override: a root folder,
 * per-user folders, hidden .jalsatro subfolders and collaboration folders. A lazily created
 * singleton holds the override paths, the current user name and the environment suffix, and static
 * methods read them to build paths and create directories on demand. Changing the root or user
 * folder raises JalsatroDirectoryChanged so listeners can react. A user-folder move exposes a task
 * that completes when FinalizeMove is called or when the change fails. Static fields remember
 * which .jalsatro name finally worked in the root and user folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Jalsatro.Extensions;

namespace Jalsatro {
	public class JalsatroDirectory {
		const string baseFolderName = "Jalsatro";
		public  const string DotFolderBaseName = ".jalsatro";
		const string GlobalSettingsFolderName = "JalsatroSettings";
		internal string _customJalsatroFolder;
		internal string _customUserFolder;
		internal string _currentUserName;
		/// <summary>
		/// Dot-folder name used in the root folder; becomes .jalsatro1, .jalsatro2 and so on when
		/// GetRootDotJalsatroDir cannot create the current one, and keeps that value for later
		/// calls.
		/// </summary>
		private static string _dotFolderName = DotFolderBaseName;
		/// <summary>
		/// Same as _dotFolderName but for the current user's folder; SetActiveUser resets it to the
		/// base name.
		/// </summary>
		private static string _userDotFolderName = DotFolderBaseName;
		/// <summary>
		/// Guards writes to both dot-folder names.
		/// </summary>
		private static object _dotFolderLock = new object();
		/// <summary>
		/// Starts already completed with true, so FolderMoveCompleted does not block before any
		/// move; SetCurrentUserFolderOverride swaps in a pending source.
		/// </summary>
		static TaskCompletionSource<bool> _movingFolder = CreateCompletedMove();

		private static TaskCompletionSource<bool> CreateCompletedMove() {
			var source = new TaskCompletionSource<bool>();
			source.SetResult(true);
			return source;
		}

		/// <summary>
		/// Base folder that GetDefaultDirectory uses when no basePath is given.
		/// </summary>
		private string MyDocuments { get; set; }

		public static string DotFolderName {
			get { return _dotFolderName; }
		}

		public static string UserDotFolderName {
			get { return _userDotFolderName; }
		}

		public static bool Exists {
			get { return Directory.Exists(GetRootPath()); }
		}

		public static string SettingsFolderPath {
			get {
				// Unlike the other paths, it ignores the root override and the environment suffix.
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), GlobalSettingsFolderName);
			}
		}
		/// <summary>
		/// Environment suffix set by SetEnvironment; empty means folder names carry no suffix.
		/// </summary>
		internal string _environmentFolderName = "";

		protected JalsatroDirectory(PersistableApplicationState state, string documentsFolder) {
			ApplicationState = state;
			MyDocuments = documentsFolder;
		}

		/// <summary>
		/// Replaces any existing instance, so call it before Instance is first used if the state or
		/// folder must differ from the defaults; a null override means the Personal special folder.
		/// </summary>
		public static void InitializeWith(PersistableApplicationState state, string overrideFolder = null){
			_instance = new JalsatroDirectory(state, overrideFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal));
		}


		public static JalsatroDirectory Instance {
			get {
				// Built from PersistableApplicationState.Instance and the Personal special folder
				// when InitializeWith has not run first.
				if (_instance == null) {
					_instance = new JalsatroDirectory(PersistableApplicationState.Instance, Environment.GetFolderPath(Environment.SpecialFolder.Personal));
				}
				return _instance;
			}
		}

		/// <summary>
		/// Example: with documents folder D:\Docs and suffix Staging, no username gives
		/// D:\Docs\JalsatroStaging, a non-primary user u1 gives D:\Docs\JalsatroStaging-u1, and the
		/// primary user gets D:\Docs\JalsatroStaging.
		/// </summary>
		public string GetDefaultDirectory(string username = null, string basePath = null) {
			return Path.Combine(basePath ?? MyDocuments, username != null ? GetDirectoryNameForUser(username) : BaseFolderName);
		}

		/// <summary>
		/// If a file named .jalsatro is in the way, tries .jalsatro1, .jalsatro2 and so on; fails once
		/// the counter reaches 100.
		/// </summary>
		public static string GetDotDirForFolder(string folder) {
			var dotDir = Path.Combine(folder, DotFolderBaseName);
			var duplicateDirCount = 1;
			while (!dotDir.EnsureDirectoryExists(true)) {
				if (duplicateDirCount == 100) {
					throw new IOException(string.Format("Could not create .jalsatro folder \"{0}\" due to existing file of same name.", dotDir));
				}
				dotDir = Path.Combine(folder, DotFolderBaseName + duplicateDirCount++);
			}

			// Unlike the root and user dot folders, the name chosen here is not remembered between
			// calls, and SetDirectoryAsHidden runs even when the folder already existed.
			dotDir.SetDirectoryAsHidden();
			return dotDir;
		}


		PersistableApplicationState ApplicationState { get; set; }

		public string BaseFolderName {
			get {
				return baseFolderName + _environmentFolderName;
			}
		}

		/// <summary>
		/// Stored raw; the environment suffix is applied on each read, so changing the environment
		/// after setting an override changes the returned path.
		/// </summary>
		public string CustomJalsatroFolder { get { return _customJalsatroFolder == null ? null : CombineCustomUserFolderAndEnvironment(_customJalsatroFolder); } }

		public string CustomUserFolder {
			get {
				var customFolder = _customUserFolder;
				return customFolder == null ? null : CombineCustomUserFolderAndEnvironment(customFolder);
			}
		}

		/// <summary>
		/// Adds the environment suffix to the first dash-separated part of the last folder name.
		/// For example, with suffix "Staging", "D:\Work\Jalsatro-bob" becomes
		/// "D:\Work\JalsatroStaging-bob"; names not starting with "Jalsatro" are unchanged.
		/// </summary>
		private string CombineCustomUserFolderAndEnvironment(string customUserFolder) {
			// Without a suffix the path is returned exactly as given.
			if(String.IsNullOrEmpty(_environmentFolderName)){
				return customUserFolder;
			}
			var di = new DirectoryInfo(customUserFolder);
			var baseDir = di.Name;
			var bits = baseDir.Split(new[] {'-'});
			// The match is exact and case-sensitive, so a segment such as "JALSATRO" or
			// "Jalsatroo" is left unchanged.
			if(bits[0] == baseFolderName){
				bits[0] = bits[0] + _environmentFolderName;
				baseDir = String.Join("-",bits);
			}
			return Path.Combine(di.Parent.FullName,baseDir);
		}

		private bool IsUserPrimary(string username) {
			// Plain string equality, so user names that differ only in case count as different
			// users.
			return ApplicationState.GetPrimaryUser() == username;
		}


		public string GetDirectoryNameForUser(string username) {
			//Special case for user folder
			if (IsUserPrimary(username)) {
				return BaseFolderName;
			}
			// Any trailing backslash is trimmed before the dash and user name are appended.
			return string.Format("{0}-{1}", BaseFolderName.TrimEnd('\\'), username);
		}

		/// <summary>
		/// Passing null clears the override, so the root falls back to GetDefaultDirectory.
		/// </summary>
		public static void SetBaseFolderOverride(string customJalsatroFolder = null) {
			// Captured before the change so listeners receive the old root and the rollback has a
			// value to restore.
			var originalJalsatroFolder = GetRootPath();
			Instance._customJalsatroFolder = customJalsatroFolder;
			try {
				OnJalsatroDirectoryChanged(Instance.CustomJalsatroFolder, originalJalsatroFolder);
			} catch (IOException) {
				throw;
			}catch {
				// Any other failure sets the earlier resolved root as the override and raises a
				// reset event, in which old and new are equal, before rethrowing.
				Instance._customJalsatroFolder = originalJalsatroFolder;
				OnJalsatroDirectoryChanged(Instance.CustomJalsatroFolder);
				throw;
			}
		}

		/// <summary>
		/// Raises no change event; it only records the user and folder for later path lookups.
		/// </summary>
		public static void SetActiveUser(string userName, string customUserFolder = null) {
			Instance._customUserFolder = customUserFolder;
			Instance._currentUserName = userName;
			// The primary user's folder is also the root, so its custom folder becomes the root
			// override too.
			if (Instance.IsUserPrimary(userName)) {
				Instance._customJalsatroFolder = customUserFolder;
			}

			lock (_dotFolderLock) {
				//root dir is now correct for this user, so that .jalsatro folder is correct.
				_userDotFolderName = DotFolderBaseName;
			}
		}

		public static void SetCurrentUserFolderOverride(string customUserFolder = null) {
			// Both old paths are read before any field changes so they can be reported and
			// restored.
			var originalUserFolder = GetCurrentUserPath();
			var originalJalsatroFolder = GetRootPath();

			Instance._customUserFolder = customUserFolder;
			if (Instance.IsUserPrimary(Instance._currentUserName)) {
				Instance._customJalsatroFolder = customUserFolder;
			}
			try {
				// A fresh pending task; it completes with true via FinalizeMove, or with false
				// when a listener throws.
				_movingFolder = new TaskCompletionSource<bool>();
				OnJalsatroDirectoryChanged(customUserFolder, originalUserFolder);
			} catch (IOException) {
				// An IOException keeps the new folder but marks the move as failed.
				_movingFolder.TrySetResult(false);
				throw;
			}catch {
				// For other failures the user folder, and for the primary user the root as well,
				// are put back and a reset event is raised before the move is marked failed.
				Instance._customUserFolder = originalUserFolder;
				if (Instance.IsUserPrimary(Instance._currentUserName)) {
					Instance._customJalsatroFolder = originalJalsatroFolder;
				}

				OnJalsatroDirectoryChanged(originalUserFolder);
				_movingFolder.TrySetResult(false);
				throw;
			}

		}

		/// <summary>
		/// After a successful change event this stays pending until FinalizeMove is called.
		/// </summary>
		public static Task FolderMoveCompleted {
			get { return _movingFolder.Task; }
		}

		public static void FinalizeMove() {
			_movingFolder.TrySetResult(true);
		}

		private static string GetRootPath() {
			// Uses the override, with the environment suffix applied, and otherwise the default
			// root under the documents folder.
			return Instance.CustomJalsatroFolder ?? Instance.GetDefaultDirectory();
		}

		public static string GetRootDir() {
			var defaultJalsatroFolder = GetRootPath();
			//note: it doesn't hurt to try to create this directory even if we're using a custom User folder
			if (!defaultJalsatroFolder.EnsureDirectoryExists(false)) {
				throw new IOException(string.Format("Could not create root jalsatro folder \"{0}\" due to invalid path or existing file of same name.", defaultJalsatroFolder));
			}

			return defaultJalsatroFolder;
		}

		public static string GetRootDotJalsatroDir() {
			var dotJalsatroDir = Path.Combine(GetRootDir(), DotFolderName);
			var dotDirCount = 1;

			// Each failure switches the shared name to .jalsatro1, .jalsatro2 and so on up to
			// .jalsatro99 and retries, so later calls go straight to the name that worked; the
			// counter restarts at 1 on every call even if the current name already has a number.
			while (!dotJalsatroDir.EnsureDirectoryExists(false)) {
				if (dotDirCount == 100) {
					throw new IOException(string.Format("Could not create .jalsatro folder in \"{0}\" due to invalid path or existing file of same name.", GetRootDir()));
				}
				lock (_dotFolderLock) {
					_dotFolderName = DotFolderBaseName + dotDirCount++;
				}
				dotJalsatroDir = Path.Combine(GetRootDir(), DotFolderName);
			}

			dotJalsatroDir.SetDirectoryAsHidden();
			return dotJalsatroDir;
		}

		private static string GetCurrentUserPath() {
			string userFolder;


			// With no custom folder and no user name set, the default lookup gives the same path
			// as the default root.
			if (Instance.CustomUserFolder != null) {
				userFolder = Instance.CustomUserFolder;
			} else {
				userFolder = Instance.GetDefaultDirectory(Instance._currentUserName);
			}
			return userFolder;
		}

		public static string GetCurrentUserDir() {
			var userFolder = GetCurrentUserPath();

			if (!userFolder.EnsureDirectoryExists(false)) {
				throw new IOException(string.Format("Could not create user folder \"{0}\" due to invalid path or existing file of same name.", userFolder));
			}

			return userFolder;
		}

		public static string GetCurrentUserDotJalsatroDir() {
			var dotJalsatroDir = Path.Combine(GetCurrentUserDir(), UserDotFolderName);
			var dotDirCount = 1;

			// Same probing as GetRootDotJalsatroDir, but the result is kept in _userDotFolderName,
			// which SetActiveUser resets.
			while (!dotJalsatroDir.EnsureDirectoryExists(false)) {
				if (dotDirCount == 100) {
					throw new IOException(string.Format("Could not create .jalsatro folder in \"{0}\" due to invalid path or existing file of same name.", GetCurrentUserDir()));
				}
				lock (_dotFolderLock) {
					_userDotFolderName = DotFolderBaseName + dotDirCount++;
				}
				dotJalsatroDir = Path.Combine(GetCurrentUserDir(), UserDotFolderName);
			}

			dotJalsatroDir.SetDirectoryAsHidden();
			return dotJalsatroDir;
		}

		public static string GetCollaborationDir(string collaborator) {
			// Example: collaborator c1 maps to <user folder>\collaborations\c1, which is created
			// if missing.
			var dir = Path.Combine(GetCurrentUserDir(), "collaborations", collaborator);
			if (!dir.EnsureDirectoryExists(false)) {
				throw new IOException(string.Format("Could not create collaboration folder \"{0}\" due to invalid path or existing file of same name.", dir));
			}
			return dir;
		}

		public static string GetCollaboratorForPath(string path) {
			// A null or empty path yields null before any folder is created.
			if (string.IsNullOrEmpty(path)) {
				return null;
			}

			var collabDir = Path.Combine(GetCurrentUserDir(), "collaborations");
			var fullPath = Path.GetFullPath(path);

			// Directories and files use separate containment checks against the collaborations
			// folder.
			var pathInCollab = fullPath.IsDirectory()
				                   ? collabDir.ContainsFolder(fullPath)
				                   : collabDir.ContainsFile(fullPath);

			if (!pathInCollab) {
				return null;
			}

			// The first segment of the relative path is the collaborator's folder name; for
			// example, <user folder>\collaborations\c1\a\b.txt gives c1.
			var relativePath = fullPath.AsRelativePath(collabDir).Split('/','\\');
			return relativePath.FirstOrDefault();
		}


		/// <summary>
		/// Lists every file under the current user folder with the same file name, then returns the
		/// first one whose preceding folder segments match the relative path case-insensitively, or
		/// null if none matches.
		/// </summary>
		public static string GetAbsolutePathInJalsatro(string relativePath){
			var relativePathSegments = relativePath.Split(new[] {'/','\\'}).Reverse();
			var paths = Directory.EnumerateFiles(GetCurrentUserDir(), Path.GetFileName(relativePath), SearchOption.AllDirectories);
			foreach(var path in paths){
				var valid = true;
				var pathSegments = path.Split(new[] {'/','\\'}).Reverse();
				// Segment 0 is the file name, which the search has already matched, so the
				// comparison starts at 1 and works from the end. For a/b.txt, ...\x\a\b.txt
				// matches and ...\c\b.txt does not. A candidate with too few segments fails
				// because the missing segment is null.
				for(int i=1;i<relativePathSegments.Count(); i++){
					if(!relativePathSegments.ElementAtOrDefault(i).Equals(pathSegments.ElementAtOrDefault(i),StringComparison.InvariantCultureIgnoreCase)){
						valid = false;
						i = relativePathSegments.Count();//end loop
					}
				}
				if(valid){
					return path;
				}
			}
			return null;
		}

		/// <summary>
		/// Creates the root folder, and creates the user folder only when a user name is set;
		/// either step throws IOException if its folder cannot be made.
		/// </summary>
		public static void Verify() {
			GetRootDir();
			if (!string.IsNullOrEmpty(Instance._currentUserName)) {
				GetCurrentUserDir();
			}
		}

		public static event EventHandler<JalsatroDirectoryChangedEventArgs> JalsatroDirectoryChanged;

		private static void OnJalsatroDirectoryChanged(string newFolder, string originalFolder) {
			OnJalsatroDirectoryChanged(new JalsatroDirectoryChangedEventArgs {NewJalsatroFolder = newFolder, OldJalsatroFolder = originalFolder});
		}

		public static void OnJalsatroDirectoryChanged(string folder) {
			// Reset notification: old and new are the same folder and IsReset is set, as used
			// after a rollback.
			OnJalsatroDirectoryChanged(new JalsatroDirectoryChangedEventArgs { NewJalsatroFolder = folder, OldJalsatroFolder = folder, IsReset = true});
		}

		public static void OnJalsatroDirectoryChanged(JalsatroDirectoryChangedEventArgs e) {
			// Copying the handler to a local keeps the null check and the call on the same
			// delegate; sender is null because the event is static.
			var handler = JalsatroDirectoryChanged;
			if (handler != null) {
				handler(null, e);
			}
		}

		/// <summary>
		/// The suffix affects every path built afterwards, including custom folders, because it is
		/// read on each lookup.
		/// </summary>
		public static void SetEnvironment(string environmentName) {
			if(string.IsNullOrWhiteSpace(environmentName)){
				Instance._environmentFolderName = String.Empty;
				return;
			}
			// "production" in any casing maps to no suffix, the same as an empty name.
			if(String.Compare(environmentName,"production",StringComparison.InvariantCultureIgnoreCase) == 0){
				Instance._environmentFolderName = String.Empty;
				return;
			}
			Instance._environmentFolderName = environmentName.ToSimplePascal();
		}

		/// <summary>
		/// Set by InitializeWith or created on first use of Instance.
		/// </summary>
		private static JalsatroDirectory _instance = null;
	}

	public class JalsatroDirectoryChangedEventArgs:EventArgs {
		public string NewJalsatroFolder { get; set; }
		public string OldJalsatroFolder { get; set; }
		public bool IsReset { get; set; }
		/// <summary>
		/// Shared instance with every property at its default: null folders and IsReset false.
		/// </summary>
		public static readonly JalsatroDirectoryChangedEventArgs Empty = new JalsatroDirectoryChangedEventArgs();
	}
}
