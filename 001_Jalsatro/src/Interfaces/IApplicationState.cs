/*
 * Client state store covering the signed-in user and known users, machine id, several on/off
 * settings, update-check data, the custom Jalsatro folder, and per-project revision and UUID
 * lookups.
 */
using System;
using System.Collections.Generic;

namespace Jalsatro.Interfaces
{
    public interface IApplicationState
    {
        void SetUserInfo(UserInfo userInfo);
        UserInfo GetUserInfo();
        string GetCurrentUserName();
        string GetPrimaryUser();
        IEnumerable<string> GetAllUsers();
        bool IsAuthenticated { get; }
        void SetMachineId(string machineId);
        string GetMachineId();
        bool GetStartupItemDisabled();
        void SetStartupItemDisabled(bool isDisabled);
        bool GetShowInExplorerFavorites();
        void SetShowInExplorerFavorites(bool value);
        string GetLatestVersion();
        void SetLatestVersion(string newVersion);
        DateTime GetLastUpdateRejectionTime();
        void SetLastUpdateRejectionTime(DateTime time);
        /// <summary>
        /// Revisions are keyed by relative project path: the local one, the one to upload, and the
        /// one recorded from a download.
        /// </summary>
        PersistedRevision GetLocalRevisionForProject(string relativePath);
        PersistedRevision GetRevisionForUpload(string relativePath);
        /// <summary>
        /// Clears stored revisions for a whole directory rather than a single project.
        /// </summary>
        void ClearRevisionsForFolder(string directory);
        void SetRevisionFromDownload(string relativePath, PersistedRevision revision);
        bool GetFirstLogin();
        /// <summary>
        /// Two-way lookup between project UUID and path; the reverse lookups return null Guid when
        /// no project matches.
        /// </summary>
        string GetProjectPathFromUuid(Guid projectUuid);
        Guid? GetProjectUuidFromPath(string path);
        Guid? GetProjectUuidFromRelativeDirectory(string directory);
        /// <summary>
        /// The username parameter is optional and defaults to null in both folder methods.
        /// </summary>
        string GetCustomJalsatroFolderPath(string username = null);
        void SetCustomJalsatroFolderPath(string folder, string username = null);
        bool GetTransfersDisabled();
        void SetTransfersDisabled(bool isDisabled);
        bool GetSaveOutOfJalsatro();
        void SetOutOfJalsatroMonitoring(bool isMonitoring);
    }
}
